/*
 * Tests the lighting page, the lighting command line, the effect colour maths, the hardware effect
 * modes and the routing of each device row, all against the device log files that StudioHost
 * stubs. Each test either starts the whole form or only creates it and calls private members by
 * reflection. The device logs are then read back one line at a time. Most tests first reset the
 * settings or the device logs, because the logs hold whatever earlier runs wrote.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class LightingTests
{
    const string Lamp = "Lamp|lamparray-1";
    /// <summary>
    /// Packs eight band levels into one long, with band 0 lowest, as the spectrum test shows. Only
    /// band 7's byte is set here, so a frame painted with it lights the last LED and leaves the
    /// others dark.
    /// </summary>
    const long HighBand = unchecked((long)0xFF00000000000000); // band 7 full, the others silent

    /// <summary>
    /// Returns the trimmed first line of a stub log that starts with the given prefix. First throws
    /// when no line matches, so a device that was never written fails the test here rather than at
    /// the assertion.
    /// </summary>
    static string Line(string file, string start) { return StudioHost.Stub(file).Split('\n').First(l => l.StartsWith(start)).Trim(); }

    /// <summary>
    /// Reads the lamp's current colour from the third '|' field of its line, keeping only the part
    /// before the first comma. When the lamp log does not exist yet it returns an empty string, and
    /// that still counts as one distinct value in the animation check.
    /// </summary>
    static string LampColor() { return File.Exists(Path.Combine(StudioHost.State, "lamparray.txt")) ? Line("lamparray.txt", "lamparray-1|").Split('|')[2].Split(',')[0] : ""; }

    /// <summary>
    /// Passes null to StubFile for the three device logs that the rows write, as the other tests do
    /// before they read back what was written.
    /// </summary>
    static void ClearDevices() { foreach (string file in new[] { "smbus.txt", "nvapi.txt", "lamparray.txt" }) StudioHost.StubFile(file, null); }

    // What the row does once the colour dialog has set its caption: the effect picker takes it.
    static void Pick(Form studio, string id, string mode, string caption)
    {
        StudioHost.Get<Dictionary<string, Button>>(studio, "colorPickers")[id].Text = caption;
        StudioHost.Get<Dictionary<string, ComboBox>>(studio, "effectPickers")[id].SelectedItem = mode;
    }

    static Form StartLighting()
    {
        // Resets the settings first, so rows, speed and profiles left by other tests do not leak
        // into this form.
        StudioHost.ResetSettings();
        Form studio = StudioHost.Start();
        StudioHost.Button(studio, "Iluminação").PerformClick();
        // The rows appear some time after the tab opens. Waiting for the lamp's row keeps Pick
        // from hitting a missing dictionary key.
        Assert.True(StudioHost.Until(() => StudioHost.Get<Dictionary<string, ComboBox>>(studio, "effectPickers").ContainsKey(Lamp)));
        return studio;
    }

    static string Click(Form studio, string button, Func<string, bool> done)
    {
        Label feedback = StudioHost.Get<Label>(studio, "lightFeedback");
        // Clears the label before the click, so done cannot match a message left over from an
        // earlier click. On timeout the assertion reports whatever text was shown.
        feedback.Text = "";
        StudioHost.Button(studio, button).PerformClick();
        Assert.True(StudioHost.Until(() => done(feedback.Text)), feedback.Text);
        return feedback.Text;
    }

    [Fact]
    public void RowsReachTheDevicesSoftwareEffectsAnimateLightsOffGoesBlackAndSpeedIsKept()
    {
        ClearDevices();
        using (Form studio = StartLighting())
        {
            Pick(studio, "Placa-mãe", "Estática", "#FF8000");
            Pick(studio, "Memória", "Respiração", "#00FF00");
            Pick(studio, "GPU", "Estática", "#0000FF");
            Pick(studio, Lamp, "Gota", "#FF00FF");
            Pick(studio, "Teclado K55", "Estática", "#FF4FA3");
            Click(studio, "Salvar alteração", t => t == "Iluminação salva.");
            // Shows that the keyboard row is written to three keys of device 0, each with the
            // row's colour.
            Assert.Equal("device 0 K55 RGB: 1000=FF4FA3 1001=FF4FA3 1002=FF4FA3", Line("icue.txt", "device 0 "));
            Assert.DoesNotContain("=000000", Line("icue.txt", "device 2 "));
            Assert.EndsWith("rgb #FF8000", Line("smbus.txt", "board led 12 "));
            // Breathing on the memory is a hardware effect: the summary line carries its mode and
            // speed instead of a direct colour.
            Assert.StartsWith("dram 0x73 summary direct 0 mode 2 speed 2", Line("smbus.txt", "dram 0x73 summary"));
            Assert.EndsWith("effect #00FF00", Line("smbus.txt", "dram 0x73 led 7 "));
            Assert.StartsWith("gpu led 7 direct #0000FF", Line("nvapi.txt", "gpu led 7 "));
            var seen = new HashSet<string>();
            // The lamp's drop effect is animated in software, so its logged colour keeps changing.
            // The test waits until three distinct values have been seen and shows them if that
            // never happens.
            Assert.True(StudioHost.Until(() => { seen.Add(LampColor()); return seen.Count >= 3; }), string.Join(" ", seen));

            Click(studio, "Ligths OFF", t => t.Length > 0);
            Assert.EndsWith("rgb #000000", Line("smbus.txt", "board led 12 "));
            Assert.StartsWith("dram 0x73 led 7 direct #000000", Line("smbus.txt", "dram 0x73 led 7 "));
            Assert.StartsWith("gpu led 7 direct #000000", Line("nvapi.txt", "gpu led 7 "));
            Assert.StartsWith("device 2 Lighting Node CORE: 189=000000 ", Line("icue.txt", "device 2 "));
            // Gives the lamp's animation time to stop and write black before the check.
            StudioHost.Pump(300);
            Assert.Equal("#000000", LampColor());

            // The speed bar is found by its range 0 to 4. Setting it to 0 must persist, since a
            // newly created form reads speedStep back as 0.
            StudioHost.Find<TrackBar>(studio, t => t.Maximum == 4).Value = 0;
            using (Form again = StudioHost.Create()) Assert.Equal(0, StudioHost.Get<int>(again, "speedStep"));
            studio.Close();
        }
    }

    [Fact]
    public void ColourCommandLinePaintsBoardAndMemoryAndRefusesAShortColourWithoutAWindow()
    {
        StudioHost.StubFile("smbus.txt", null);
        try
        {
            // Runs Main in-process with a board colour and checks the exit code, then checks the
            // board LED line.
            StudioHost.Call(typeof(Studio), "Main", (object)new[] { "--placa", "FF8000" });
            Assert.Equal(0, Environment.ExitCode);
            Assert.EndsWith("rgb #FF8000", Line("smbus.txt", "board led 12 "));
            StudioHost.Call(typeof(Studio), "Main", (object)new[] { "--memoria", "00FF00" });
            Assert.Equal(0, Environment.ExitCode);
            Assert.StartsWith("dram 0x73 led 7 direct #00FF00", Line("smbus.txt", "dram 0x73 led 7 "));
            // A four-digit colour is refused with exit code 2, and no window is opened for it.
            StudioHost.Call(typeof(Studio), "Main", (object)new[] { "--placa", "FF80" });
            Assert.Equal(2, Environment.ExitCode);
            Assert.Empty(Application.OpenForms);
        }
        finally { Environment.ExitCode = 0; }
    }

    [Fact]
    public void PlayingSoundIsPackedAsEightBandsLowestFirst()
    {
        // 100 Hz and 5 kHz at 48 kHz: the bands of those tones light, the ones between stay dark.
        var samples = new float[2048];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 100 * i / 48000) + 0.5 * Math.Sin(2 * Math.PI * 5000 * i / 48000));
        // The mix at 48 kHz is packed into one long of eight band levels. The test then unpacks
        // each band with VuColors.Level.
        long packed = PlaybackSpectrum.Measure(samples, 48000);
        int[] bands = Enumerable.Range(0, 8).Select(band => VuColors.Level(packed, band)).ToArray();
        // The 100 Hz tone must peak in band 1 among the lower four bands, and the 5 kHz tone must
        // give band 6, the loudest band overall. Bands 4 and 5, which lie between the two tones,
        // stay at 0, and silence packs to 0.
        Assert.Equal(1, Array.IndexOf(bands, bands.Take(4).Max()));
        Assert.Equal(6, Array.IndexOf(bands, bands.Max()));
        Assert.Equal(new[] { 0, 0 }, new[] { bands[4], bands[5] });
        Assert.Equal(0, PlaybackSpectrum.Measure(new float[2048], 48000));
    }

    [Fact]
    public void MusicModeShowsWhyPlaybackCannotBeCapturedAndShowsItsMeter()
    {
        using (Form studio = StartLighting())
        {
            Pick(studio, Lamp, "Musical", "#FF00FF");
            // Applying a profile with the lamp in music mode reports in the feedback why playback
            // could not be captured, and it still shows the level meter panel.
            Click(studio, "Aplicar perfil", t => t.Contains("Captura do áudio"));
            Assert.True(StudioHost.Until(() => StudioHost.Find<Panel>(StudioHost.Page(studio, "Iluminação"), p => p.GetType().Name == "SmoothPanel").Visible));
            studio.Close();
        }
    }

    [Theory]
    [InlineData("Estática", 3, 0, 0, 0x336699)]
    [InlineData("Respiração", 0, 0, 0, 0x336699)]
    [InlineData("Respiração", Math.PI / 1.8, 0, 0, 0x020406)]
    [InlineData("Estrobo", 0.2, 0, 0, 0x336699)]
    [InlineData("Estrobo", 0.6, 0, 0, 0x000000)]
    [InlineData("Gota", 0.924, 0, 0, 0x0B1723)]
    [InlineData("Musical", 0, 0.25, 0, 0x336699)]
    [InlineData("Musical", 0, 0.01, 0, 0x0A141E)]
    [InlineData("Rainbow", 0, 0, 0, 0xFF3F3F)]
    [InlineData("Aurora", 0, 0, 0, 0xFF3F40)]
    [InlineData("Pôr do sol", 0, 0, 0, 0xFF7317)]
    [InlineData("Maré", 0, 0, 0, 0x57F0F5)]
    public void EffectColorFollowsItsMode(string mode, double time, double level, int position, int expected)
    {
        var color = (Color)StudioHost.Call(typeof(Studio), "EffectColor", mode, 0x336699, time, level, position);
        // Only the RGB bits are compared, as six hex digits, so the alpha channel does not matter.
        Assert.Equal(expected.ToString("X6"), (color.ToArgb() & 0xFFFFFF).ToString("X6"));
    }

    [Theory]
    [InlineData("Placa-mãe", "Rainbow", 1, "smbus.txt", "board mode 30 speed 13\n")]
    [InlineData("Memória", "Aurora", 0, "smbus.txt", "dram 0x73 summary direct 0 mode 8 speed 4 ")]
    [InlineData("GPU", "Pôr do sol", 3, "nvapi.txt", @"(?s)gpu summary direct 0 mode 2 speed 1 .*gpu led 7 direct #\w{6} effect #FF681A")]
    [InlineData("Placa-mãe", "Gota", 2, null, null)]
    [InlineData("Teclado K55", "Rainbow", 2, null, null)]
    public void NativeEffectSendsTheModeAndTheInvertedSpeed(string target, string mode, int step, string file, string pattern)
    {
        ClearDevices();
        using (Form studio = StudioHost.Create())
        {
            // Sets the speed step directly on a created form, so the bar and settings play no
            // part.
            StudioHost.Set(studio, "speedStep", step);
            var started = StudioHost.Call(studio, "StartNativeEffect", target, new Studio.LightChoice { Mode = mode, Rgb = 0x102030 });
            StudioHost.Wait(started);
            Assert.Equal(file != null, ((System.Threading.Tasks.Task<bool>)started).Result);
            if (file != null) Assert.Matches(pattern, StudioHost.Stub(file));
            // A created form is never closed, so the test disposes its hardware object itself.
            StudioHost.Get<IDisposable>(studio, "hardware").Dispose();
        }
    }

    [Theory]
    [InlineData("Placa-mãe", 0L, "smbus.txt", "board led 12 ", "rgb #123456")]
    [InlineData("Memória", 0L, "smbus.txt", "dram 0x73 led 7 ", "direct #123456")]
    [InlineData("Memória", HighBand, "smbus.txt", "dram 0x73 led 7 ", "direct #FF5420")]
    [InlineData("GPU", 0L, "nvapi.txt", "gpu led 7 ", "direct #123456")]
    [InlineData(Lamp, 0L, "lamparray.txt", "lamparray-1|", "|#123456,")]
    [InlineData("Headset VOID", 0L, "icue.txt", "device 1 ", "=123456")]
    [InlineData("Teclado K55", 0L, "icue.txt", "device 0 ", "=123456")]
    [InlineData("Ventoinha", 0L, null, null, "Dispositivo desconhecido.")]
    public void PaintTargetRoutesEachIdToItsDevice(string target, long bands, string file, string start, string expected)
    {
        using (Form studio = StudioHost.Create())
        {
            // Calls PaintTarget with the row id, a colour, a frame flag and optional packed bands,
            // then waits for the task it returns.
            Action<Color, bool, long?> paint = (c, frame, b) => StudioHost.Wait(StudioHost.Call(studio, "PaintTarget", target, c, frame, b));
            try
            {
                // For an unknown id the exception's message is compared to the expected text, and
                // the test ends there.
                if (file == null) { Assert.Equal(expected, Assert.ThrowsAny<Exception>(() => paint(Color.Red, false, null)).Message); return; }
                paint(Color.FromArgb(0x12, 0x34, 0x56), false, null);
                if (bands != 0) paint(Color.Black, true, bands);
                Assert.Contains(expected, Line(file, start));
            }
            finally { StudioHost.Get<IDisposable>(studio, "hardware").Dispose(); }
        }
    }

    [Fact]
    public void ProfileIsSavedInTheFormItIsLoadedAndAnEmptyNameIsRefused()
    {
        using (Form studio = StartLighting())
        {
            // The profile name box is the combo box limited to 80 characters.
            var names = StudioHost.Find<ComboBox>(studio, c => c.MaxLength == 80);
            // Saving with no profile name is refused, and the refusal appears in the feedback.
            Assert.Equal("Informe um nome para o perfil.", Click(studio, "Salvar no perfil", t => t.Length > 0));
            Pick(studio, "Placa-mãe", "Aurora", "#102030");
            Pick(studio, "GPU", "Maré", "#405060");
            names.Text = "Noite";
            Click(studio, "Salvar no perfil", t => t == "Perfil Noite salvo.");
            string saved;
            // The saved profile is read straight from the registry under its name, so it can be
            // compared with the current-lights value later.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\PulseStudio\Iluminacao\Perfis")) saved = (string)key.GetValue("Noite");
            Assert.Contains("Aurora", saved);
            // The rows are changed after saving. Applying the profile must bring back the saved
            // modes and colours and store the same string as the current lights.
            Pick(studio, "Placa-mãe", "Estrobo", "#FFFFFF");
            Pick(studio, "GPU", "Manter", "Cor");
            Click(studio, "Aplicar perfil", t => t.StartsWith("Iluminação salva"));
            var modes = StudioHost.Get<Dictionary<string, ComboBox>>(studio, "effectPickers");
            var colors = StudioHost.Get<Dictionary<string, Button>>(studio, "colorPickers");
            Assert.Equal(new[] { "Aurora", "#102030", "Maré", "#405060" }, new[] { modes["Placa-mãe"].Text, colors["Placa-mãe"].Text, modes["GPU"].Text, colors["GPU"].Text });
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\PulseStudio")) Assert.Equal(saved, key.GetValue("LuzesAtuais"));
            studio.Close();
        }
    }

    [Fact]
    public void LegacyProfileBecomesStaticColoursAndZeroBecomesPulsar()
    {
        StudioHost.ResetSettings();
        // Writes a profile in the old format, one effect plus a colour per row, under the older
        // profiles key.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\PulseStudio\Perfis"))
            key.SetValue("Antigo", "{\"Effect\":\"Rainbow\",\"Colors\":{\"Placa-mãe\":16711680,\"GPU\":0}}");
        using (Form studio = StudioHost.Create())
        {
            Assert.True((bool)StudioHost.Call(studio, "ReadProfile", "Antigo"));
            var draft = StudioHost.Get<Dictionary<string, Studio.LightChoice>>(studio, "draft");
            // In the old format a non-zero colour becomes a static row and a colour of 0 becomes
            // the pulse mode.
            Assert.Equal(new[] { "Placa-mãe:Estática:16711680", "GPU:Pulsar:0" }, draft.Select(d => d.Key + ":" + d.Value.Mode + ":" + d.Value.Rgb).ToArray());
            StudioHost.Call(studio, "LoadRow", "GPU");
            // A row in pulse mode shows the keep option in its effect picker.
            Assert.Equal("Manter", StudioHost.Get<Dictionary<string, ComboBox>>(studio, "effectPickers")["GPU"].Text);
        }
        StudioHost.ResetSettings();
    }

    [Fact]
    public void StrixLightingPaintsEveryLedRunsEffectsAndRefusesAnUnknownLedCount()
    {
        StudioHost.StubFile("nvapi.txt", null);
        try
        {
            var gpu = new StrixLighting();
            // Apply returns the number of LEDs written, 8 here, and every LED line takes the
            // colour.
            Assert.Equal(8, gpu.Apply(Color.FromArgb(0x12, 0x34, 0x56)));
            Assert.All(StudioHost.Stub("nvapi.txt").Split('\n').Where(l => l.StartsWith("gpu led")), l => Assert.Contains("direct #123456", l));
            // A frame with band 7 full paints LED 0 black and LED 7 #FF5420.
            gpu.Apply(Color.Black, true, HighBand);
            Assert.StartsWith("gpu led 0 direct #000000", Line("nvapi.txt", "gpu led 0 "));
            Assert.StartsWith("gpu led 7 direct #FF5420", Line("nvapi.txt", "gpu led 7 "));
            // Without the frame flag, Apply with bands still writes all 8 LEDs.
            Assert.Equal(8, gpu.Apply(Color.Black, false, HighBand));
            gpu.NativeEffect(7, Color.Red, 1);
            Assert.StartsWith("gpu summary direct 0 mode 7 speed 1", Line("nvapi.txt", "gpu summary"));
            // Once the log holds a register value that the class does not know, Apply throws
            // IOException instead of painting.
            StudioHost.StubFile("nvapi.txt", "gpu reg 0x1C03 = 0x21\n");
            Assert.Equal("Configuração de LEDs desconhecida.", Assert.Throws<IOException>(() => gpu.Apply(Color.Red)).Message);
        }
        finally { StudioHost.StubFile("nvapi.txt", null); }
    }
}
