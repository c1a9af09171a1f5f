/*
 * Drives the Cooling page and its Studio methods against file-backed hardware stubs, reading back
 * nct6796d.txt for board channels and nvml.txt for GPU fans after each action. Most tests first
 * set the CPU and GPU temperatures through MonitoringTests.Stubs, then build a form and call its
 * private members by name through StudioHost. They dispose the form's hardware field in a finally
 * block. The first test resets settings and then checks that a channel name saved on one form
 * reappears on a form created afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class CoolingTests
{
    /// <summary>
    /// Expected message when a board channel's duty is refused, as happens below for the pump
    /// channel under its minimum.
    /// </summary>
    const string Refused = "Ajuste indisponível. Confira a faixa do canal, a temperatura da CPU e a rotação da bomba.";

    [Fact]
    public void CoolingPageSetsAChannelGoesBackToAutomaticSetsAGpuFanAndKeepsNames()
    {
        StudioHost.ResetSettings();
        MonitoringTests.Stubs("63.5", "55");
        using (Form studio = MonitoringTests.Open())
        {
            StudioHost.Button(studio, "Refrigeração").PerformClick();
            Control page = StudioHost.Page(studio, "Refrigeração");
            var manual = StudioHost.Get<CheckBox>(studio, "manualMode");
            var selector = StudioHost.Get<ListBox>(studio, "channelSelector");
            var speed = StudioHost.Get<TrackBar>(studio, "speed");
            // The board duty slider is whichever TrackBar on the page is not the GPU speed slider.
            TrackBar duty = StudioHost.Find<TrackBar>(page, t => t != speed);
            Label current = StudioHost.Get<Label>(studio, "currentFan"), hint = StudioHost.Get<Label>(studio, "coolingHint");

            manual.Checked = true;
            duty.Value = 45;
            StudioHost.Button(page, "Aplicar").PerformClick();
            Assert.Equal("Velocidade aplicada.", hint.Text);
            // The trailing space makes the match exact, so a written duty of 450 or 45.5 would
            // fail; the stub writes the duty with the invariant culture.
            Assert.Contains("7 software 45 ", StudioHost.Stub("nct6796d.txt"));
            // In the hardware stub, channel 7 runs from 0 to 2000 RPM by default, so 45 % gives 0
            // + 2000 × 45 / 100 = 900 RPM.
            Assert.True(StudioHost.Until(() => current.Text == "Leitura atual · 900 RPM · 45 %"), current.Text);

            selector.SelectedIndex = 1;
            // Selecting the pump channel (index 1) raises the duty slider's minimum to 70, and a
            // direct ApplyFan of 50 on that channel is refused with the message above.
            Assert.Equal(70, duty.Minimum);
            Assert.Equal(Refused, Assert.ThrowsAny<Exception>(() => StudioHost.Call(studio, "ApplyFan", 1, 50, false)).Message);

            manual.Checked = false;
            StudioHost.Button(page, "Aplicar").PerformClick();
            Assert.Equal("Modo aplicado.", hint.Text);
            // In automatic mode, channel 7 still receives a software duty (77 at these stub
            // temperatures), while channel 2 reads as firmware mode.
            Assert.Contains("7 software 77 ", StudioHost.Stub("nct6796d.txt"));
            Assert.Contains("2 firmware", StudioHost.Stub("nct6796d.txt"));

            // Index 1 of the fans list is GPU fan 1 in nvml.txt.
            StudioHost.Get<ComboBox>(studio, "fans").SelectedIndex = 1;
            speed.Value = 75;
            StudioHost.Button(page, "Aplicar velocidade").PerformClick();
            Assert.Contains("fan 1 mode manual target 75 ", StudioHost.Stub("nvml.txt"));
            StudioHost.Button(page, "Automático").PerformClick();
            Assert.Contains("fan 1 mode auto", StudioHost.Stub("nvml.txt"));
            Assert.Equal("Controle automático restaurado.", StudioHost.Get<Label>(studio, "fanStatus").Text);

            StudioHost.Button(page, "Leituras e nomes dos canais").PerformClick();
            var rows = StudioHost.Get<Dictionary<string, Label>>(studio, "channelReadings");
            Assert.True(StudioHost.Until(() => rows.ContainsKey("Canal 7")));
            Control row = rows["Canal 7"].Parent;
            // The padded name is stored trimmed, as the selector entry below shows.
            StudioHost.Find<TextBox>(row, t => true).Text = " Radiador ";
            StudioHost.Button(row, "Salvar nome").PerformClick();
            Assert.Equal("Canal 7 · Radiador", selector.Items[0]);
            studio.Close();
        }
        // A second form, created after the first was closed, must show the saved name both in the
        // selector and in channel 7's readout.
        using (Form again = StudioHost.Create())
        {
            Assert.Equal("Canal 7 · Radiador", StudioHost.Get<ListBox>(again, "channelSelector").Items[0]);
            Assert.StartsWith("Canal 7 · Radiador", StudioHost.Get<Dictionary<string, Label>>(again, "fanReadouts")["Canal 7"].Text);
        }
    }

    [Theory]
    [InlineData(new uint[0], "— RPM")]
    [InlineData(new uint[] { 1200, 1200 }, "1200 RPM")]
    [InlineData(new uint[] { 1300, 1100, 1200 }, "1100–1300 RPM")]
    public void RangeShowsOneNumberOrLowToHigh(uint[] numbers, string text)
    {
        // Range is called on the Studio type itself. An empty list gives a dash, equal values give
        // one number, and otherwise it gives lowest–highest whatever the order, so 1300, 1100,
        // 1200 gives 1100–1300.
        Assert.Equal(text, StudioHost.Call(typeof(Studio), "Range", numbers.ToList(), "RPM"));
    }

    /// <summary>Index 0 is board channel 7 (op 7, automatic: curve op 11 -1), 1 is channel 2 (op 7, automatic:
    /// firmware op 8), 2 is the first GPU (its fans by op 3, automatic: GPU curve op 11).</summary>
    [Theory]
    [InlineData(0, 45, "nct6796d.txt", "7 software 45 ", "7 software 77 ")]
    [InlineData(1, 80, "nct6796d.txt", "2 software 80 ", "2 firmware")]
    [InlineData(2, 35, "nvml.txt", "fan 1 mode manual target 35 ", "fan 1 mode manual target 60 ")]
    public void ApplyFanReachesTheDeviceOfEachIndex(int index, int duty, string state, string manualLine, string automaticLine)
    {
        MonitoringTests.Stubs("63.5", "55");
        using (Form studio = StudioHost.Create())
            try
            {
                var gpuManual = StudioHost.Get<HashSet<int>>(studio, "manual");
                StudioHost.Call(studio, "ApplyFan", index, duty, false);
                Assert.Contains(manualLine, StudioHost.Stub(state));
                // A GPU index puts both of that GPU's fans into the manual set, giving 2. Board
                // channels leave the set empty, and the automatic call below clears it in every
                // case.
                Assert.Equal(index == 2 ? 2 : 0, gpuManual.Count);
                StudioHost.Call(studio, "ApplyFan", index, 0, true);
                // Automatic shows up on the GPU as a manual target of 60 at 55 °C, on channel 7 as
                // software 77, and on channel 2 as firmware mode.
                Assert.Contains(automaticLine, StudioHost.Stub(state));
                Assert.Empty(gpuManual);
            }
            finally { StudioHost.Get<IDisposable>(studio, "hardware").Dispose(); }
    }

    [Theory]
    [InlineData("55", true, "Modo aplicado.")]
    [InlineData("80", false, "NVIDIA GeForce RTX 3070 Ti (stand-in) · Canal 1 · Ajuste fora da faixa permitida ou GPU a 80 °C.")]
    public void ApplyGroupChecksManualOnlyWhenEveryFanAccepts(string gpuTemperature, bool checkedAfter, string hintStart)
    {
        MonitoringTests.Stubs("63.5", gpuTemperature);
        using (Form studio = StudioHost.Create())
            try
            {
                StudioHost.Call(studio, "PickMode", "Silencioso");
                StudioHost.Call(studio, "ApplyGroup", false);
                // At 55 °C every fan accepts the Silencioso duties and manual mode ends up
                // checked. At 80 °C, GPU fan 1 refuses and the box stays unchecked.
                Assert.Equal(checkedAfter, StudioHost.Get<CheckBox>(studio, "manualMode").Checked);
                Assert.StartsWith(hintStart, StudioHost.Get<Label>(studio, "coolingHint").Text);
                // Channel 7 is set to 20 % in both cases, so a GPU refusal does not keep the board
                // channel from being written.
                Assert.Contains("7 software 20 ", StudioHost.Stub("nct6796d.txt"));
            }
            finally { StudioHost.Get<IDisposable>(studio, "hardware").Dispose(); }
    }

    [Theory]
    [InlineData(false, "1200 RPM")]
    [InlineData(true, "1200 RPM · 60 %")]
    public void CoolingReadingShowsThePercentOnlyInManualMode(bool manual, string text)
    {
        using (Form studio = StudioHost.Create())
        {
            StudioHost.Get<CheckBox>(studio, "manualMode").Checked = manual;
            // CoolingReading drops the percent after the RPM unless manual mode is checked.
            Assert.Equal(text, StudioHost.Call(studio, "CoolingReading", "1200 RPM · 60 %"));
        }
    }

    [Fact]
    public void AtEightyDegreesManualGpuSpeedIsRefusedAndAManualFanReturnsToAutomatic()
    {
        MonitoringTests.Stubs("63.5", "55");
        using (Form studio = StudioHost.Create())
            try
            {
                var gpuManual = StudioHost.Get<HashSet<int>>(studio, "manual");
                StudioHost.Get<TrackBar>(studio, "speed").Value = 70;
                // Change(false) applies the speed slider to GPU fan 0 as a manual target of 70.
                StudioHost.Call(studio, "Change", false);
                Assert.Contains("fan 0 mode manual target 70 ", StudioHost.Stub("nvml.txt"));
                StudioHost.StubFile("gpu-temperature", "80");
                // Once the GPU stub reports 80 °C, a single refresh returns every manual GPU fan
                // to automatic and says so in fanStatus. A further manual change is then refused
                // with an exception.
                StudioHost.Call(studio, "RefreshReadings");
                Assert.Empty(gpuManual);
                Assert.Contains("fan 0 mode auto", StudioHost.Stub("nvml.txt"));
                Assert.Equal("Controle automático restaurado por temperatura.", StudioHost.Get<Label>(studio, "fanStatus").Text);
                Assert.Equal("A GPU atingiu 80 °C. Use o controle automático.", Assert.ThrowsAny<Exception>(() => StudioHost.Call(studio, "Change", false)).Message);
            }
            finally { StudioHost.Get<IDisposable>(studio, "hardware").Dispose(); }
    }
}
