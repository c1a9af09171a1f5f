using System.Linq;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void WindowShowsTheSixPagesAndTheHeadingFollowsTheSelection()
    {
        StudioHost.ResetSettings();
        using (Form studio = StudioHost.Start())
        {
            var tabs = StudioHost.Get<TabControl>(studio, "tabs");
            Assert.Equal(new[] { "Especificações", "Iluminação", "Integrações", "Monitoramento", "Opções", "Refrigeração" },
                tabs.TabPages.Cast<TabPage>().Select(p => p.Text).OrderBy(t => t).ToArray());
            StudioHost.Button(studio, "Opções").PerformClick();
            Assert.Equal("Opções", tabs.SelectedTab.Text);
            Assert.NotNull(StudioHost.Find<Label>(studio, l => l.Text == "Opções" && l.Dock == DockStyle.Top));
        }
    }
}
