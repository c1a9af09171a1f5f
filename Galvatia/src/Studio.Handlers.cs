/*
 * Event-handler holder classes for the Studio form, each keeping what one WinForms event needs
 * (owner form, controls, flags) and exposing a method to attach to that event. Adding a widget
 * places a new card at its type's original location, saves the layout and repaints the board. The
 * USB screen session shares running, busy and closed flags between its toggle, tick and close
 * handlers, so that only one frame send or disconnect runs at a time and failed sends back off
 * before reconnecting. Tray options keep the two minimize choices exclusive and persist each one.
 * RequestAsync performs a small JSON HTTP call that is aborted after 2.2 seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class Studio : Form
{
    private sealed partial class WidgetBoardScope
    {
        public Studio owner;

        internal sealed partial class WidgetAddition
        {
            public WidgetBoardScope scope;
            public WidgetType type;

            public void AddWidget(object sender, System.EventArgs e)
            {
                // The new placement starts at the location of the original card indexed by the
                // widget type's numeric value, and becomes the selection before it is stored,
                // saved and redrawn.
                scope.owner.selectedWidget = new Studio.WidgetPlacement(type, Studio.originalCards[(int)type].Location);
                scope.owner.placements.Add(scope.owner.selectedWidget);
                scope.owner.SaveWidgetLayout();
                scope.owner.widgetBoard.Invalidate();
            }
        }
    }

    private sealed class WidgetHitTest
    {
        public System.Drawing.Point point;
        public Studio owner;

        public bool Contains(Studio.WidgetPlacement w)
        {
            // True when the stored point falls inside the card rectangle the owner computes for
            // this placement.
            return owner.CardBounds(w).Contains(point);
        }
    }

    private sealed class UsbScreenSession
    {
        public System.Windows.Forms.ComboBox mode;
        public System.Windows.Forms.Label status;
        public bool running;
        public bool busy;
        public bool closed;
        public int frames;
        public TurzxPanel lcd;
        public System.Diagnostics.Stopwatch retryClock;
        public long retryAt;
        public int failures;
        public System.Func<System.Threading.Tasks.Task> disconnect;
        public System.Windows.Forms.Button button;
        public System.Func<System.Threading.Tasks.Task> frame;
        public System.Windows.Forms.Timer tick;
        public Studio owner;

        public async Task DisconnectAsync()
        {
            // The field is cleared before disposal so the next frame builds a fresh panel and a
            // second call finds null instead of disposing the same panel twice.
            TurzxPanel previous = lcd;
            lcd = null;
            if (previous == null) return;
            // Disposal runs on the thread pool; only IO, invalid-operation and access exceptions
            // are swallowed, and any other exception reaches the awaiting caller.
            await Task.Run(() =>
            {
                try
                {
                    previous.Dispose();
                }
                catch (System.IO.IOException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (System.UnauthorizedAccessException)
                {
                }
            });
        }

        public async Task SendFrameAsync()
        {
            // Skips the frame when mirroring is stopped, a send or disconnect is still in
            // progress, the form is closed, or the reconnect delay has not yet passed; retryAt of
            // 0 means no wait.
            if (!running || busy || closed || retryClock.ElapsedMilliseconds < retryAt) return;
            busy = true;
            Exception error = null;
            try
            {
                if (lcd == null)
                {
                    // The panel is created lazily on the thread pool, so a failed connection is
                    // retried on the next frame that passes the guard.
                    lcd = await Task.Run(new Func<TurzxPanel>(CreatePanel));
                }
                // Checked again because the awaited connection lets the toggle or close handler
                // change these flags meanwhile.
                if (running && !closed)
                {
                    using (Bitmap image = new Bitmap(800, 480, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (Graphics graphics = Graphics.FromImage(image))
                        {
                            graphics.Clear(Studio.rail);
                            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                            // The mode index, window visibility and window state decide between
                            // mirroring the studio view and drawing the dashboard.
                            if (Studio.MirrorAvailable(mode.SelectedIndex, owner.Visible, owner.WindowState))
                            {
                                owner.DrawUsbMirror(graphics, image.Size);
                            }
                            else
                            {
                                // Only the first three control ids appear on the panel, each with
                                // its title and live reading.
                                string[] ids = owner.controlIds.Take(3).ToArray();
                                string[] titles = ids.Select(ChannelTitle).ToArray();
                                string[] readings = ids.Select(ChannelReading).ToArray();
                                Studio.DrawUsbDashboard(graphics, DateTime.Now, owner.metrics["cpuTemp"].Text, owner.metrics["cpu"].Text, owner.metrics["temp"].Text, owner.metrics["gpu"].Text, titles, readings);
                            }
                            // The bitmap stays alive until this background send finishes, since
                            // the using blocks end only after the await.
                            await Task.Run(() => lcd.Send(image));
                        }
                    }
                    // A confirmed frame resets the backoff, so the next failure waits 1 s again.
                    failures = 0;
                    if (running && !closed)
                    {
                        status.Text = lcd.Name + " · " + (++frames) + " quadros confirmados";
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only recorded here, so the disconnect and backoff below run
                // after the try block.
                error = ex;
            }
            if (error != null)
            {
                await disconnect();
                if (running && !closed)
                {
                    // Delay doubles per consecutive failure and is capped: failures 0, 1, 2 and 3
                    // or more give 1, 2, 4 and 8 seconds.
                    int delay = 1 << Math.Min(failures, 3);
                    failures = Math.Min(3, failures + 1);
                    retryAt = retryClock.ElapsedMilliseconds + delay * 1000;
                    status.Text = "Reconectando em " + delay + " s · " + error.GetBaseException().Message;
                }
            }
            // If mirroring was stopped or the form closed during this send, those handlers skipped
            // disposal because busy was set, so the connection is dropped here.
            if (!running || closed)
            {
                await disconnect();
            }
            busy = false;
            // Re-enables the button the toggle handler disabled while stopping; after closing it
            // stays disabled.
            if (!running && !closed) button.Enabled = true;
        }

        public async void OnTick(object sender, System.EventArgs e)
        {
            await frame();
        }

        public async void OnToggle(object sender, System.EventArgs e)
        {
            // Starting clears the counters and sends a first frame at once instead of waiting for
            // the next tick.
            running = !running;
            owner.screenActive = running;
            if (running)
            {
                retryAt = 0;
                failures = 0;
                frames = 0;
                button.Text = "Parar espelhamento";
                status.Text = "Conectando…";
                await frame();
            }
            else
            {
                // The button stays disabled until a disconnect completes; when a send is in
                // progress, that send disconnects and re-enables the button when it finishes.
                button.Enabled = false;
                button.Text = "Ativar tela USB";
                status.Text = "Espelhamento parado.";
                if (!busy)
                {
                    busy = true;
                    await disconnect();
                    busy = false;
                    if (!closed) button.Enabled = true;
                }
            }
        }

        public void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            closed = true;
            running = false;
            owner.screenActive = false;
            // Disposing the timer stops further ticks; the panel is disposed here only when no
            // send is running, otherwise the send's closing check disconnects it.
            tick.Dispose();
            if (!busy && lcd != null)
            {
                lcd.Dispose();
                lcd = null;
            }
        }

        private static TurzxPanel CreatePanel()
        {
            return new TurzxPanel();
        }

        private string ChannelTitle(string id)
        {
            // Ids starting with "Canal" take the owner's channel title; every other id is labelled
            // "GPU".
            return id.StartsWith("Canal") ? owner.ChannelTitle(id) : "GPU";
        }

        private string ChannelReading(string id)
        {
            string reading;
            // Missing readings show a placeholder instead of failing.
            return owner.liveReadings.TryGetValue(id, out reading) ? reading : "— RPM · — %";
        }
    }

    private sealed class WakeSignal
    {
        public System.Threading.EventWaitHandle wake;
    }

    private sealed class WakePoller
    {
        public Studio.WakeSignal signal;
        public Studio studio;

        public void Poll(object sender, System.EventArgs e)
        {
            // A zero timeout checks the handle without blocking the polling handler; when it is
            // signalled the full window is shown.
            if (this.signal.wake.WaitOne(0))
            {
                this.studio.ShowFull();
            }
        }
    }

    private sealed class TrayOptions
    {
        public System.Windows.Forms.ContextMenuStrip menu;
        public System.Windows.Forms.CheckBox hide;
        public System.Windows.Forms.CheckBox widgets;
        public System.Windows.Forms.CheckBox pin;
        public Studio owner;

        public void OnWidgetsChanged(object sender, System.EventArgs e)
        {
            // Widget minimizing and tray hiding are exclusive: checking one unchecks the other box
            // before the setting is saved.
            this.owner.widgetMin = this.widgets.Checked;
            if (this.owner.widgetMin) this.hide.Checked = false;
            Studio.SaveView("MinimizarWidgets", this.owner.widgetMin);
        }

        public void OnHideChanged(object sender, System.EventArgs e)
        {
            this.owner.hideOnMinimize = this.hide.Checked;
            if (this.owner.hideOnMinimize) this.widgets.Checked = false;
            Studio.SaveView("MinimizarBandeja", this.hide.Checked);
        }

        public void OnPinChanged(object sender, System.EventArgs e)
        {
            this.owner.pinCompact = this.pin.Checked;
            // The compact window may not exist yet; the pin choice is still stored on the owner
            // and saved.
            if (this.owner.compact != null) this.owner.compact.TopMost = this.pin.Checked;
            Studio.SaveView("MonitorSobreposto", this.pin.Checked);
        }

        public void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Marks the owner as exiting, then releases the spectrum, the tray icon (hidden
            // first), its menu and the compact window when present.
            this.owner.exiting = true;
            if (this.owner.spectrum != null) this.owner.spectrum.Dispose();
            this.owner.tray.Visible = false;
            this.owner.tray.Dispose();
            this.menu.Dispose();
            if (this.owner.compact != null) this.owner.compact.Dispose();
        }
    }

    private sealed class AccentBinding
    {
        public System.Action refresh;
        public Studio owner;
        public System.Windows.Forms.Control control;
        public bool background;

        public void Apply()
        {
            // The flag chooses whether the accent colour fills the control's background or its
            // text.
            if (background)
            {
                this.control.BackColor = Studio.mint;
            }
            else
            {
                this.control.ForeColor = Studio.mint;
            }
        }

        public void Detach(object sender, System.EventArgs e)
        {
            // Removes the refresh delegate from the owner's accent event so the event no longer
            // references it once the control is gone.
            owner.accentChanged -= refresh;
        }
    }

    private sealed class SwatchTips
    {
        public System.Windows.Forms.ToolTip tips;
        public Studio owner;

        public void OnDisposed(object sender, System.EventArgs e)
        {
            // The tooltip is disposed together with the object whose Disposed event calls this
            // handler.
            this.tips.Dispose();
        }
    }

    private sealed class Swatch
    {
        public Studio.SwatchTips palette;
        public System.Drawing.Color swatch;

        public void OnClick(object sender, System.EventArgs e)
        {
            // Clicking a swatch hands its colour to the owner's theme logic.
            this.palette.owner.ApplyThemeColor(this.swatch);
        }

        public void OnPaint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics graphics = e.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(this.swatch))
            {
                // The 18 px dot at offset 7 and the 24 px ring at offset 4 share the same centre,
                // 16 px from the corner.
                graphics.FillEllipse(brush, 7, 7, 18, 18);
            }

            // ARGB values are compared so equal colours match even when one is a named Color and
            // the other is not.
            if (Studio.chosenAccent.ToArgb() == this.swatch.ToArgb())
            {
                using (System.Drawing.Pen pen = new System.Drawing.Pen(Studio.ink, 2f))
                {
                    graphics.DrawEllipse(pen, 4, 4, 24, 24);
                }
            }
        }
    }

    private static async Task<string> RequestAsync(string url, string method, string body)
    {
        // Proxy lookup and redirects are disabled and the body is sent as JSON; when 2200 ms pass,
        // the token aborts the request and any pending await fails.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.ContentType = "application/json";
        using (CancellationTokenSource timeout = new CancellationTokenSource(2200))
        {
            using (timeout.Token.Register(request.Abort))
            {
                // A null body sends no request stream, which suits bodyless methods such as GET.
                if (body != null)
                {
                    byte[] payload = Encoding.UTF8.GetBytes(body);
                    // ContentLength is the UTF-8 byte count, not the character count: "ação" has 4
                    // characters but 6 bytes.
                    request.ContentLength = payload.Length;
                    using (Stream stream = await request.GetRequestStreamAsync())
                    {
                        await stream.WriteAsync(payload, 0, payload.Length);
                    }
                }
                // The whole response body is returned as text; error status codes surface as
                // exceptions from GetResponseAsync rather than as a returned string.
                using (WebResponse response = await request.GetResponseAsync())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            }
        }
    }
}
