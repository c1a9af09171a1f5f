/*
 * Tests the hardware worker's Operations against text-file stubs under GALVATIA_STUBS, which the
 * tests seed, read back and delete with Reset. Execute takes an operation number, two channel
 * arguments and a value. It returns OK or a reading, or throws IOException carrying the refusal
 * text. The tests cover the fan curve and its hysteresis, per-channel limits, the heat guard, the
 * watchdog acting between calls, and the validated lighting devices. They also check that fans are
 * handed back on Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class WorkerTests
{
    const string BoardRefusal = "Ajuste indisponível. Confira a faixa do canal, a temperatura da CPU e a rotação da bomba.";
    const string GpuRefusal = "Ajuste fora da faixa permitida ou GPU a 80 °C.";

    static string Stub(string file) { return Path.Combine(Environment.GetEnvironmentVariable("GALVATIA_STUBS") ?? "/tmp/galvatia-stubs", file); }

    static string Read(string file) { return File.ReadAllText(Stub(file)); }

    /// <summary>Every device as first seen: firmware fans, default bus, default temperatures.</summary>
    static void Reset()
    {
        foreach (string file in new[] { "nct6796d.txt", "nvml.txt", "smbus.txt", "cpu-temperature", "gpu-temperature" }) File.Delete(Stub(file));
    }

    static object Rule(string name, params object[] args)
    {
        // Calls Operations' private static helpers by name, so the curve rules are tested without
        // any device.
        return typeof(Operations).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    [Fact]
    public void ServesTheOpsAndHandsFansBackAtTheEnd()
    {
        Reset();
        File.WriteAllText(Stub("cpu-temperature"), "55.5");
        using (var operations = new Operations())
        {
            // Operation 1 sets the board LED, and the stub logs both the colour's raw bytes and
            // its hex form.
            Assert.Equal("OK", operations.Execute(1, 0, 0, 0xFF8000));
            Assert.Contains("board led 0 raw FF 80 00 rgb #FF8000", Read("smbus.txt"));
            string[] table = operations.Execute(5, 0, 0, 0).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Operation 5 returns one line per channel, seven lines in all.
            Assert.Equal(7, table.Length);
            Assert.All(table, line => Assert.Matches(@"^Canal [1-7]    \d+ RPM · \d+ %$", line));
            Assert.Equal("Canal 2    4800 RPM · 100 %", table[1]);
            Assert.Equal("55.5", operations.Execute(6, 0, 0, 0));
            // Sixty percent on channel 2 is below the 70 % that the limit rows show as its lowest
            // accepted duty.
            Assert.Equal(BoardRefusal, Assert.Throws<IOException>(() => operations.Execute(7, 2, 0, 60)).Message);
            Assert.Equal("OK", operations.Execute(3, 0, 0, 50));
            Assert.Contains("fan 0 mode manual target 50", Read("nvml.txt"));
            // The curve at 55.5 °C: 40 + 60 × 10.5 / 30 = 61 %.
            Assert.Equal("OK", operations.Execute(11, -1, 0, 0));
            // The 55.5 °C written above feeds the curve, which puts channel 7 under software
            // control at that duty.
            Assert.Contains("7 software 61 0 2000", Read("nct6796d.txt"));
        }
        // Disposing Operations hands channel 7 back to the firmware and GPU fan 0 back to
        // automatic.
        Assert.Contains("7 firmware -", Read("nct6796d.txt"));
        Assert.Contains("fan 0 mode auto", Read("nvml.txt"));
        Reset();
    }

    [Theory]
    [InlineData(30.0, 40, -1, true)]    // the first curve duty is always written
    [InlineData(60.0, 70, 69, false)]   // +1 waits
    [InlineData(60.0, 70, 68, true)]    // +2 goes
    [InlineData(60.0, 70, 75, false)]   // -5 waits
    [InlineData(60.0, 70, 76, true)]    // -6 goes
    [InlineData(90.0, 100, 99, true)]   // the 100 % ceiling goes at once
    [InlineData(75.0, 100, 100, false)]
    public void CurveAndItsHysteresis(double temperature, int duty, int before, bool writes)
    {
        // By the curve 40 + 60 × (t − 45) / 30, 60 °C gives 70. The results at 30 °C and 90 °C
        // fall outside that range and are held at 40 and 100.
        Assert.Equal(duty, Rule("Duty", temperature));
        Assert.Equal(writes, Rule("ChangeDuty", before, duty));
    }

    /// <summary>
    /// The rows accept 70 % on channel 2, and 0 to 100 % on channel 7 and GPU fan 1. A CPU or GPU
    /// at 80 °C refuses any change on its side. Channel 3 is invalid and GPU fan 2 is unavailable.
    /// </summary>
    [Theory]
    [InlineData(7, 2, 0, 70, null, null)]
    [InlineData(7, 2, 0, 69, null, BoardRefusal)]
    [InlineData(7, 2, 0, 80, "nct6796d.txt=2 firmware - 0 0", BoardRefusal)]   // the pump does not turn
    [InlineData(7, 7, 0, 0, null, null)]
    [InlineData(7, 7, 0, 101, null, BoardRefusal)]
    [InlineData(7, 7, 0, 50, "cpu-temperature=80", BoardRefusal)]
    [InlineData(7, 3, 0, 50, null, "Canal inválido.")]
    [InlineData(3, 0, 1, 100, null, null)]
    [InlineData(3, 0, 1, 101, null, GpuRefusal)]
    [InlineData(3, 0, 1, 50, "gpu-temperature=80", GpuRefusal)]
    [InlineData(3, 0, 2, 50, null, "Canal indisponível.")]
    public void ChannelLimitsAndTheHeatGuard(byte op, int a, int b, int duty, string state, string refusal)
    {
        Reset();
        // A state row has the form file=content and seeds one stub before Operations starts.
        if (state != null) File.WriteAllText(Stub(state.Split('=')[0]), state.Split('=')[1] + "\n");
        using (var operations = new Operations())
            if (refusal == null) Assert.Equal("OK", operations.Execute(op, a, b, duty));
            else Assert.Equal(refusal, Assert.Throws<IOException>(() => operations.Execute(op, a, b, duty)).Message);
        Reset();
    }

    [Fact]
    public void WatchdogHandsManualFansBackAt80Degrees()
    {
        Reset();
        using (var operations = new Operations())
        {
            operations.Execute(7, 7, 0, 50);
            operations.Execute(3, 0, 1, 50);
            File.WriteAllText(Stub("cpu-temperature"), "80");
            File.WriteAllText(Stub("gpu-temperature"), "80");
            var clock = Stopwatch.StartNew();
            while (!(Read("nct6796d.txt").Contains("7 firmware") && Read("nvml.txt").Contains("fan 1 mode auto")) && clock.ElapsedMilliseconds < 5000) Thread.Sleep(50);
            Assert.Contains("7 firmware", Read("nct6796d.txt"));
            Assert.Contains("fan 1 mode auto", Read("nvml.txt"));
        }
        Reset();
    }

    [Fact]
    public void ACurveRefusedForAnUnreadableSensorIsNotDrivenByTheWatchdog()
    {
        Reset();
        File.WriteAllText(Stub("cpu-temperature"), "0");
        File.WriteAllText(Stub("gpu-temperature"), "0");
        using (var operations = new Operations())
        {
            // While both sensors read 0, both curve requests are refused.
            Assert.Throws<IOException>(() => operations.Execute(11, -1, 0, 0));
            Assert.Equal("Sensor da GPU indisponível.", Assert.Throws<IOException>(() => operations.Execute(11, 0, 0, 0)).Message);
            File.WriteAllText(Stub("cpu-temperature"), "60");
            File.WriteAllText(Stub("gpu-temperature"), "60");
            // After the sensors recover, 2.5 seconds give the watchdog time to act. Neither stub
            // may show a fan taken over, which proves the refused curves were not kept.
            Thread.Sleep(2500);
            // A stub file that was never written counts as no fan taken over.
            Assert.DoesNotContain("7 software", File.Exists(Stub("nct6796d.txt")) ? Read("nct6796d.txt") : "");
            Assert.DoesNotContain("mode manual", File.Exists(Stub("nvml.txt")) ? Read("nvml.txt") : "");
        }
        Reset();
    }

    [Fact]
    public void AFullMemoryUpdateWithBandsReadsEachLedBackAgainstItsOwnColour()
    {
        Reset();
        // Only the top byte of the spectrum is set, so LED 7 gets the full-band colour FF5420
        // while LED 0 stays black.
        Polychrome.SetHardwareColor(Color.Black, true, false, 0, 2, unchecked((long)0xFF00000000000000));
        Assert.Contains("dram 0x73 led 0 direct #000000", Read("smbus.txt"));
        Assert.Contains("dram 0x73 led 7 direct #FF5420", Read("smbus.txt"));
        Reset();
    }

    [Theory]
    [InlineData(null, 2, null)]
    [InlineData("dram 0x73 reg 0x1000 = 0x42", 2, "O par de módulos A-DATA não corresponde ao perfil validado.")]
    [InlineData("board reg 0x33 = 01 01 00 06 05 51", 1, "Perfil de iluminação diferente do validado para a X570 Steel Legend.")]
    public void PolychromePaintsOnlyTheValidatedDevices(string smbus, byte op, string refusal)
    {
        Reset();
        // The preset register lines make the DRAM pair or the board profile differ from the
        // accepted one, so those operations refuse.
        if (smbus != null) File.WriteAllText(Stub("smbus.txt"), smbus + "\n");
        using (var operations = new Operations())
            if (refusal == null) Assert.Equal("OK", operations.Execute(op, 0, 0, 0x102030));
            else Assert.Equal(refusal, Assert.Throws<IOException>(() => operations.Execute(op, 0, 0, 0x102030)).Message);
        // LED 7 of the DRAM shows the requested colour only when painting went through.
        Assert.Equal(refusal == null, Read("smbus.txt").Contains("dram 0x73 led 7 direct #102030"));
        Reset();
    }

    [Theory]
    [InlineData(0xFFL, 0, 8, 255, 84, 32)]                   // a full band is level 15
    [InlineData(0xFFL, 1, 8, 0, 0, 0)]                       // LED 1 of 8 reads band 1 only
    [InlineData(0xFF000000L, 1, 4, 255, 84, 32)]             // LED 1 of 4 covers bands 2 and 3
    [InlineData(0x4400000000000000L, 13, 14, 0, 68, 8)]      // the last of 14 reads band 7, level 4
    public void PixelSpreadsTheBandsOverTheLeds(long spectrum, int led, int count, int r, int g, int b)
    {
        Color pixel = VuColors.Pixel(spectrum, led, count);
        Assert.Equal(new[] { r, g, b }, new int[] { pixel.R, pixel.G, pixel.B });
    }
}
