/*
 * Drives the Options page through its view buttons and settings, then builds a second form to
 * check that the choices and the accent colour are read back from the stored settings. Two
 * theories pin down the static colour helpers Mix and ReadableAccent by their exact ARGB results.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class OptionsTests
{
    [Fact]
    public void OptionsOpenEachViewAndKeepTheChoicesAndTheAccent()
    {
        StudioHost.ResetSettings();
        using (Form studio = StudioHost.Start())
        {
            StudioHost.Button(studio, "Opções").PerformClick();
            StudioHost.Button(studio, "Monitor compacto").PerformClick();
            var compact = StudioHost.Get<Form>(studio, "compact");
            // By default the compact monitor opens top-most, and the main window hides while it is
            // shown.
            Assert.True(compact.Visible && !studio.Visible && compact.TopMost);
            Assert.Equal("Pulse 1993 · Monitor", compact.Text);
            StudioHost.Call(studio, "ShowFull"); StudioHost.Button(studio, "Opções").PerformClick();
            StudioHost.Button(studio, "Painel de widgets").PerformClick();
            Assert.True(compact.Visible && !studio.Visible);
            Assert.Equal("Pulse 1993 · Painel de widgets", compact.Text);
            StudioHost.Call(studio, "ShowFull"); StudioHost.Button(studio, "Opções").PerformClick();
            Assert.True(studio.Visible && !compact.Visible);
            StudioHost.Button(studio, "Ocultar na bandeja").PerformClick();
            // The tray choice hides both windows at once.
            Assert.False(studio.Visible || compact.Visible);
            StudioHost.Call(studio, "ShowFull"); StudioHost.Button(studio, "Opções").PerformClick();
            StudioHost.Find<CheckBox>(studio, c => c.Text == "Mostrar apenas o painel de widgets ao minimizar").Checked = true;
            StudioHost.Find<CheckBox>(studio, c => c.Text == "Manter monitor compacto sempre à frente").Checked = false;
            StudioHost.Find<Button>(studio, b => b.AccessibleName == "Rosa").PerformClick();
            // chosenAccent is static on Studio, so it is read through the type. Picking the pink
            // swatch sets it to 255,148,196.
            Assert.Equal(Color.FromArgb(255, 148, 196).ToArgb(), StudioHost.Get<Color>(typeof(Studio), "chosenAccent").ToArgb());
        }
        // The static field is overwritten first, so the check below passes only if the new form
        // reloads the pink accent from the settings.
        StudioHost.Set(typeof(Studio), "chosenAccent", Color.FromArgb(54, 153, 255));
        using (Form again = StudioHost.Create())
        {
            Assert.True(StudioHost.Find<CheckBox>(again, c => c.Text == "Mostrar apenas o painel de widgets ao minimizar").Checked);
            Assert.False(StudioHost.Find<CheckBox>(again, c => c.Text == "Manter monitor compacto sempre à frente").Checked);
            // The tray option was never touched and keeps its default of off.
            Assert.False(StudioHost.Find<CheckBox>(again, c => c.Text == "Minimizar para a bandeja do Windows").Checked);
            Assert.Equal(Color.FromArgb(255, 148, 196).ToArgb(), StudioHost.Get<Color>(typeof(Studio), "chosenAccent").ToArgb());
        }
    }

    [Theory]
    [InlineData(0x000000, 0xFFFFFF, 50, 0x7F7F7F)]
    [InlineData(0x0A141E, 0xC86432, 0, 0x0A141E)]
    [InlineData(0x0A141E, 0xC86432, 100, 0xC86432)]
    [InlineData(0x181E28, 0x3699FF, 20, 0x1E3653)]
    public void MixBlendsEachChannelByPercent(int a, int b, int percent, int expected)
    {
        // The expectations fit a + (b − a) × percent / 100 per channel, rounded down. In the last
        // row, green is 30 + 123 × 20 / 100 = 54.6, which gives 54 (0x36).
        var mixed = (Color)StudioHost.Call(typeof(Studio), "Mix", Color.FromArgb(a), Color.FromArgb(b), percent);
        Assert.Equal(unchecked((int)0xFF000000) | expected, mixed.ToArgb());
    }

    // Dark accents are lightened towards white in 10 % steps until they read on the dark cards.
    [Theory]
    [InlineData(0x000000, 0x999999)]
    [InlineData(0x3699FF, 0x4AA3FF)]
    [InlineData(0x008080, 0x66B2B2)]
    [InlineData(0xFF94C4, 0xFF94C4)]
    public void ReadableAccentLightensOnlyDarkColours(int color, int expected)
    {
        // Each expected value is one Mix towards white. 0x3699FF takes 10 %, so red is 54 + 201 ×
        // 10 / 100 = 74 (0x4A). Black takes 60 %, which gives 153 (0x99). The pink comes back
        // unchanged.
        var readable = (Color)StudioHost.Call(typeof(Studio), "ReadableAccent", Color.FromArgb(unchecked((int)0xFF000000) | color));
        Assert.Equal(unchecked((int)0xFF000000) | expected, readable.ToArgb());
    }
}
