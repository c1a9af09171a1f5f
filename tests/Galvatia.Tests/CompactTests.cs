/*
 * Opens the compact monitor from the Options page and waits until its label shows CPU and GPU load
 * and temperature, followed by each fan channel's reading under its name. It then checks that a
 * double-click on that label shows the studio again and hides the compact form.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

public class CompactTests
{
    [Fact]
    public void CompactMonitorShowsTheReadingsAndADoubleClickReturns()
    {
        StudioHost.ResetSettings();
        using (Form studio = StudioHost.Start())
        {
            StudioHost.Button(studio, "Opções").PerformClick();
            StudioHost.Button(studio, "Monitor compacto").PerformClick();
            var values = StudioHost.Get<Label>(studio, "compactValues");
            // CPU and GPU load and temperature, then each fan channel's reading under its name.
            var shown = new Regex(@"^CPU    [\d.,]+ %     [\d.,]+ °C\s+GPU    \d+ %     \d+ °C\s+Canal 7\s+\d+ RPM · \d+ %\s+Canal 2\s+\d+ RPM · \d+ %\s+NVIDIA .+\s+[\d–]+ RPM · \d+ %$");
            // The label text doubles as the failure message. In the last reading, [\d–]+ accepts
            // either a single RPM value or the low–high span that Range builds for a GPU's fans.
            Assert.True(StudioHost.Until(() => shown.IsMatch(values.Text)), values.Text);
            StudioHost.Call(values, "OnDoubleClick", EventArgs.Empty);
            Assert.True(studio.Visible && !StudioHost.Get<Form>(studio, "compact").Visible);
        }
    }
}
