/*
 * Drives RGB lighting for the form: applying one color to Windows LampArray devices, running
 * per-target animation loops, starting device-native effects, and painting a single frame to a
 * target according to its kind. RunEffects starts one AnimateTarget loop per target, all sharing
 * one stopwatch. Each loop computes a color or packed spectrum bands and calls PaintTarget only
 * when that value changes. StopEffects sets the stopEffects flag and awaits animation before it
 * disposes the spectrum and clears the cached iCUE device lists. ApplyLampColor and PaintTarget
 * share the opened cache of LampArray handles, keyed by device id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Enumeration;
using Windows.Devices.Lights;

internal partial class Studio : Form
{
    private async Task ApplyLampColor(Color c)
    {
        int index = lights.SelectedIndex;
        if (index < 0)
        {
            rgbStatus.Text = "Nenhum dispositivo selecionado.";
            return;
        }
        // List index 0 selects every device in catalog, and index n maps to catalog[n-1]; for
        // example, index 3 colors only catalog[2].
        List<DeviceInformation> devices = index != 0
            ? new List<DeviceInformation> { catalog[index - 1] }
            : new List<DeviceInformation>(catalog);
        List<string> results = new List<string>();
        foreach (DeviceInformation device in devices)
        {
            // Failures are caught per device, so one failing device does not stop the rest, and
            // its message joins the status lines.
            try
            {
                LampArray lamp;
                if (!opened.TryGetValue(device.Id, out lamp))
                {
                    // A null result means the device could not be opened and is reported as such;
                    // successful handles are cached for reuse.
                    lamp = await ReadOperation(LampArray.FromIdAsync(device.Id));
                    if (lamp == null) throw new Exception("Acesso indisponível.");
                    opened[device.Id] = lamp;
                }
                if (!lamp.IsAvailable) throw new Exception("Controle indisponível.");
                // Alpha is forced to 255, so the incoming color's alpha is ignored.
                lamp.SetColor(Windows.UI.Color.FromArgb(255, c.R, c.G, c.B));
                results.Add(device.Name + " · Cor aplicada");
            }
            catch (Exception error) { results.Add(device.Name + " · " + error.Message); }
        }
        rgbStatus.Text = string.Join(Environment.NewLine, results);
    }

    /// <summary>
    /// Wraps an action as an event handler that shows any exception in a message box owned by the
    /// form and titled with its Text, instead of letting it propagate.
    /// </summary>
    private EventHandler Safe(Action action)
    {
        return (sender, e) =>
        {
            try { action(); }
            catch (Exception error) { MessageBox.Show(this, error.Message, Text); }
        };
    }

    private async Task StopEffects()
    {
        // Each loop reads this flag, and awaiting animation first lets the loops finish before
        // spectrum is disposed and nulled.
        stopEffects = true;
        await animation;
        if (spectrum != null)
        {
            spectrum.Dispose();
            spectrum = null;
        }
        // Clearing the cache forces the next iCUE frame to look up its devices again.
        animationDevices.Clear();
    }

    private async Task RunEffects(Dictionary<string, LightChoice> targets, Label status)
    {
        Stopwatch clock = Stopwatch.StartNew();
        int position = 0;
        // Select is lazy, so position++ runs once per target during ToArray, giving the targets 0,
        // 1, 2 and so on for EffectColor.
        await Task.WhenAll(targets.Select(item => AnimateTarget(item.Key, item.Value, position++, clock, status)).ToArray());
    }

    private async Task AnimateTarget(string id, LightChoice choice, int position, Stopwatch clock, Label status)
    {
        long? last = null;
        double phase = 0, previous = 0;
        try
        {
            // The loop ends when stopEffects is set or the form is disposed; any error ends it and
            // is written to status unless the form is disposed.
            while (!stopEffects && !IsDisposed)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Phase accumulates elapsed time scaled by the current tempo, so a speed change
                // alters the rate without a jump; for example, 0.1 s at tempo 2 adds 0.2.
                phase += (now - previous) * tempos[speedStep];
                previous = now;
                long? bands = null;
                if (choice.Mode == "Musical")
                {
                    if (spectrum.Error != null) throw new Exception(spectrum.Error);
                    bands = spectrum.Packed;
                }
                Color color = bands.HasValue ? VuColors.Pixel(bands.Value, 0, 1) : EffectColor(choice.Mode, choice.Rgb, phase, 0, position);
                // The change key is the packed bands in Musical mode and the ARGB otherwise;
                // because last starts as null, the first frame is always painted.
                long key = bands.HasValue ? bands.Value : color.ToArgb();
                if (last != key)
                {
                    await PaintTarget(id, color, true, bands);
                    last = key;
                }
                // Aims for about 60 fps: 16.67 ms minus the time spent in this iteration, with a
                // floor of 1 ms; for example, 5 ms spent gives a wait of 11.
                int wait = (int)Math.Max(1, 16.67 - (clock.Elapsed.TotalSeconds - now) * 1000);
                await Task.Delay(wait);
            }
        }
        catch (Exception error) { if (!IsDisposed) status.Text = id + " · " + error.Message; }
    }

    private async Task<bool> StartNativeEffect(string target, LightChoice choice)
    {
        // Unlisted modes map to 0, and the method returns false without sending anything.
        int mode = choice.Mode == "Rainbow" ? 5 : choice.Mode == "Respiração" ? 2 : choice.Mode == "Estrobo" ? 3 : choice.Mode == "Aurora" ? 8 : choice.Mode == "Pôr do sol" ? 16 : choice.Mode == "Maré" ? 7 : 0;
        if (mode == 0) return false;
        // Modes 16 and 7 use fixed palettes instead of the user's color.
        int palette = mode == 16 ? 0xFF681A : mode == 7 ? 0x0F9CFF : choice.Rgb;
        if (target == "GPU")
        {
            // The GPU controller is created lazily and reused; mode 16 is sent as 2, and speed is
            // inverted as 4 - speedStep.
            await Task.Run(() => (effectGpu ?? (effectGpu = new StrixLighting())).NativeEffect(mode == 16 ? 2 : mode, Color.FromArgb(-0x1000000 | palette), 4 - speedStep));
            return true;
        }
        if (target != "Placa-mãe" && target != "Memória") return false;
        // The mode sits in the low byte and the inverted speed in the next byte; for example, mode
        // 5 with speedStep 1 gives 5 | 3<<8 = 0x305. Channel 2 is Memória and channel 1 is
        // Placa-mãe.
        await Task.Run(() => hardware.Send(12, target == "Memória" ? 2 : 1, mode | (4 - speedStep << 8), palette));
        return true;
    }

    private async Task PaintTarget(string target, Color c, bool frame, long? bands)
    {
        if (target.StartsWith("Lamp|", StringComparison.Ordinal))
        {
            string id = target.Substring(5);
            LampArray lamp;
            if (!opened.TryGetValue(id, out lamp))
            {
                lamp = await ReadOperation(LampArray.FromIdAsync(id));
                if (lamp != null) opened[id] = lamp;
            }
            if (lamp == null || !lamp.IsAvailable) throw new Exception("Controle indisponível.");
            // Multi-lamp devices get one spectrum color per lamp, computed from that lamp's index
            // and the lamp count.
            if (bands.HasValue && lamp.LampCount > 1)
            {
                int count = lamp.LampCount;
                Windows.UI.Color[] colors = new Windows.UI.Color[count];
                int[] indices = new int[count];
                for (int i = 0; i < count; i++)
                {
                    Color pixel = VuColors.Pixel(bands.Value, i, count);
                    indices[i] = i;
                    colors[i] = Windows.UI.Color.FromArgb(255, pixel.R, pixel.G, pixel.B);
                }
                lamp.SetColorsForIndices(colors, indices);
                return;
            }
            lamp.SetColor(Windows.UI.Color.FromArgb(255, c.R, c.G, c.B));
            return;
        }
        if (bands.HasValue && (target == "Placa-mãe" || target == "Memória"))
        {
            // The packed bands are split into their high and low 32 bits.
            await Task.Run(() => hardware.Send(13, target == "Memória" ? 2 : 1, (int)(bands.Value >> 32), (int)bands.Value));
            return;
        }
        if (target == "Placa-mãe" || target == "Memória")
        {
            // The command byte is 1 or 2, plus 8 for animation frames; alpha is stripped from the
            // color by masking with 0xFFFFFF.
            await Task.Run(() => hardware.Send((byte)((target == "Memória" ? 2 : 1) + (frame ? 8 : 0)), 0, 0, c.ToArgb() & 0xFFFFFF));
            return;
        }
        if (target == "GPU")
        {
            await Task.Run(() => (effectGpu ?? (effectGpu = new StrixLighting())).Apply(c, frame, bands));
            return;
        }
        bool keyboard = target == "Teclado K55";
        if (!keyboard && target != "Headset VOID") throw new Exception("Dispositivo desconhecido.");
        // When iCUE is not active, the K55 is driven directly through KeyboardLighting.
        if (keyboard && !ICueActive())
        {
            await Task.Run(() => { KeyboardLighting.Apply(c, frame, null); });
            return;
        }
        List<CueLights.Device> devices;
        // Animation frames reuse the cached device list, while non-frame paints always query iCUE
        // again and refresh the cache.
        if (!frame || !animationDevices.TryGetValue(target, out devices))
        {
            List<CueLights.Device> all = await cue.Devices();
            // Models are matched by case-insensitive substring, with a null model treated as
            // empty.
            devices = all.Where(d => (d.model ?? "").IndexOf(keyboard ? "K55" : "VOID", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            animationDevices[target] = devices;
        }
        if (devices.Count == 0) throw new Exception("Dispositivo indisponível no iCUE.");
        foreach (CueLights.Device device in devices) cue.Apply(device, c, bands);
    }

    private async void RefreshCpu()
    {
        // Being async void, this returns no task, so callers cannot await the poll.
        await Poll(true);
    }
}
