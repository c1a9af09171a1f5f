using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MonitoringTests
{
    /// <summary>Stand-in state: CPU and GPU temperatures, GPU load 37 %, board and GPU fans as at power-on.</summary>
    internal static void Stubs(string cpu, string gpu)
    {
        StudioHost.StubFile("cpu-temperature", cpu);
        StudioHost.StubFile("gpu-temperature", gpu);
        StudioHost.StubFile("gpu-utilization", "37");
        StudioHost.StubFile("nct6796d.txt", null);
        StudioHost.StubFile("nvml.txt", null);
    }

    /// <summary>Shows the form as Launch does, with the update check held back: a newer version offered by an
    /// update service running on this machine would open a modal prompt.</summary>
    internal static Form Open()
    {
        Form studio = StudioHost.Create();
        StudioHost.Set(studio, "checkingUpdate", true);
        studio.Show();
        StudioHost.Pump(500);
        return studio;
    }

    [Fact]
    public void SamplingFillsCardsChartsAndFansAndTheModesSetTheFans()
    {
        StudioHost.ResetSettings();
        Stubs("63.5", "55");
        using (Form studio = Open())
        {
            var metrics = StudioHost.Get<Dictionary<string, Label>>(studio, "metrics");
            var fans = StudioHost.Get<Dictionary<string, Label>>(studio, "fanReadouts");
            string gpu = StudioHost.Get<List<string>>(studio, "controlIds")[2];
            // The 750 ms sampler: CPU load and temperature (worker op 6), GPU from NVML, fan table (op 5);
            // the curves started at start-up hold channel 7 at 77 % (63.5 °C) and the GPU fans at 60 % (55 °C).
            Assert.True(StudioHost.Until(() => metrics["cpuTemp"].Text == "63.5 °C" && metrics["cpu"].Text.EndsWith(" %")
                && fans["Canal 7"].Text.EndsWith("1540 RPM · 77 %") && fans[gpu].Text.EndsWith("1800–1860 RPM · 60 %")));
            Assert.Equal(new[] { "63.5 °C", "37 %", "55 °C", "55 °C" }, new[] { "cpuPeak", "gpu", "temp", "gpuPeak" }.Select(k => metrics[k].Text));
            Assert.EndsWith("4800 RPM · 100 %", fans["Canal 2"].Text);
            Assert.Contains(StudioHost.Get<Queue<Tuple<double, double?, double?>>>(studio, "cpuSeries"), s => s.Item2.HasValue && s.Item3 == 63.5);
            Assert.Contains(StudioHost.Get<Queue<Tuple<double, double?, double?>>>(studio, "gpuSeries"), s => s.Item2 == 37 && s.Item3 == 55);

            Control page = StudioHost.Page(studio, "Monitoramento");
            var hint = StudioHost.Get<Label>(studio, "monitorHint");
            StudioHost.Button(page, "Aplicar").PerformClick();
            Assert.Equal("Selecione Silencioso ou Desempenho total.", hint.Text);
            StudioHost.Button(page, "Silencioso").PerformClick();
            StudioHost.Button(page, "Aplicar").PerformClick();
            Assert.Equal("Modo aplicado.", hint.Text);
            Assert.Contains("7 software 20 ", StudioHost.Stub("nct6796d.txt"));
            Assert.Contains("fan 1 mode manual target 20 ", StudioHost.Stub("nvml.txt"));
            StudioHost.Button(page, "Desempenho total").PerformClick();
            StudioHost.Button(page, "Aplicar").PerformClick();
            Assert.Contains("7 software 100 ", StudioHost.Stub("nct6796d.txt"));
            Assert.Contains("fan 0 mode manual target 100 ", StudioHost.Stub("nvml.txt"));
            // Closing hands the fans back: the GPU's through FormClosing, the board's when the worker ends.
            studio.Close();
        }
        Assert.Contains("7 firmware", StudioHost.Stub("nct6796d.txt"));
        Assert.DoesNotContain("manual", StudioHost.Stub("nvml.txt"));
    }

    [Fact]
    public void CpuLoadComesFromTwoSystemTimesSamples()
    {
        using (Form studio = StudioHost.Create())
        {
            var now = new object[] { 0UL, 0UL, 0UL };
            StudioHost.Call(typeof(Studio), "GetSystemTimes", now);
            // Baseline 10^12 ticks of processor time earlier, a quarter of them idle: 75 %.
            StudioHost.Set(studio, "idle", (ulong)now[0] - 250000000000UL);
            StudioHost.Set(studio, "kernel", (ulong)now[1] - 400000000000UL);
            StudioHost.Set(studio, "user", (ulong)now[2] - 600000000000UL);
            StudioHost.Call(studio, "RefreshReadings");
            Assert.Equal(75, StudioHost.Get<double?>(studio, "cpuLoad").Value, 1);
            Assert.Equal("75 %", StudioHost.Get<Dictionary<string, Label>>(studio, "metrics")["cpu"].Text);
            // The baseline moved on to this sample (taken within moments of the one above).
            string[] baseline = { "idle", "kernel", "user" };
            for (int i = 0; i < 3; i++) Assert.InRange(StudioHost.Get<ulong>(studio, baseline[i]) - (ulong)now[i], 0UL, 10000000000UL);
        }
    }
}
