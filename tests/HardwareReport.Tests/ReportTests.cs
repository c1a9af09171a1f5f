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
        Assert.Equal(0, Main("--teste"));
        string text = File.ReadAllText(report);
        Assert.StartsWith("PULSE 1993 · ", text);
        Assert.Contains("PLACA-MÃE", text);
    }
}
