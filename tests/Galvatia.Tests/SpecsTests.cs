/*
 * Checks the Specifications page. The detected inventory appears after start-up, and the typed
 * component notes survive into a new form. The static Inventory method writes one titled block per
 * hardware section, and more sections when detail is asked for.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SpecsTests
{
    [Fact]
    public void SpecsPageShowsTheInventoryAndKeepsTheComponentsAcrossARestart()
    {
        StudioHost.ResetSettings();
        using (Form studio = StudioHost.Start())
        {
            var detected = StudioHost.Find<FlowLayoutPanel>(studio, p => p.Name == "specsDetected");
            // The detected panel fills while the message loop runs, so Until pumps for up to 20
            // seconds until the board heading appears.
            Assert.True(StudioHost.Until(() => detected.Controls.Cast<Control>().Any(c => c.Text == "PLACA-MÃE")));
            // Control 1 is the line under that heading. Here the query fails, so that line carries
            // the unavailable message.
            Assert.StartsWith("Consulta indisponível: ", detected.Controls[1].Text);
            StudioHost.Button(studio, "Especificações").PerformClick();
            StudioHost.Find<TextBox>(studio, t => t.Name == "specsNotes").Text = "Fonte: Corsair RM750 · Gabinete: Lian Li O11";
            StudioHost.Button(studio, "Salvar componentes").PerformClick();
            Assert.Equal("Componentes salvos.", StudioHost.Find<Label>(studio, l => l.Name == "specsResult").Text);
        }
        // Create without Start runs no start-up, so the notes can only come back from the saved
        // settings.
        using (Form again = StudioHost.Create())
            Assert.Equal("Fonte: Corsair RM750 · Gabinete: Lian Li O11", StudioHost.Find<TextBox>(again, t => t.Name == "specsNotes").Text);
    }

    // Under Mono WMI is not implemented, so every section reports its query unavailable, and the
    // board line never marks the X570 Steel Legend, so its connector list stays out.
    [Theory]
    [InlineData(false, new[] { "PLACA-MÃE", "BIOS", "PROCESSADOR", "MEMÓRIA POR MÓDULO", "VÍDEO", "ARMAZENAMENTO", "ÁUDIO", "REDE" })]
    [InlineData(true, new[] { "PLACA-MÃE", "BIOS", "PROCESSADOR", "MEMÓRIA POR MÓDULO", "VÍDEO", "ARMAZENAMENTO",
        "VENTOINHAS ENUMERADAS", "CONECTORES ENUMERADOS PELO FIRMWARE", "ÁUDIO", "REDE", "DISPOSITIVOS PLUG AND PLAY PRESENTES" })]
    public void InventoryWritesOneUnavailableBlockPerSection(bool detail, string[] titles)
    {
        string text = (string)StudioHost.Call(typeof(Studio), "Inventory", detail);
        // Blocks are separated by one blank line, and the first line of each block is its title.
        string[] blocks = text.Trim().Split(new[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal(titles, blocks.Select(b => b.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0]).ToArray());
        Assert.All(blocks, b => Assert.Contains(Environment.NewLine + "  Consulta indisponível: The method or operation is not implemented.", b));
    }
}
