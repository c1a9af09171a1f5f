/*
 * Runs the main window's secondary views: a compact monitor window with a draggable widget board,
 * frames for a 3.5-inch USB screen, and single-instance startup. Launch holds a named mutex and
 * polls a named event so a second start only asks the first to show itself, switching between
 * ShowFull and ShowCompact. ShowCompact builds the compact window once and wires the widget
 * editor, which loads the placements list from the registry. The mouse handlers change that list,
 * SaveWidgetLayout writes it back, and PaintWidgets draws it in list order. DrawUsbDashboard and
 * DrawUsbMirror each render one frame that the USB session built in UsbScreenOptions sends out.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Timer = System.Windows.Forms.Timer;

internal partial class Studio : Form {
    /// <summary>
    /// Parses the saved layout as "type,x,y" entries joined by ';'. For example, "0,10,20;3,200,-5"
    /// adds type 0 at (10,20) and type 3 at (200,0), because negative coordinates are clamped to
    /// zero. Malformed entries and out-of-range types are skipped. A saved empty string yields an
    /// empty board rather than the defaults, so removing every widget survives a restart.
    /// </summary>
    private void ReadWidgetLayout() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(settingsPath)) {
            string saved = key == null ? null : key.GetValue(layoutKey) as string;
            if (saved != null) {
                foreach (string part in saved.Split(';')) {
                    string[] value = part.Split(',');
                    int type, x, y;
                    // The duplicate check keeps only the first entry of each type, so one type
                    // never appears twice.
                    if (value.Length == 3 && int.TryParse(value[0], out type) && type >= 0 && type < widgetNames.Length &&
                        int.TryParse(value[1], out x) && int.TryParse(value[2], out y) && !placements.Exists(w => w.Type == (WidgetType)type))
                        placements.Add(new WidgetPlacement((WidgetType)type, new Point(Math.Max(0, x), Math.Max(0, y))));
                }
                int width, height;
                // Convert.ToString turns a missing value into an empty string, which fails
                // TryParse. A size below 320x150 is ignored, so preferredWidgetSize keeps its
                // current value.
                if (int.TryParse(Convert.ToString(key.GetValue("WidgetBoardWidth")), out width) &&
                    int.TryParse(Convert.ToString(key.GetValue("WidgetBoardHeight")), out height) && width >= 320 && height >= 150)
                    preferredWidgetSize = new Size(width, height);
                return;
            }
        }
        // Reached only when the key or the layout value is missing. The first six widget types are
        // placed at their design locations, and the later types start off the board.
        for (int i = 0; i < 6; i++) placements.Add(new WidgetPlacement((WidgetType)i, originalCards[i].Location));
    }

    /// <summary>
    /// Writes placements in list order, which is also drawing order. Reading them back restores
    /// which card lies on top, as well as the board size used by the widgets-only window.
    /// </summary>
    private void SaveWidgetLayout() {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsPath)) {
            key.SetValue(layoutKey, string.Join(";", placements.ConvertAll(w => string.Format("{0},{1},{2}", (int)w.Type, w.Position.X, w.Position.Y)).ToArray()));
            key.SetValue("WidgetBoardWidth", preferredWidgetSize.Width);
            key.SetValue("WidgetBoardHeight", preferredWidgetSize.Height);
        }
    }

    private void WireWidgetEditor() {
        ReadWidgetLayout();
        // Anchored top-right so the add button follows the board edge when the window is resized.
        var plus = new Button { Text = "+", AccessibleName = "Adicionar widget", Font = widgetBoard.Font, Size = new Size(widgetHeader, 25), FlatStyle = FlatStyle.Flat, BackColor = rail, ForeColor = mint, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        plus.FlatAppearance.BorderSize = 0;
        TrackAccent(plus, false);
        widgetBoard.Controls.Add(plus);
        plus.Location = new Point(widgetBoard.Width - plus.Width - 6, 3);
        var menu = new ContextMenuStrip();
        plus.ContextMenuStrip = menu;
        // The menu belongs to no control collection, so it is disposed together with the board.
        widgetBoard.Disposed += delegate { menu.Dispose(); };
        // The menu is rebuilt on every opening so that it offers only types not yet on the board.
        // A disabled item appears when nothing is left to add.
        menu.Opening += delegate {
            menu.Items.Clear();
            bool addsAny = false;
            foreach (WidgetType type in Enum.GetValues(typeof(WidgetType))) {
                if (placements.Exists(w => w.Type == type)) continue;
                addsAny = true;
                var item = menu.Items.Add(widgetNames[(int)type]);
                item.Click += delegate {
                    Point place = originalCards[(int)type].Location;
                    // Slides the new card down 18 px at a time until it clears widgetBasket. The
                    // guard caps this at 500 steps (9000 px), so a basket that always overlaps
                    // cannot hang the click.
                    for (int guard = 0; guard < 500 && CardBounds(new WidgetPlacement(type, place)).IntersectsWith(widgetBasket); guard++)
                        place.Offset(0, 18);
                    placements.Add(new WidgetPlacement(type, place));
                    // The added card becomes the selection and is saved at once.
                    selectedWidget = placements[placements.Count - 1]; SaveWidgetLayout(); widgetBoard.Invalidate();
                };
            }
            if (!addsAny) menu.Items.Add(new ToolStripMenuItem("Todos os widgets já estão no cartão") { Enabled = false });
        };
        plus.Click += delegate { menu.Show(plus, new Point(0, plus.Height)); };
        // A left click inside the selected card's close box removes that card. Otherwise the click
        // picks the topmost card under the cursor (FindLast, since later cards are drawn later)
        // and starts a drag.
        widgetBoard.MouseDown += (sender, e) => {
            if (e.Button != MouseButtons.Left) return;
            Point p = CanvasPoint(e.Location);
            if (selectedWidget != null && CloseBox(CardBounds(selectedWidget)).Contains(p)) {
                placements.Remove(selectedWidget); selectedWidget = null; SaveWidgetLayout();
            } else {
                selectedWidget = placements.FindLast(w => CardBounds(w).Contains(p));
                if (selectedWidget != null) {
                    // grabOffset keeps the card from jumping under the cursor. A click at (130,40)
                    // on a card at (100,20) stores (30,20), so moving to (150,60) places the card
                    // at (120,40).
                    Rectangle old = CardBounds(selectedWidget); grabOffset = new Point(p.X - old.X, p.Y - old.Y);
                    // Moving the card to the end of the list brings it to the front both in
                    // painting and in later hit tests. Capture keeps mouse events coming even when
                    // the cursor leaves the board.
                    placements.Remove(selectedWidget); placements.Add(selectedWidget); movingWidget = true; widgetBoard.Capture = true;
                }
            }
            widgetBoard.Invalidate();
        };
        widgetBoard.MouseMove += (sender, e) => {
            if (!movingWidget || selectedWidget == null) return;
            Point p = CanvasPoint(e.Location);
            selectedWidget.Position = new Point(p.X - grabOffset.X, p.Y - grabOffset.Y);
            // Position is reassigned from the bounds that CardBounds reports, so the stored
            // position matches where the card is drawn and hit-tested.
            selectedWidget.Position = CardBounds(selectedWidget).Location;
            widgetBoard.Invalidate();
        };
        widgetBoard.MouseUp += delegate { if (movingWidget) widgetBoard.Capture = false; };
        // Saving when capture is lost, rather than on mouse up, writes the layout once per drag
        // and also ends the drag if capture is taken away by other means.
        widgetBoard.MouseCaptureChanged += delegate { if (movingWidget && !widgetBoard.Capture) { movingWidget = false; SaveWidgetLayout(); } };
        // The resized window size is remembered only in widgets-only mode. The fixed compact view
        // does not overwrite it.
        compact.ResizeEnd += delegate { if (onlyWidgets) { preferredWidgetSize = compact.ClientSize; SaveWidgetLayout(); } };
    }

    /// <summary>
    /// The header is drawn in window pixels. The board is then shifted below the header and scaled.
    /// Each card's routine draws at fixed design coordinates, translated by current minus original
    /// location: a card designed at (10,10) and moved to (200,50) is drawn with an offset of
    /// (190,40).
    /// </summary>
    private void PaintWidgets(Graphics g, Size size, DateTime now, double? cpu, double? gpu, double? gpuDegrees, Tuple<double, double?, double?>[] history, double end) {
        g.Clear(rail);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        WidgetText(g, "PULSE 1993   /   WIDGETS", 13, mint, new Rectangle(12, 0, 240, widgetHeader), false, true);
        g.TranslateTransform(0, widgetHeader);
        g.ScaleTransform(BoardScale(), BoardScale());
        foreach (WidgetPlacement placement in placements) {
            Rectangle rect = CardBounds(placement), original = originalCards[(int)placement.Type];
            // Save and Restore limit the per-card translation to its content. The selection
            // outline below is then drawn in board coordinates around rect.
            GraphicsState saved = g.Save(); g.TranslateTransform(rect.X - original.X, rect.Y - original.Y);
            switch (placement.Type) {
            case WidgetType.CpuLoad: WidgetGauge(g, 10, "Uso da CPU", cpu, mint); break;
            case WidgetType.GpuLoad: WidgetGauge(g, 352, "Uso da GPU", gpu, Color.FromArgb(124, 205, 248)); break;
            case WidgetType.GpuTemperature: WidgetGpuTemperature(g, gpuDegrees); break;
            case WidgetType.CpuTemperature: WidgetCpuTemperature(g, history, end); break;
            case WidgetType.Clock: WidgetClock(g, now); break;
            case WidgetType.Calendar: WidgetCalendar(g, now); break;
            // The remaining types are the two peak readings. The value shows the CPU peak for
            // CpuPeak and the GPU peak otherwise, with a dash when none is known yet.
            default:
                WidgetCard(g, original.X, original.Y, original.Width, original.Height);
                WidgetText(g, widgetNames[(int)placement.Type], 15, ink, new Rectangle(original.X + 10, original.Y + 5, 140, 25), false, true);
                double? peak = placement.Type == WidgetType.CpuPeak ? cpuPeak : gpuPeak;
                WidgetText(g, peak == null ? "—" : peak.Value.ToString("0.#") + " °C", 27, heat, new Rectangle(original.X, original.Y + 36, original.Width, 44), true, true);
                break;
            }
            g.Restore(saved);
            if (placement == selectedWidget) {
                using (Pen p = new Pen(mint, 2)) g.DrawRectangle(p, rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
                Rectangle x = CloseBox(rect); using (SolidBrush b = new SolidBrush(rail)) g.FillEllipse(b, x);
                WidgetText(g, "×", 20, mint, x, true, true);
            }
        }
    }

    /// <summary>
    /// Below the reading, a 12-segment bar lights Math.Round(fraction × 12) segments. A fraction of
    /// 0.5 lights 6 segments, and a null temperature lights as many as GaugeFraction(null) allows.
    /// </summary>
    private static void WidgetGpuTemperature(Graphics g, double? gpuDegrees) {
        WidgetCard(g, 180, 10, 162, 96); WidgetText(g, "Temperatura GPU", 14, ink, new Rectangle(191, 14, 145, 25), false, true);
        WidgetText(g, gpuDegrees == null ? "—" : gpuDegrees.Value.ToString("0") + " °C", 28, heat, new Rectangle(191, 40, 140, 39), true, true);
        using (SolidBrush on = new SolidBrush(heat), off = new SolidBrush(Color.FromArgb(64, 70, 75)))
            for (int i = 0; i < 12; i++) g.FillRectangle(i < Math.Round(GaugeFraction(gpuDegrees) * 12) ? on : off,
                192 + i * 12, 84, 9, 6);
    }

    /// <summary>
    /// Each history tuple is read as (time in seconds, second value, CPU temperature). The newest
    /// entry's temperature is the headline value. In the graph, x = 330 + (t − end) × 2.3, so the
    /// newest sample sits at x 330 and one from 60 s earlier at 192. y = 209 − 37 × fraction.
    /// </summary>
    private static void WidgetCpuTemperature(Graphics g, Tuple<double, double?, double?>[] history, double end) {
        WidgetCard(g, 180, 115, 162, 105); WidgetText(g, "Temperatura CPU", 14, ink, new Rectangle(191, 118, 145, 25), false, true);
        double? temp = history.Length == 0 ? (double?)null : history[history.Length - 1].Item3;
        WidgetText(g, temp == null ? "—" : temp.Value.ToString("0.#") + " °C", 20, heat, new Rectangle(192, 143, 140, 28), false, false);
        using (Pen grid = new Pen(Color.FromArgb(52, 68, 77)), line = new Pen(heat, 2)) {
            for (int i = 0; i < 3; i++) g.DrawLine(grid, 192, 178 + 14 * i, 330, 178 + 14 * i);
            // The clip keeps older points, which fall left of the plot, from drawing over the
            // card.
            GraphicsState clip = g.Save(); g.SetClip(new Rectangle(191, 171, 140, 40));
            for (int i = 1; i < history.Length; i++) {
                Tuple<double, double?, double?> p = history[i - 1], q = history[i];
                // Segments with a missing temperature, or with samples more than 4 s apart, are
                // skipped, which leaves visible gaps instead of lines bridging missing data.
                if (p.Item3 == null || q.Item3 == null || q.Item1 - p.Item1 > 4) continue;
                g.DrawLine(line, 330f + (float)(p.Item1 - end) * 2.3f, 209 - 37 * GaugeFraction(p.Item3), 330f + (float)(q.Item1 - end) * 2.3f, 209 - 37 * GaugeFraction(q.Item3));
            }
            g.Restore(clip);
        }
    }

    private static void WidgetCalendar(Graphics g, DateTime now) {
        WidgetCard(g, 708, 10, 202, 210); WidgetText(g, now.ToString("MMMM", widgetCulture), 19, ink, new Rectangle(719, 18, 126, 30), false, true);
        WidgetText(g, now.Year.ToString(), 15, mint, new Rectangle(854, 18, 52, 30), true, false);
        // Columns start on Sunday because DayOfWeek.Sunday is 0, matching the seven header
        // letters. For a month whose first day is a Wednesday (3), day 1 goes to slot 3 (column 3,
        // row 0) and day 5 to slot 7 (column 0, row 1).
        DateTime firstDay = new DateTime(now.Year, now.Month, 1);
        for (int i = 0; i < 7; i++) WidgetText(g, "DSTQQSS"[i].ToString(), 12, mint, new Rectangle(715 + i * 27, 50, 26, 20), true, false);
        for (int day = 1; day <= DateTime.DaysInMonth(now.Year, now.Month); day++) {
            int slot = (int)firstDay.DayOfWeek + day - 1; Rectangle cell = new Rectangle(715 + (slot % 7) * 27, 72 + (slot / 7) * 23, 26, 23);
            // Today's date is drawn in the background colour on a filled circle so it stands out.
            if (day == now.Day) using (SolidBrush b = new SolidBrush(mint)) g.FillEllipse(b, cell.X + 2, cell.Y, 22, 22);
            WidgetText(g, day.ToString(), 14, day == now.Day ? rail : ink, cell, true, false);
        }
    }

    /// <summary>
    /// Captures the form's client area into a bitmap, then scales it to the requested frame size.
    /// If PrintWindow fails or there is no handle, each visible child is drawn instead, from the
    /// last control to the first. This paints the bottom of the WinForms z-order first, so the
    /// topmost control ends up on top.
    /// </summary>
    private void DrawUsbMirror(Graphics output, Size size) {
        // Bitmap throws on zero dimensions, so a collapsed or minimized client area yields no
        // frame.
        if (ClientSize.Width < 1 || ClientSize.Height < 1) return;
        using (Bitmap frame = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb))
        using (Graphics g = Graphics.FromImage(frame)) {
            g.Clear(surface);
            bool painted = false;
            if (IsHandleCreated) {
                IntPtr dc = g.GetHdc();
                try { painted = PrintWindow(Handle, dc, 3); }
                finally { g.ReleaseHdc(dc); }
            }
            for (int i = Controls.Count - 1; !painted && i >= 0; i--) {
                Control child = Controls[i]; if (!child.Visible || child.Width < 1 || child.Height < 1) continue;
                using (Bitmap part = new Bitmap(child.Width, child.Height)) {
                    child.DrawToBitmap(part, new Rectangle(Point.Empty, child.Size)); g.DrawImageUnscaled(part, child.Location);
                }
            }
            output.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (ImageAttributes attributes = new ImageAttributes()) {
                // TileFlipXY stops bicubic scaling from sampling outside the image, which would
                // otherwise leave a faint dark border around the frame.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                output.DrawImage(frame, new Rectangle(Point.Empty, size), 0, 0, frame.Width, frame.Height,
                    GraphicsUnit.Pixel, attributes);
            }
        }
    }

    /// <summary>
    /// Font size is in pixels, so text keeps the same size on the fixed-resolution screen whatever
    /// the desktop DPI. Text that overflows is cut with an ellipsis instead of wrapping.
    /// </summary>
    private static void LcdText(Graphics g, string text, float px, FontStyle style, Color color, Rectangle rect, StringAlignment align) {
        using (Font font = new Font("Segoe UI", px, style, GraphicsUnit.Pixel))
        using (SolidBrush brush = new SolidBrush(color))
        using (StringFormat format = new StringFormat { Alignment = align, LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
            g.DrawString(text, font, brush, rect, format);
    }

    /// <summary>
    /// Draws a thermometer outline whose top centre is at (x,y): a tube, a bulb reaching about 33
    /// px down, and two tick marks on the right.
    /// </summary>
    private static void Thermometer(Graphics g, int x, int y, Color accent) {
        using (Pen pen = new Pen(accent, 3) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            g.DrawArc(pen, x - 5, y, 10, 10, 180, 180);
            g.DrawLine(pen, x - 5, y + 5, x - 5, y + 20); g.DrawLine(pen, x + 5, y + 5, x + 5, y + 20);
            g.DrawArc(pen, x - 8, y + 17, 16, 16, -48, 276);
            g.DrawLine(pen, x, y + 11, x, y + 25); g.DrawLine(pen, x + 10, y + 8, x + 15, y + 8);
            g.DrawLine(pen, x + 10, y + 14, x + 13, y + 14);
            using (SolidBrush fill = new SolidBrush(accent)) g.FillEllipse(fill, x - 3, y + 22, 6, 6);
        }
    }

    /// <summary>
    /// Lays out one landscape frame at fixed coordinates. The two temperature panels start at x 20
    /// and 408 and are 372 wide, ending at 780. Up to three sensor cells start at x 20, 277 and 534
    /// and are 246 wide.
    /// </summary>
    private static void DrawUsbDashboard(Graphics g, DateTime now, string cpuTemp, string cpuUse,
        string gpuTemp, string gpuUse, string[] names, string[] readings) {
        Color cell = Color.FromArgb(26, 38, 50), muted = Color.FromArgb(182, 201, 211);
        StringAlignment left = StringAlignment.Near, right = StringAlignment.Far;
        g.Clear(rail); g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (Pen pulse = new Pen(mint, 4) { LineJoin = LineJoin.Round })
            g.DrawLines(pulse, new[] { new Point(23, 47), new Point(34, 47), new Point(41, 31), new Point(49, 61), new Point(56, 42), new Point(62, 47), new Point(69, 47) });
        LcdText(g, "PULSE 1993", 27, FontStyle.Bold, mint, new Rectangle(81, 13, 175, 66), left);
        LcdText(g, now.ToString("ddd, dd MMM yyyy", CultureInfo.GetCultureInfo("pt-BR")), 23, FontStyle.Regular, muted, new Rectangle(258, 17, 304, 56), right);
        LcdText(g, now.ToString("HH:mm:ss"), 39, FontStyle.Bold, ink, new Rectangle(565, 12, 214, 66), right);
        for (int panel = 0; panel < 2; panel++) {
            int x = 20 + panel * 388; Color accent = panel == 0 ? mint : Color.FromArgb(255, 178, 124);
            using (SolidBrush b = new SolidBrush(cell)) g.FillRectangle(b, x, 95, 372, 213);
            using (SolidBrush b = new SolidBrush(accent)) g.FillRectangle(b, x, 95, 4, 213);
            Thermometer(g, x + 32, 109, accent);
            LcdText(g, panel == 0 ? "CPU" : "GPU", 28, FontStyle.Bold, muted, new Rectangle(x + 18, 144, 336, 38), left);
            LcdText(g, panel == 0 ? cpuTemp : gpuTemp, 59, FontStyle.Bold, ink, new Rectangle(x + 16, 176, 340, 79), left);
            LcdText(g, "Uso   " + (panel == 0 ? cpuUse : gpuUse), 29, FontStyle.Regular, accent, new Rectangle(x + 18, 253, 339, 45), left);
        }
        // Shows at most three sensors and never indexes past the shorter of the two arrays.
        int visible = Math.Min(3, Math.Min(names.Length, readings.Length));
        for (int panel = 0; panel < visible; panel++) {
            int x = 20 + panel * 257;
            using (SolidBrush b = new SolidBrush(cell)) g.FillRectangle(b, x, 326, 246, 134);
            // A reading such as "45 °C · 1200 RPM" becomes a main value and a smaller second line.
            // Names over 18 characters and values over 11 characters get smaller fonts so they
            // fit.
            string[] parts = readings[panel].Split(new[] { " · " }, StringSplitOptions.None);
            LcdText(g, names[panel], names[panel].Length > 18 ? 19 : 22, FontStyle.Bold, muted, new Rectangle(x + 10, 332, 227, 33), left);
            LcdText(g, parts[0], parts[0].Length > 11 ? 27 : 33, FontStyle.Bold, ink, new Rectangle(x + 10, 367, 227, 47), left);
            if (parts.Length > 1) LcdText(g, parts[1], 26, FontStyle.Regular, mint, new Rectangle(x + 10, 416, 227, 35), left);
        }
    }

    /// <summary>
    /// Mode 1 is the index of the mirror entry in the mode list. Mirroring is offered only while
    /// the window is shown and not minimized, since the capture needs it on screen.
    /// </summary>
    private static bool MirrorAvailable(int mode, bool visible, FormWindowState state) {
        return mode == 1 && visible && state != FormWindowState.Minimized;
    }
    private void UsbScreenOptions(Control p) {
        Note(p, "Tela USB TURZX", "Espelhe a janela do Pulse 1993 ou use o painel de sensores adaptado à tela retangular de 3,5″ em paisagem.");
        ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        mode.Items.AddRange(new object[] { "Painel de sensores", "Espelhar janela do Pulse 1993" });
        mode.SelectedIndex = 0; p.Controls.Add(mode);
        Label status = new Label();
        // The session sends the dashboard or the mirrored window as 800x480 frames, with backoff
        // between reconnections.
        UsbScreenSession session = new UsbScreenSession { mode = mode, status = status, owner = this, retryClock = Stopwatch.StartNew() };
        session.disconnect = session.DisconnectAsync; session.frame = session.SendFrameAsync;
        // The empty delegate gives ActionButton a handler. The real toggle is attached to Click on
        // the next line, and the session also keeps a reference to the button.
        Button button = ActionButton(p, "Ativar tela USB", delegate { });
        button.Click += session.OnToggle; session.button = button;
        Status(p, status);
        // A one-second timer drives the session. Its tick handler is attached to the form's
        // FormClosed event so the session can act on shutdown.
        Timer tick = new Timer { Interval = 1000 };
        tick.Tick += session.OnTick; session.tick = tick;
        tick.Start();
        FormClosed += session.OnFormClosed;
    }
    /// <summary>
    /// Keeps a single instance per session. The mutex is tried without waiting, and an abandoned
    /// mutex counts as owned. A second instance only sets the auto-reset event and exits. The first
    /// polls the event every 350 ms on the UI thread and switches between the full window and the
    /// widgets-only view.
    /// </summary>
    private static void Launch() {
        using (Mutex primary = new Mutex(false, "Local\\PulseStudio.Main"))
        using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PulseStudio.Show")) {
            bool owner; try { owner = primary.WaitOne(0); } catch (AbandonedMutexException) { owner = true; }
            if (!owner) { show.Set(); return; }
            try { using (Studio studio = new Studio())
                  using (Timer wake = new Timer { Interval = 350 }) {
                    wake.Tick += delegate {
                        if (show.WaitOne(0)) {
                            if (studio.compact != null && studio.compact.Visible) studio.ShowFull();
                            else studio.ShowCompact(true);
                        }
                    };
                    wake.Start(); Application.Run(studio);
            } } finally { primary.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Does nothing once exiting is set. Otherwise it hides the compact window and restores the
    /// main window from minimized before activating it.
    /// </summary>
    private void ShowFull() {
        if (exiting) return;
        if (compact != null) compact.Hide();
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show(); Activate();
    }
    /// <summary>
    /// Hides both windows and drops the main window from the taskbar. Like ShowFull, it does
    /// nothing once exiting is set.
    /// </summary>
    private void ToTray() {
        if (exiting) return;
        if (compact != null) compact.Hide();
        ShowInTaskbar = false; Hide();
    }
    private void ShowCompact() { ShowCompact(false); }
    /// <summary>
    /// The compact window is built on the first call only. Later calls reuse it and change only the
    /// border, minimum size and, in widgets-only mode, the client size.
    /// </summary>
    private void ShowCompact(bool widgetsOnly) {
        onlyWidgets = widgetsOnly;
        if (compact == null) {
            compact = new Form { Text = "Pulse 1993 · Monitor", FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false, ClientSize = new Size(304, 170), BackColor = rail, ForeColor = ink, Font = Font, Icon = Icon, StartPosition = FormStartPosition.Manual };
            ThemeFrame(compact);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // On first build, the window goes to the bottom-right corner of the working area with
            // a 16 px margin.
            compact.Location = new Point(work.Right - compact.Width - 16, work.Bottom - compact.Height - 16);
            compactValues = new Label { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 6, 6), Font = new Font("Segoe UI", 10), ForeColor = mint };
            TrackAccent(compactValues, false);
            compact.Controls.Add(compactValues);
            miniDates = new TimePanel { Dock = DockStyle.Top };
            compact.Controls.Add(miniDates);
            miniDates.DoubleClick += delegate { ShowFull(); };
            widgetBoard = new SmoothPanel { Dock = DockStyle.Fill, AccessibleName = "Painel de widgets do Pulse 1993" };
            WireWidgetEditor();
            widgetBoard.Paint += delegate(object sender, PaintEventArgs e) {
                // cpuSeries is copied with ToArray on each paint, so drawing works on a fixed
                // snapshot.
                PaintWidgets(e.Graphics, widgetBoard.ClientSize, DateTime.Now, cpuLoad, gpuLoad, gpuTemp,
                    cpuSeries.ToArray(), chartClock.Elapsed.TotalSeconds);
            };
            widgetBoard.DoubleClick += delegate { ShowFull(); };
            compact.Controls.Add(widgetBoard);
            compact.DoubleClick += delegate { ShowFull(); };
            compactValues.DoubleClick += delegate { ShowFull(); };
            compact.FormClosing += delegate(Object s, FormClosingEventArgs e) {
                // Closing by the user switches to the full window instead of destroying the
                // compact one. Only an exit in progress lets it close.
                if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; ShowFull(); }
            };
        }
        compact.FormBorderStyle = widgetsOnly ? FormBorderStyle.SizableToolWindow : FormBorderStyle.FixedToolWindow;
        compact.MinimumSize = widgetsOnly ? new Size(340, 200) : Size.Empty;
        if (widgetsOnly) {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // The remembered size is limited to the working area less margins. A preferred
            // 1200x700 on a 1366x728 area becomes 1200x680.
            compact.ClientSize = new Size(Math.Min(preferredWidgetSize.Width, work.Width - 24), Math.Min(preferredWidgetSize.Height, work.Height - 48));
        }
        tabs.SelectedIndex = IndexOfPage("Monitoramento");
        compact.TopMost = pinCompact;
        ToTray(); RefreshCompact();
        Rectangle visible = Screen.FromControl(compact).WorkingArea;
        // Clamps the window inside its screen's working area, so a window left off-screen comes
        // back. With the area's right edge at 1366 and a 304-wide window at Left 1200, Left
        // becomes 1062.
        compact.Left = Math.Max(visible.Left, Math.Min(compact.Left, visible.Right - compact.Width));
        compact.Top = Math.Max(visible.Top, Math.Min(compact.Top, visible.Bottom - compact.Height));
        compact.Show(); compact.Activate();
    }
    /// <summary>
    /// Returns the index of the first tab with this exact title, or 0 when none matches.
    /// </summary>
    private int IndexOfPage(string title) { foreach (ScreenPage p in tabs.TabPages) if (p.Text == title) return tabs.TabPages.IndexOf(p); return 0; }
}
