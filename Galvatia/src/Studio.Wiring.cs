/*
 * Connects the Studio form's controls to their behavior: cooling channels and manual duty, a
 * scrolling temperature chart, CPU temperature polling, channel names, page layout, the component
 * inventory, light colors and modes, lamp device discovery, and effect speed, the level meter and
 * light profiles. Most methods only attach delegates, so the work runs later as events fire. The
 * delegates share form fields: draft holds per-light choices by id, and remembered and controlIds
 * are keyed by list position. Names, settings and profiles persist under the current user's
 * registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class Studio : Form
    {
    void OpenCooling(ListBox channel, TrackBar duty, Label value, Action refresh, Button apply)
        {
        // Channel choice and the duty slider are usable only in manual mode.
        Action toggle = delegate { channel.Enabled = manualMode.Checked; duty.Visible = value.Visible = manualMode.Checked; };
        channel.SelectedIndexChanged += delegate
            {
            int index = channel.SelectedIndex;
            if (index < 0) return;
            // Index 1 starts its slider at 70, so that channel cannot be set below 70%. Every
            // other channel can go down to 0.
            duty.Minimum = index == 1 ? 70 : 0;
            int saved;
            // Restores the duty last remembered for this index, or 100 if none is stored.
            duty.Value = remembered.TryGetValue(index, out saved) ? saved : 100;
            value.Text = duty.Value + " %";
            string selectedReading;
            // controlIds maps a list position to a channel id. A placeholder string is shown when
            // no live reading exists for that id.
            currentFan.Text = "Leitura atual · " + CoolingReading(liveReadings.TryGetValue(controlIds[index], out selectedReading) ? selectedReading : "— RPM · — %");
            };
        // This handler is attached after the one above, so it runs second: it clears the pending
        // mode and refreshes once the slider has been updated.
        channel.SelectedIndexChanged += delegate { PickMode(""); refresh(); };
        duty.Scroll += delegate { value.Text = duty.Value + " %"; };
        manualMode.CheckedChanged += delegate { toggle(); PickMode(manualMode.Checked ? "" : "Automático"); refresh(); };
        // The two named modes apply to the whole group, and automatic mode (manual unchecked)
        // applies the group the other way. Otherwise only the selected channel gets the slider
        // duty.
        apply.Click += Safe(delegate { if (pendingMode == "Silencioso" || pendingMode == "Desempenho total") ApplyGroup(false); else if (!manualMode.Checked) ApplyGroup(true); else { ApplyFan(channel.SelectedIndex, duty.Value, false); PickMode(""); coolingHint.Text = "Velocidade aplicada."; } refresh(); });
        }
    void PlotReadings(FlowLayoutPanel row, SmoothPanel plot, Queue<Tuple<double, double?, double?>> data)
        {
        // Splits the plot width into three columns of at least 135 px, with a 10 px gap after
        // every column but the last. For example, a width of 500 gives (500-20)/3 = 160 each.
        Action align = delegate { int width = plot.Width; int each = Math.Max(135, (width - 20) / 3); for (int item = 0; item < row.Controls.Count; item++) { row.Controls[item].Width = each; row.Controls[item].Margin = new Padding(0, 4, item == row.Controls.Count - 1 ? 0 : 10, 10); } }; Resize += delegate { align(); }; plot.Paint += delegate (object sender, PaintEventArgs e) {
        // Five horizontal grid lines sit at quarters of the height, inside a 5 px margin.
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; int drawWidth = plot.ClientSize.Width - 10, drawHeight = plot.Height - 10; using (Pen grid = new Pen(surface)) for (int i = 0; i <= 4; i++) g.DrawLine(grid, 5, 5 + drawHeight * i / 4, drawWidth + 5, 5 + drawHeight * i / 4);
        var points = data.ToArray();
        using (Pen cpu = new Pen(mint, 2), gpu = new Pen(heat, 2))
            for (int item = 1; item < points.Length; item++)
            {
                // Drawing trails the clock by 0.75 s so the newest segment grows in smoothly
                // instead of appearing whole.
                double start = chartClock.Elapsed.TotalSeconds - 0.75;
                var first = points[item - 1]; var second = points[item];
                // The loop stops at the first point newer than the drawing time, so anything after
                // it waits for a later repaint.
                if (first.Item1 > start) break;
                double span = second.Item1 - first.Item1;
                // Gaps longer than 4 s, or times that do not increase, leave a break in the line.
                if (span <= 0 || span > 4) continue;
                // progress is the revealed share of the segment. If first is 1 s before start and
                // span is 2, progress is 0.5.
                double progress = Math.Min(1, (start - first.Item1) / span);
                // The visible window covers 65 s. A point exactly at start lands at the right
                // edge, drawWidth+5, and a point 65 s older lands at x = 5.
                float x = 5 + (float)(drawWidth * (1 + (first.Item1 - start) / 65)), width = (float)(span * progress * drawWidth / 65);
                // The end value is interpolated by progress. A null reading stays null through the
                // lifted double? arithmetic.
                DrawSegment(g, cpu, x, width, drawHeight, first.Item2, first.Item2 + (second.Item2 - first.Item2) * progress);
                DrawSegment(g, gpu, x, width, drawHeight, first.Item3, first.Item3 + (second.Item3 - first.Item3) * progress);
            }
        };
        align();
        }
    async Task Poll(bool activate)
        {
        // The polling flag drops calls that overlap a running poll. previous keeps the last load
        // so Record can compare it with the new reading.
        if (polling) return; polling = true; double? reading = null, previous = cpuLoad;
        try
            {
            // When not activating and the hardware is inactive, reading stays null and an empty
            // point is still recorded.
            if (activate || hardware.Active)
                {
                string temperature = await Task.Run(() => hardware.ReadCpuTemperature());
                // A failed read or parse goes to the catch block, which leaves reading null.
                reading = double.Parse(temperature, CultureInfo.InvariantCulture);
                enableSensor.Visible = false; sensorDetail.Visible = false;
                }
            }
        catch (Exception ex)
            {
            // The form may have closed while the await was pending.
            if (!IsDisposed)
                {
                enableSensor.Visible = true;
                // Detailed error text is shown only for an explicit activation. Background polls
                // just reveal the enable button.
                if (activate) { sensorDetail.Text = ex.Message + "  ·  Instalador: studio-downloads.example/#download"; sensorDetail.Visible = true; }
                }
            }
        finally
            {
            polling = false;
            // Runs after success or failure, so the chart keeps advancing with a null point when
            // no reading is available.
            if (!IsDisposed) Record(cpuSeries, cpuPlot, previous, reading, "cpuTemp", "cpuPeak", ref cpuPeak);
            }
        }
    void SaveAlias(string id, TextBox name)
        {
        // The trimmed text is stored under the channel id as the value name.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(aliasPath))
            {
            key.SetValue(id, name.Text.Trim());
            }

        int index = controlIds.IndexOf(id);
        // IndexOf returns -1 for an id that is not a control channel, so no list entry is renamed.
        if (!(index < 0))
            {
            channelSelector.Items[index] = ChannelTitle(id);
            }

        rpmLabel.Text = "Nome salvo.";
        }
    static bool MatchesHandle(Tuple<IntPtr, uint> channel, IntPtr gpu)
        {
        // Only the handle is compared; the uint part of the pair is ignored.
        return channel.Item1 == gpu;
        }
    async void ToggleChannelList(object sender, EventArgs e)
        {
        channelList.Visible = !channelList.Visible;
        // rpmEnabled mirrors the list's visibility, so board RPM is fetched only while the list is
        // shown.
        rpmEnabled = channelList.Visible;
        if (rpmEnabled) await UpdateBoardRpm();
        }
    void FitPage(FlowLayoutPanel page)
        {
        // The width is the page interior minus 26, with a minimum of 180. Labels wrap at it, wide
        // or input controls are stretched to it, and left-to-right rows wrap within it.
        Action fit = delegate { int width = Math.Max(180, page.ClientSize.Width - page.Padding.Horizontal - 26); foreach (Control control in page.Controls) { if (control is Label) control.MaximumSize = new Size(width, 0); if (control.Tag as string == "wide" && control is FlowLayoutPanel) control.Width = width; else { if ((string)control.Tag == "wide" || control is ComboBox || control is TextBox || control is TrackBar || (control is Panel && !(control is FlowLayoutPanel))) control.Width = width; FlowLayoutPanel rows = control as FlowLayoutPanel; if (rows != null && rows.FlowDirection == FlowDirection.LeftToRight) { rows.MaximumSize = new Size(width, 0); rows.WrapContents = true; } } } };
        page.ClientSizeChanged += delegate { fit(); };
        // Refitting when a control is added makes later-added controls match the current width.
        page.ControlAdded += delegate { fit(); };
        }
    void OpenSpecs(object sender, EventArgs e)
        {
        var page = sender as FlowLayoutPanel;
        // The page must already contain controls with these three names; the casts fail otherwise.
        var detected = (FlowLayoutPanel)page.Controls["specsDetected"]; var notes = (TextBox)page.Controls["specsNotes"]; var result = (Label)page.Controls["specsResult"];
        page.Controls.Add(Command("Salvar componentes", delegate { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsPath)) key.SetValue("Componentes", notes.Text); result.Text = "Componentes salvos."; }));
        EventHandler inventory = async delegate
            {
            // The inventory is collected off the UI thread. The form may close before it returns.
            string text = await Task.Run(() => Studio.Inventory(false));
            if (IsDisposed) return;
            Action resize = delegate { int width = Math.Max(180, page.ClientSize.Width - page.Padding.Horizontal - 42); foreach (Control item in detected.Controls) item.MaximumSize = new Size(width, 0); };
            detected.Controls.Clear();
            // Sections are separated by blank lines. Each section's first line becomes a bold
            // header and the rest becomes its body, so "CPU⏎A⏎⏎GPU⏎B" gives two header/body pairs.
            foreach (string part in text.Trim().Split(new[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                string[] lines = part.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Label header = new Label { AutoSize = true, Text = lines[0], ForeColor = mint, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 10, 3, 2) };
                TrackAccent(header, false);
                detected.Controls.Add(header);
                detected.Controls.Add(new Label { AutoSize = true, Text = String.Join(Environment.NewLine, lines, 1, lines.Length - 1).Trim(), ForeColor = ink, Padding = new Padding(6, 3, 6, 6) });
                }
            page.ClientSizeChanged += delegate { resize(); };
            resize();
            };
        // The inventory is loaded once, straight away, when the page opens.
        inventory(page, EventArgs.Empty);
        }
    static Func<KeyValuePair<string, int>, LightChoice> LegacyChoice(LegacyLights legacy)
        {
        // The legacy effect is kept only if it is a known effect name; otherwise it falls back to
        // static. The color comes from the pair's value.
        return x => new LightChoice { Rgb = x.Value, Mode = effectNames.Contains(legacy.Effect) ? legacy.Effect : "Estática" };
        }
    void WireLightRow(string id, ComboBox mode, Button color)
        {
        color.Click += delegate
            {
            LightChoice chosen;
            draft.TryGetValue(id, out chosen);
            using (ColorDialog picker = new ColorDialog
                {
                FullOpen = true,
                Color = Color.FromArgb(-0x1000000 | (chosen == null ? 0xFFFFFF : chosen.Rgb))
                })
                {
                if (!(picker.ShowDialog(this) == DialogResult.OK)) return;
                // Switching away from index 0 fires the mode handler below, which creates the
                // draft entry that the next line writes to.
                if (mode.SelectedIndex == 0) mode.SelectedItem = "Estática";
                // Masking drops the alpha byte, so the stored value is a 24-bit RGB value.
                draft[id].Rgb = picker.Color.ToArgb() & 0xFFFFFF;
                colorPickers[id].Text = "#" + draft[id].Rgb.ToString("X6");
                }
            };
        mode.SelectedIndexChanged += delegate
            {
            // Skipped while rows are being filled from a profile, so loading does not rewrite the
            // draft.
            if (loadingLights) return;
            if (mode.SelectedIndex <= 0)
                {
                // Index 0 means no setting, so the light is removed from the draft entirely.
                draft.Remove(id);
                color.Text = "Cor";
                return;
                }

            LightChoice chosen;
            if (!draft.TryGetValue(id, out chosen))
                {
                // A new entry starts white, matching the picker's default.
                draft[id] = chosen = new LightChoice
                    {
                    Rgb = 0xFFFFFF
                    };
                }

            chosen.Mode = mode.Text;
            color.Text = "#" + chosen.Rgb.ToString("X6");
            };
        }
    async Task ReadDevices()
        {
        try
            {
            var devices = await ReadOperation(Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Lights.LampArray.GetDeviceSelector()));
            if (IsDisposed) return;
            // The "Lamp|" prefix keeps these ids apart from other light sources in the shared row
            // maps.
            foreach (var device in devices) AddLightRow("Lamp|" + device.Id, device.Name);
            }
        catch (Exception ex) { lightFeedback.Text = ex.Message; }
        }
    void OpenEffects(TrackBar speed, Label rateLabel, SmoothPanel meter, Timer viz, Button sharedColor, ComboBox names)
        {
        double[] heights = new double[8];
        Stopwatch elapsed = Stopwatch.StartNew();
        Color shared = Color.FromArgb(255, 255, 255);
        // The step indexes tempos for the label and is also saved to the registry, so it survives
        // restarts.
        speed.Scroll += delegate { speedStep = speed.Value; if (spectrum != null) spectrum.Speed = speedStep; rateLabel.Text = tempos[speedStep] + "×"; using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsPath)) key.SetValue("VelocidadeEfeitos", speedStep); };
        // dt is capped at 0.15 s so a stalled timer does not jump the bars. Bars rise at rate 26
        // and fall at 13; with dt 0.05, a rising bar covers 1-e^-1.3 ≈ 73% of its gap.
        viz.Tick += delegate { meter.Visible = spectrum != null; double dt = Math.Min(0.15, elapsed.Elapsed.TotalSeconds); elapsed.Restart(); if (!meter.Visible) return; long frame = spectrum.Packed; for (int i = 0; i < 8; i++) { double target = VuColors.Level(frame, i) / 255.0; heights[i] += (target - heights[i]) * (1 - Math.Exp(-dt * (target > heights[i] ? 26 : 13))); } meter.Invalidate(); };
        // gradiente fixo e canaletado: verde, amarelo, vermelho
        meter.Paint += delegate (object sender, PaintEventArgs ev) { int width = meter.Width / 8;
        // Each of the 8 bars is up to 45 px tall inside a 46 px area, drawn upward from the bottom
        // and 3 px narrower than its slot.
        using (LinearGradientBrush gradient = new LinearGradientBrush(new Rectangle(0, 0, 1, 46), Color.Red, Color.LimeGreen, 90f)) { ColorBlend colors = new ColorBlend { Positions = new float[] { 0f, 0.38f, 1f }, Colors = new Color[] { Color.OrangeRed, Color.Gold, Color.MediumSpringGreen } }; gradient.InterpolationColors = colors; for (int i = 0; i < 8; i++) { float value = (float)(heights[i] * 45); if (value > 0.1f) ev.Graphics.FillRectangle(gradient, i * width, 46 - value, width - 3, value); } } };
        FormClosed += delegate { viz.Dispose(); };
        sharedColor.Click += delegate { using (ColorDialog picker = new ColorDialog { Color = shared, FullOpen = true }) if (picker.ShowDialog(this) == DialogResult.OK) { shared = picker.Color; sharedColor.Text = "#" + (shared.ToArgb() & 0xFFFFFF).ToString("X6"); } };
        // Throws when the typed name does not match a saved profile.
        Action load = delegate { if (!ReadProfile(names.Text.Trim())) throw new Exception("Selecione um perfil salvo."); foreach (string id in effectPickers.Keys) LoadRow(id); };
        // Loading errors are shown as feedback text rather than thrown.
        names.SelectedIndexChanged += delegate { try { if (ReadProfile(names.SelectedItem.ToString())) { foreach (string id in effectPickers.Keys) LoadRow(id); lightFeedback.Text = "Perfil carregado."; } } catch (Exception ex) { lightFeedback.Text = ex.Message; } };
        Command("Carregar perfil", delegate { load(); });
        Command("Salvar perfil", delegate
            {
            string name = names.Text.Trim();
            // An empty name is rejected. The whole draft is serialized under the name, and the
            // name is added to the list only once.
            if (name.Length == 0) throw new Exception("Digite o nome do perfil.");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(lightProfiles)) key.SetValue(name, json.Serialize(draft));
            if (names.FindStringExact(name) < 0) names.Items.Add(name);
            lightFeedback.Text = "Perfil salvo.";
            });
        }
    }
