/*
 * Applies the lighting choices in draft to every target, or turns all lighting off, and also sends
 * one-off picker colors to the board, keyboard, memory and GPU. UseLighting stops running effects
 * and then handles each target. It first tries a native effect. If none starts, it paints one
 * static frame and queues any non-static choice for animation afterward. Each run waits on
 * lightingGate and releases it in finally, so runs never overlap. A failing target adds a line to
 * lightFeedback instead of stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

partial class Studio : Form
{
    async Task UseLighting(bool off)
    {
        await lightingGate.WaitAsync();
        var errors = new List<string>();
        var animated = new Dictionary<string, LightChoice>();
        // The string snapshots draft: the deserialized copy can be cleared on the off path without
        // touching draft, and the same text is what gets saved.
        var draftJson = json.Serialize(draft);
        try {
            await StopEffects();
            // Turning off rediscovers lighting first, then replaces every choice with static black
            // (Rgb 0) for each picker key.
            if (off) await DiscoverLighting();
            var effects = json.Deserialize<Dictionary<string, LightChoice>>(draftJson);
            if (off) {
                effects.Clear();
                foreach (var key in effectPickers.Keys) effects[key] = new LightChoice { Mode = "Estática", Rgb = 0 };
            }
            foreach (var item in effects) {
                // A closing form ends the loop early; finally still releases the gate.
                if (IsDisposed || Disposing) return;
                try {
                    var effect = item.Value;
                    if (!await StartNativeEffect(item.Key, effect)) {
                        // Fallback paints the color EffectColor yields with all-zero arguments,
                        // then keeps non-static modes for StartAnimation.
                        await PaintTarget(item.Key, Studio.EffectColor(effect.Mode, effect.Rgb, 0, 0, 0), false, null);
                        if (effect.Mode != "Estática") animated.Add(item.Key, effect);
                    }
                } catch (Exception ex) { errors.Add((item.Key.StartsWith("Lamp|") ? "Iluminação dinâmica" : item.Key) + " · " + ex.Message); }
            }
            // External devices are blacked out only while an iCUE process is running; devices with
            // a zero count, or whose model contains K55 or VOID, are skipped.
            if (off && Process.GetProcessesByName("iCUE").Length > 0) {
                try {
                    foreach (var d in await cue.Devices()) {
                        if (d.count == 0 || d.model.IndexOf("K55", StringComparison.OrdinalIgnoreCase) >= 0 || d.model.IndexOf("VOID", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        try { cue.Apply(d, Color.Black, null); } catch (Exception ex) { errors.Add(d.model + " · " + ex.Message); }
                    }
                } catch (Exception ex) { errors.Add("iCUE · " + ex.Message); }
            }
            // Only applying saves under LuzesAtuais, so turning off keeps the last saved choice.
            if (!off) using (var saved = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(settingsPath)) saved.SetValue("LuzesAtuais", draftJson);
            lightFeedback.Text = errors.Count > 0 ? string.Join(Environment.NewLine, errors) : (off ? "Luzes apagadas." : "Iluminação salva e aplicada.");
            // Animation starts after the message is set and only while the form still exists.
            if (!IsDisposed && animated.Count > 0) StartAnimation(animated, lightFeedback);
        } catch (Exception ex) { lightFeedback.Text = ex.Message; }
        finally { lightingGate.Release(); }
    }

    /// <summary>
    /// UseLighting catches its own errors, so these async void handlers don't rethrow into the UI
    /// loop.
    /// </summary>
    async void OnLightsOff()
    {
        await UseLighting(true);
    }

    async void OnDiscoverLighting()
    {
        await DiscoverLighting();
    }

    async void OnApplyLighting()
    {
        await UseLighting(false);
    }

    async void ApplySharedColor(ComboBox mode, Color shared)
    {
        foreach (var key in effectPickers.Keys) {
            // Masking with 0xFFFFFF drops the alpha byte, keeping 0xRRGGBB; opaque red 0xFFFF0000
            // becomes 0xFF0000.
            draft[key] = new LightChoice { Mode = mode.Text, Rgb = shared.ToArgb() & 0xFFFFFF };
            LoadRow(key);
        }
        await UseLighting(false);
    }

    async void ReloadAndApply(Action load)
    {
        try {
            // If load throws, apply is skipped and only its message is shown.
            load();
            await UseLighting(false);
        } catch (Exception ex) { lightFeedback.Text = ex.Message; }
    }

    /// <summary>
    /// steel is true only for the product "X570 Steel Legend", ignoring case; the result joins the
    /// manufacturer and product with a space.
    /// </summary>
    static string DescribeBoard(ManagementObject board, out bool steel)
    {
        steel = string.Equals(Field(board, "Product"), "X570 Steel Legend", StringComparison.OrdinalIgnoreCase);
        return Field(board, "Manufacturer") + " " + Field(board, "Product");
    }

    async void PickBoardColor(Label boardStatus)
    {
        try {
            using (var dlg = new ColorDialog { FullOpen = true, Color = Color.Blue }) {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // Six uppercase hex digits; pure blue gives "0000FF".
                var hex = (dlg.Color.ToArgb() & 0xFFFFFF).ToString("X6");
                var rgb = dlg.Color.ToArgb() & 0xFFFFFF;
                // Send runs on the thread pool, and the status text is set after the await.
                await Task.Run(() => hardware.Send(1, 0, 0, rgb));
                boardStatus.Text = "Cor #" + hex + " enviada à controladora.";
            }
        } catch (Exception ex) { boardStatus.Text = ex.Message; }
    }

    void PickKeyboardColor(Label state)
    {
        using (var dlg = new ColorDialog { FullOpen = true }) {
            if (dlg.ShowDialog() == DialogResult.OK) {
                // Unlike the board and memory pickers, this call has no catch, so its errors
                // surface to the caller.
                KeyboardLighting.Apply(dlg.Color, false, null);
                state.Text = "Comando enviado à interface USB do K55.";
            }
        }
    }

    async void PickMemoryColor(Label memStatus)
    {
        try {
            using (var dlg = new ColorDialog { FullOpen = true }) {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                var rgb = dlg.Color.ToArgb() & 0xFFFFFF;
                await Task.Run(() => hardware.Send(2, 0, 0, rgb));
                memStatus.Text = "Cor confirmada nos dois módulos.";
            }
        } catch (Exception ex) { memStatus.Text = ex.Message; }
    }

    void PickGpuColor(StrixLighting gpu, Label gpuStatus)
    {
        using (var dlg = new ColorDialog { FullOpen = true }) {
            if (dlg.ShowDialog() == DialogResult.OK) {
                // The LED count that Apply returns is reported in the status text.
                var count = gpu.Apply(dlg.Color, false, null);
                gpuStatus.Text = "Cor enviada a " + count + " LEDs. Leitura de retorno confirmada.";
            }
        }
    }

    void DisconnectExternal(ComboBox models, Label status)
    {
        // The session ends before the model list is cleared.
        EndExternal();
        models.Items.Clear();
        status.Text = "Sessão desconectada.";
    }
};
