/*
 * Checks the main window's frame. It has six pages, its heading and side-button marking follow the
 * selected page, and F11 switches between a borderless and a sizable window.
 */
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
            // The titles are sorted before the comparison, so only the set of pages is fixed and
            // the tab order is not.
            Assert.Equal(new[] { "Especificações", "Iluminação", "Integrações", "Monitoramento", "Opções", "Refrigeração" },
                tabs.TabPages.Cast<TabPage>().Select(p => p.Text).OrderBy(t => t).ToArray());
            StudioHost.Button(studio, "Opções").PerformClick();
            Assert.Equal("Opções", tabs.SelectedTab.Text);
            Assert.NotNull(StudioHost.Find<Label>(studio, l => l.Text == "Opções" && l.Dock == DockStyle.Top));
            // Only the chosen page's side button stays marked as selected.
            Assert.Equal(new[] { "Opções" }, Side(studio).Where(b => StudioHost.Get<bool>(b, "Selected")).Select(b => b.Text).ToArray());
            StudioHost.Call(studio, "OnKeyDown", new KeyEventArgs(Keys.F11));
            Assert.Equal(FormBorderStyle.None, studio.FormBorderStyle);
            StudioHost.Call(studio, "OnKeyDown", new KeyEventArgs(Keys.F11));
            Assert.Equal(FormBorderStyle.Sizable, studio.FormBorderStyle);
        }
    }

    /// <summary>
    /// Walks the control tree depth-first. It yields every control whose type is named GlassButton,
    /// except the one titled Entrar, and these are the side buttons.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Button> Side(Control root)
    {
        foreach (Control child in root.Controls)
        {
            if (child.GetType().Name == "GlassButton" && child.Text != "Entrar") yield return (Button)child;
            foreach (Button inner in Side(child)) yield return inner;
        }
    }
}
