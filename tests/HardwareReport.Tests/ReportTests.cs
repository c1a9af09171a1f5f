/*
 * Runs the report helper's private Main in-process through reflection and checks its exit codes,
 * the report it writes and its error line.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class ReportTests
{
    static int Main(params string[] args)
    {
        return (int)typeof(Studio).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    [Fact]
    public void TestFlagWritesTheReportBesideTheHelper()
    {
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hardware-detectado.txt");
        File.Delete(report);
        // The --teste flag exits with 0 and writes Hardware-detectado.txt in the base directory.
        // That file was deleted first, so an old copy cannot make the test pass.
        Assert.Equal(0, Main("--teste"));
        string text = File.ReadAllText(report);
        Assert.StartsWith("PULSE 1993 · ", text);
        Assert.Contains("PLACA-MÃE", text);
    }

    [Fact]
    public void RefusesAnInstallerThatIsNotPawnIO()
    {
        // The stand-in registry names an AMD processor and PawnIO is not installed here.
        string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PawnIO_setup.exe");
        File.WriteAllText(installer, "not the PawnIO installer");
        // Standard error is captured so its single line can be compared. The finally block
        // restores it and removes the installer file written above, even when the exit code check
        // fails.
        TextWriter stderr = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        try { Assert.Equal(1, Main()); }
        finally { Console.SetError(stderr); File.Delete(installer); }
        Assert.Equal("Falha na verificação do instalador PawnIO.", error.ToString().Trim());
    }
}
