/*
 * Exercises the widget board. It covers the default layout, removing, re-adding and dragging cards
 * through the board's own mouse handlers, and reading a saved layout back with bad entries
 * dropped. It also checks how cards fit on a scaled board. Layout turns the placements list into a
 * type,x,y string so whole layouts compare as text, and Mouse maps layout points to board pixels.
 * A form built after the first one is disposed sees what the first one saved.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class WidgetTests
{
    [Fact]
    public void BoardAddsDragsRemovesAndResizesAndKeepsItAllAcrossARestart()
    {
        StudioHost.ResetSettings();
        using (Form studio = StudioHost.Start())
        {
            StudioHost.Button(studio, "Opções").PerformClick();
            StudioHost.Button(studio, "Painel de widgets").PerformClick();
            var compact = StudioHost.Get<Form>(studio, "compact");
            var board = StudioHost.Get<Control>(studio, "widgetBoard");
            Assert.Equal("0,10,10;1,352,10;2,180,10;3,180,115;4,522,10;5,708,10", Layout(studio));
            compact.ClientSize = new Size(920, 262);
            // 262 minus the 32-pixel header leaves 230, so the board runs at scale 1 and the
            // layout points below are board pixels.
            StudioHost.Call(compact, "OnResizeEnd", EventArgs.Empty);
            Mouse(studio, board, "OnMouseDown", 800, 100);                    // pick the calendar
            board.Capture = false;
            // The × sits at the calendar card's top-right corner. Pressing it removes the card,
            // which is why the + menu offers the calendar again.
            Mouse(studio, board, "OnMouseDown", 895, 24);                     // its ×
            var menu = StudioHost.Find<Button>(board, b => b.Text == "+").ContextMenuStrip;
            StudioHost.Call(menu, "OnOpening", new System.ComponentModel.CancelEventArgs());
            Assert.Equal(new[] { "Calendário", "Pico da CPU", "Pico da GPU" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            // A re-added card goes to the end of the list, so type 5 follows type 4 after the
            // restart.
            menu.Items[0].PerformClick();
            Mouse(studio, board, "OnMouseDown", 600, 100);                    // grab the clock
            // Dragging 100 pixels to the left moves the clock from 522 to 422.
            Mouse(studio, board, "OnMouseMove", 500, 100);
            board.Capture = false;
            StudioHost.Find<CheckBox>(studio, c => c.Text == "Calendário").Checked = true;
        }
        using (Form again = StudioHost.Start())
        {
            StudioHost.Call(again, "ShowCompact", true);
            Assert.Equal("0,10,10;1,352,10;2,180,10;3,180,115;5,708,10;4,422,10", Layout(again));
            Assert.Equal(new Size(920, 262), StudioHost.Get<Form>(again, "compact").ClientSize);
            StudioHost.Call(again, "ShowCompact", false);
            foreach (string dates in new[] { "mainDates", "miniDates" })
                Assert.True(StudioHost.Get<bool>(StudioHost.Get<Control>(again, dates), "calendar"));
        }
    }

    // Bad entries (wrong field count, unknown type, unparsable numbers, a type placed twice) are
    // skipped, negative coordinates become 0, and a board under 320×150 keeps the default size.
    [Theory]
    [InlineData(null, 0, 0, "0,10,10;1,352,10;2,180,10;3,180,115;4,522,10;5,708,10")]
    [InlineData("", 0, 0, "")]
    [InlineData("0,10,10;8,1,1;x,1,1;1,2;2,5,5;2,6,6;3,-5,7;7,1,z;7,400,90", 700, 300, "0,10,10;2,5,5;3,0,7;7,400,90")]
    [InlineData("6,20,30", 319, 300, "6,20,30")]
    public void LayoutIsReadBackWithEachWidgetOnce(string saved, int width, int height, string expected)
    {
        StudioHost.ResetSettings();
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\PulseStudio"))
        {
            if (saved != null) key.SetValue("WidgetLayout1", saved);
            key.SetValue("WidgetBoardWidth", width); key.SetValue("WidgetBoardHeight", height);
        }
        using (Form studio = StudioHost.Create())
        {
            // Trace of the third row: 8,1,1 names no type; x,1,1 and 7,1,z do not parse; 1,2 has
            // two fields; 2,6,6 repeats type 2. Four entries remain, and 3,-5,7 is clamped to
            // 3,0,7.
            StudioHost.Call(studio, "ReadWidgetLayout");
            Assert.Equal(expected, Layout(studio));
            // The 319-wide row is under the minimum width, so no preferred size is kept for it.
            Assert.Equal(width >= 320 ? new Size(width, height) : Size.Empty, StudioHost.Get<Size>(studio, "preferredWidgetSize"));
            // Saving, clearing the list and reading again shows that the saved string gives back
            // the same layout.
            StudioHost.Call(studio, "SaveWidgetLayout");
            StudioHost.Get<IList>(studio, "placements").Clear();
            StudioHost.Call(studio, "ReadWidgetLayout");
            Assert.Equal(expected, Layout(studio));
        }
    }

    // The layout is 920×230 under a 32-pixel header, scaled down to fit (never up, never under
    // 0.01); a card keeps its size and is pushed back inside the visible area.
    [Theory]
    [InlineData(920, 262, 0, 900, 100, 1f, "760,20,160,210")]
    [InlineData(460, 147, 0, -5, -5, .5f, "0,0,160,210")]
    [InlineData(460, 600, 7, 900, 1100, .5f, "760,1040,160,96")]
    [InlineData(2000, 1000, 7, 1500, 900, 1f, "1500,872,160,96")]
    [InlineData(5, 33, 0, 10, 10, .01f, "10,0,160,210")]
    public void CardsAreClampedToTheScaledBoard(int width, int height, int type, int x, int y, float scale, string expected)
    {
        using (Form studio = StudioHost.Create())
        {
            Type panel = typeof(Studio).GetNestedType("SmoothPanel", BindingFlags.NonPublic);
            var board = (Control)Activator.CreateInstance(panel, true);
            board.Size = new Size(width, height);
            StudioHost.Set(studio, "widgetBoard", board);
            // The rows fit the smaller of width / 920 and (height − 32) / 230, capped at 1 and
            // floored at 0.01. For example, 460×147 gives 0.5 both ways, while 5×33 gives about
            // 0.004 and is raised to 0.01.
            Assert.Equal(scale, (float)StudioHost.Call(studio, "BoardScale"));
            // Bounds are in layout units within the visible area divided by the scale. At 460×600
            // and scale 0.5 that area is 920×1136, so a type 7 card 96 high at y 1100 moves up to
            // 1040. At 5×33 the area is 100 high, so a 210-high card goes to y 0.
            var rect = (Rectangle)StudioHost.Call(studio, "CardBounds", Placement(type, x, y));
            Assert.Equal(expected, rect.X + "," + rect.Y + "," + rect.Width + "," + rect.Height);
        }
    }

    static object Placement(int type, int x, int y)
    {
        Type placement = typeof(Studio).GetNestedType("WidgetPlacement", BindingFlags.NonPublic);
        Type kind = typeof(Studio).GetNestedType("WidgetType", BindingFlags.NonPublic);
        return Activator.CreateInstance(placement, Enum.ToObject(kind, type), new Point(x, y));
    }

    static string Layout(Form studio)
    {
        return string.Join(";", StudioHost.Get<IList>(studio, "placements").Cast<object>().Select(p =>
            (int)StudioHost.Get<object>(p, "Type") + "," + StudioHost.Get<Point>(p, "Position").X + "," + StudioHost.Get<Point>(p, "Position").Y));
    }

    /// <summary>Sends a left-button mouse event to the board at a point of the 920×230 layout.</summary>
    static void Mouse(Form studio, Control board, string handler, int x, int y)
    {
        float scale = (float)StudioHost.Call(studio, "BoardScale");
        // Layout points are scaled and then moved down below the 32-pixel header, as CardBounds
        // expects.
        StudioHost.Call(board, handler, new MouseEventArgs(MouseButtons.Left, 1, (int)(x * scale), 32 + (int)(y * scale), 0));
    }
}
