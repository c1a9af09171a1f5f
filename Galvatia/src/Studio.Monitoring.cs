/*
 * Gathers CPU and GPU readings, draws them as rolling charts and metric labels, and builds the
 * monitoring page with its fan cards and mode buttons. RefreshReadings derives CPU load from
 * GetSystemTimes deltas and queries NVML for each card. It feeds the first card into the GPU chart
 * through Record and hands manually driven fan channels back to automatic control when they run
 * hot. Fan controls are addressed by their position in controlIds: the first two entries are not
 * GPU controls, and entry i from 2 up belongs to fanGpus[i - 2], so BuildFanMonitor must fill both
 * lists before ReadGpuFans or ApplyFan run. ApplyFan keeps manual, which holds channel indices,
 * and remembered, which maps a control index to its duty, in step with what it sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class Studio : Form {
    /// <summary>
    /// Clears the cached GPU and CPU values first, so a failed query leaves null rather than a
    /// stale value. Kernel time from GetSystemTimes includes idle time, so the load is 100 × (1 −
    /// idle delta / (kernel + user delta)): idle 600, kernel 800 and user 200 give a total of 1000
    /// and a load of 40 %.
    /// </summary>
    void RefreshReadings() {
        cpuLoad = null;
        gpuLoad = null;
        gpuTemp = null;
        StringBuilder text = new StringBuilder();
        ulong idleNow, kernelNow, userNow;
        if (GetSystemTimes(out idleNow, out kernelNow, out userNow)) {
            ulong total = kernelNow - kernel + userNow - user;
            // A zero total, such as two calls within the same clock tick, skips the sample instead
            // of dividing by zero, but the baselines below are still updated.
            if (total != 0) {
                double load = 100d * (1d - (double)(idleNow - idle) / total);
                cpuLoad = load;
                Metric("cpu", load.ToString("0.#") + " %");
            }
            idle = idleNow;
            kernel = kernelNow;
            user = userNow;
        }
        foreach (IntPtr card in cards) {
            text.AppendLine(NameOf(card));
            uint temp;
            Usage usage;
            // NVML calls return 0 on success; any other code shows a dash in place of the number.
            bool hasTemp = nvmlDeviceGetTemperature(card, 0u, out temp) == 0;
            bool hasUsage = nvmlDeviceGetUtilizationRates(card, out usage) == 0;
            string tempText = hasTemp ? temp + " °C" : "—";
            string useText = hasUsage ? usage.gpu + " %" : "—";
            // Only the first card drives the headline metrics and the chart; other cards are
            // listed as text lines under their names.
            if (card == cards[0]) {
                if (hasUsage) gpuLoad = usage.gpu;
                if (hasTemp) gpuTemp = temp;
                Metric("temp", tempText);
                Metric("gpu", useText);
            } else {
                text.AppendLine(tempText + "   ·   " + useText);
            }
        }
        if (cards.Count == 0) text.AppendLine("Nenhuma GPU detectada pela interface NVIDIA.");
        sample.Text = text.ToString().Trim();
        RecordGpu();
        // Loops over a copy, so entries removed from manual while it runs cannot break the
        // enumeration.
        foreach (int index in new List<int>(manual)) {
            uint temp;
            // A channel returns to automatic control when its card's temperature cannot be read or
            // is 80 °C or more; a failure there is shown in fanStatus and does not stop the
            // refresh.
            if (nvmlDeviceGetTemperature(channels[index].Item1, 0u, out temp) != 0 || temp >= 80u) {
                try {
                    Restore(index);
                    fanStatus.Text = "Controle automático restaurado por temperatura.";
                } catch (Exception error) {
                    fanStatus.Text = error.Message;
                }
            }
        }
    }

    /// <summary>
    /// Each page is a tab holding one scrolling column: WrapContents false keeps the controls
    /// stacked, so AutoScroll scrolls vertically.
    /// </summary>
    FlowLayoutPanel Page(string title) {
        ScreenPage tab = new ScreenPage(title);
        tabs.TabPages.Add(tab);
        FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16), BackColor = surface };
        tab.Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// A MaximumSize height of 0 with AutoSize lets the description wrap at 610 pixels and grow as
    /// tall as it needs.
    /// </summary>
    void Note(Control p, string title, string description) {
        p.Controls.Add(new Label { AutoSize = true, Text = title, Font = new Font(this.Font, FontStyle.Bold) });
        p.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(610, 0), Text = description, Margin = new Padding(3, 6, 3, 12) });
    }

    void Status(Control p, Label label) {
        label.AutoSize = true;
        label.MaximumSize = new Size(600, 0);
        p.Controls.Add(label);
    }

    /// <summary>
    /// Returns the button so callers can keep it, as BuildMonitor does with enableSensor.
    /// </summary>
    Button ActionButton(Control p, string title, Action action) {
        Button button = new Button { Text = title, AutoSize = true, Padding = new Padding(8, 3, 8, 3) };
        StyleButton(button);
        button.Click += (sender, e) => action();
        p.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// The process lookup runs at most once every two seconds, and cueRunning answers calls in
    /// between. The found processes are disposed at once because only their count matters.
    /// </summary>
    bool ICueActive() {
        if (DateTime.UtcNow >= checkCue) {
            Process[] found = Process.GetProcessesByName("iCUE");
            cueRunning = found.Length > 0;
            foreach (Process process in found) process.Dispose();
            checkCue = DateTime.UtcNow.AddSeconds(2d);
        }
        return cueRunning;
    }

    /// <summary>
    /// A new PlaybackSpectrum is created only when some target uses Musical. stopEffects is cleared
    /// before RunEffects starts so the new loop is not ended at once.
    /// </summary>
    void StartAnimation(Dictionary<string, LightChoice> targets, Label status) {
        if (targets.Values.Any(c => c.Mode == "Musical"))
            spectrum = new PlaybackSpectrum { Speed = speedStep };
        stopEffects = false;
        animation = RunEffects(targets, status);
    }

    /// <summary>
    /// rgb is a 24-bit color; OR-ing with -0x1000000 sets alpha to 255, so the base color is
    /// opaque. Respiração swings brightness between 0.04 and 1.0. Estrobo is on for 0.48 s of every
    /// 1.2 s. In Musical, level 0.04 gives 0.4 brightness, and level 0.25 or more gives full
    /// brightness.
    /// </summary>
    static Color EffectColor(string mode, int rgb, double time, double level, int position) {
        Color color = Color.FromArgb(-0x1000000 | rgb);
        if (mode == "Rainbow") {
            // The three channels are a third of a turn apart, so the hue cycles while staying
            // saturated.
            double angle = time * 0.45;
            return Color.FromArgb(Wheel(angle), Wheel(angle - 2.0944), Wheel(angle + 2.0944));
        }
        if (mode == "Aurora") {
            double angle = time * 0.72 + Math.Sin(time * 0.34 + position);
            return Color.FromArgb(Wheel(angle), Wheel(angle + 2.1), Wheel(angle + 4.2));
        }
        if (mode == "Pôr do sol") {
            // glow 1 gives (255, 115, 23) and glow 0 gives (55, 8, 57), fading between the two as
            // the cosine swings.
            double glow = Math.Pow((1d + Math.Cos(time * 0.38)) / 2d, 1.6);
            return Color.FromArgb((int)(55d + 200d * glow), (int)(8d + 107d * glow * glow), (int)(57d - 34d * glow));
        }
        if (mode == "Maré") {
            // The fifth power narrows the crest; wave 1 gives (87, 240, 245), and position shifts
            // the phase so the crest moves across devices.
            double wave = Math.Pow((1d + Math.Cos(time * 1.45 - position * 0.9)) / 2d, 5d);
            return Color.FromArgb((int)(12d + 75d * wave), (int)(35d + 205d * wave), (int)(105d + 140d * wave));
        }
        double brightness = 1d;
        if (mode == "Respiração") brightness = 0.52 + 0.48 * Math.Cos(time * 1.8);
        if (mode == "Estrobo") brightness = time % 1.2 < 0.48 ? 1 : 0;
        if (mode == "Gota") brightness = 0.12 + 0.88 * Math.Pow((1d + Math.Cos(time * 1.7 - position * 0.5)) / 2d, 3d);
        if (mode == "Musical") brightness = Math.Min(1d, Math.Sqrt(Math.Max(0d, level)) * 2d);
        return Color.FromArgb((int)(color.R * brightness), (int)(color.G * brightness), (int)(color.B * brightness));
    }

    /// <summary>
    /// Maps a cosine into 0–255: cos 1 gives 255 and cos −1 gives 0.
    /// </summary>
    static int Wheel(double angle) {
        return (int)(127.5 + 127.5 * Math.Cos(angle));
    }

    /// <summary>
    /// Controls appear in the flow panel in the order they are added here. The 16 ms timer repaints
    /// both plots only while the form is visible and the Monitoramento tab is selected, and it is
    /// disposed when the form closes.
    /// </summary>
    void BuildMonitor(FlowLayoutPanel page) {
        AddDateWidgets(page);
        cpuPlot = MonitorGroup(page, "CPU", "cpu", "cpuTemp", "cpuPeak", cpuSeries);
        enableSensor = ActionButton(page, "Ativar sensores da placa e CPU", async () => await Poll(true));
        page.Controls.Add(sensorDetail);
        gpuPlot = MonitorGroup(page, "GPU", "gpu", "temp", "gpuPeak", gpuSeries);
        Status(page, sample);
        BuildFanMonitor(page);
        System.Windows.Forms.Timer frames = new System.Windows.Forms.Timer { Interval = 16 };
        frames.Tick += (sender, e) => {
            if (this.Visible && tabs.SelectedTab.Text == "Monitoramento") {
                cpuPlot.Invalidate();
                gpuPlot.Invalidate();
            }
        };
        frames.Start();
        FormClosed += (sender, e) => frames.Dispose();
    }

    /// <summary>
    /// Maps a percentage to y, with 100 at the top (5) and 0 at h + 5. With h = 100, a value of 25
    /// lands at y = 80. Values above 100 are clamped, and a null at either end leaves a gap.
    /// </summary>
    static void DrawSegment(Graphics g, Pen pen, float x, float step, int h, double? before, double? after) {
        if (before.HasValue && after.HasValue)
            g.DrawLine(pen, x, 5f + h * (1f - (float)Math.Min(100d, before.Value) / 100f), x + step, 5f + h * (1f - (float)Math.Min(100d, after.Value) / 100f));
    }

    /// <summary>
    /// Keeps the newest 100 samples, each stamped with chart seconds. The peak only rises here and
    /// is kept across calls through ref.
    /// </summary>
    void Record(Queue<Tuple<double, double?, double?>> data, Panel plot, double? load, double? temp, string tempKey, string peakKey, ref double? peak) {
        data.Enqueue(Tuple.Create(chartClock.Elapsed.TotalSeconds, load, temp));
        if (data.Count > 100) data.Dequeue();
        plot.Invalidate();
        if (temp.HasValue && (!peak.HasValue || temp.Value > peak.Value)) peak = temp;
        Metric(tempKey, temp.HasValue ? temp.Value.ToString("0.#") + " °C" : "—");
        Metric(peakKey, peak.HasValue ? peak.Value.ToString("0.#") + " °C" : "—");
    }

    void RecordGpu() {
        Record(gpuSeries, gpuPlot, gpuLoad, gpuTemp, "temp", "gpuPeak", ref gpuPeak);
    }

    /// <summary>
    /// Looks up the alias stored under the current user for this id; a missing key or an empty
    /// value leaves the bare id.
    /// </summary>
    string ChannelTitle(string id) {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(aliasPath)) {
            string alias = key == null ? "" : Convert.ToString(key.GetValue(id, ""));
            return alias.Length == 0 ? id : id + " · " + alias;
        }
    }

    /// <summary>
    /// Builds a row only the first time an id is seen; later calls just update the reading, and
    /// only when the text changed, to avoid needless repaints.
    /// </summary>
    void UpsertChannel(string id, string reading) {
        Label readingLabel;
        if (!channelReadings.TryGetValue(id, out readingLabel)) {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            channelList.Controls.Add(row);
            row.Controls.Add(new Label { Text = id, Width = 145, Height = 44, TextAlign = ContentAlignment.MiddleLeft });
            readingLabel = new Label { AutoSize = false, Width = 148, Height = 40, TextAlign = ContentAlignment.MiddleLeft };
            row.Controls.Add(readingLabel);
            channelReadings[id] = readingLabel;
            TextBox name = new TextBox { Width = 135, MaxLength = 60 };
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(aliasPath)) {
                if (key != null) name.Text = Convert.ToString(key.GetValue(id, ""));
            }
            row.Controls.Add(name);
            ActionButton(row, "Salvar nome", () => SaveAlias(id, name));
            StyleTree(row);
        }
        if (readingLabel.Text != reading) readingLabel.Text = reading;
    }

    /// <summary>
    /// Lines of the form "id    reading" are split at the first four-space gap. A line without a
    /// gap goes to rpmLabel, so the last such line wins.
    /// </summary>
    void ShowChannelList(string raw) {
        foreach (string line in raw.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)) {
            int gap = line.IndexOf("    ", StringComparison.Ordinal);
            if (gap < 0) rpmLabel.Text = line;
            else SetReading(line.Substring(0, gap), line.Substring(gap + 4));
        }
    }

    void SetReading(string id, string reading) {
        liveReadings[id] = reading;
        Label readout;
        if (fanReadouts.TryGetValue(id, out readout)) readout.Text = ChannelTitle(id) + Environment.NewLine + reading;
        if (channelList.Visible) UpsertChannel(id, reading);
        // Updates the current-fan line only when the selector points at this id.
        if (channelSelector.SelectedIndex == controlIds.IndexOf(id) && controlIds.Contains(id)) currentFan.Text = "Leitura atual · " + CoolingReading(reading);
    }

    /// <summary>
    /// In automatic mode only the part before the first " · " is shown: "1200 RPM · 40 %" becomes
    /// "1200 RPM".
    /// </summary>
    string CoolingReading(string reading) {
        return manualMode.Checked ? reading : reading.Split(new[] { " · " }, StringSplitOptions.None)[0];
    }

    /// <summary>
    /// [1100, 1250] with RPM gives "1100–1250 RPM"; equal values give a single number, and an empty
    /// list gives a dash.
    /// </summary>
    static string Range(List<uint> numbers, string unit) {
        if (numbers.Count == 0) return "— " + unit;
        uint low = numbers.Min();
        uint high = numbers.Max();
        return (low == high ? low.ToString() : low + "–" + high) + " " + unit;
    }

    /// <summary>
    /// Collects every channel of each fan GPU into one RPM range and one percent range. If the
    /// loaded library lacks either export, that list stays empty and shows a dash. Readings go to
    /// controlIds[i + 2] because the first two ids are not GPU controls.
    /// </summary>
    void ReadGpuFans() {
        for (int i = 0; i < fanGpus.Count; i++) {
            IntPtr gpu = fanGpus[i];
            List<uint> rpms = new List<uint>();
            List<uint> percents = new List<uint>();
            foreach (Tuple<IntPtr, uint> channel in channels.Where(c => c.Item1 == gpu)) {
                FanRpm rpm = new FanRpm { version = 16777228u, fan = channel.Item2 };
                try {
                    if (nvmlDeviceGetFanSpeedRPM(gpu, ref rpm) == 0) rpms.Add(rpm.speed);
                } catch (EntryPointNotFoundException) {
                }
                uint percent;
                try {
                    if (nvmlDeviceGetFanSpeed_v2(gpu, channel.Item2, out percent) == 0) percents.Add(percent);
                } catch (EntryPointNotFoundException) {
                }
            }
            SetReading(controlIds[i + 2], Range(rpms, "RPM") + " · " + Range(percents, "%"));
        }
    }

    /// <summary>
    /// Automatic mode on index 1 falls through to the index &lt; 2 branch. On a GPU control, each
    /// channel is sent separately and failures are gathered, so one bad channel does not stop the
    /// rest; they are then thrown together.
    /// </summary>
    void ApplyFan(int index, int value, bool auto) {
        if (auto && index != 1) {
            hardware.Send(11, index == 0 ? -1 : gpuIndices[fanGpus[index - 2]], 0, 0);
            if (index >= 2)
                for (int i = 0; i < channels.Count; i++)
                    if (channels[i].Item1 == fanGpus[index - 2]) manual.Remove(i);
        } else if (index < 2) {
            hardware.Send((byte)(auto ? 8 : 7), index == 0 ? 7 : 2, 0, value);
        } else {
            IntPtr gpu = fanGpus[index - 2];
            List<string> errors = new List<string>();
            for (int i = 0; i < channels.Count; i++) {
                Tuple<IntPtr, uint> channel = channels[i];
                if (channel.Item1 != gpu) continue;
                try {
                    hardware.Send((byte)(auto ? 4 : 3), gpuIndices[gpu], (int)channel.Item2, value);
                    if (auto) manual.Remove(i);
                    else if (!manual.Contains(i)) manual.Add(i);
                } catch (Exception error) {
                    errors.Add("Canal " + (channel.Item2 + 1u) + " · " + error.Message);
                }
            }
            if (errors.Count > 0) throw new Exception(string.Join(Environment.NewLine, errors));
        }
        // Reached only when nothing threw, so remembered reflects only settings that were sent.
        if (auto) remembered.Remove(index); else remembered[index] = value;
    }

    /// <summary>
    /// Only records the choice; nothing is sent until Aplicar calls ApplyGroup.
    /// </summary>
    void PickMode(string mode) {
        pendingMode = mode;
        coolingHint.Text = monitorHint.Text = mode == "" ? "" : "Para ativar o modo " + mode + ", clique em Aplicar.";
    }

    /// <summary>
    /// Silencioso uses a 20 % duty and any other mode 100 %. Index 1 is skipped for manual duty.
    /// manualMode changes only if every control succeeded, and the result text replaces the hint
    /// that PickMode just cleared.
    /// </summary>
    void ApplyGroup(bool auto) {
        List<string> errors = new List<string>();
        int duty = pendingMode == "Silencioso" ? 20 : 100;
        for (int i = 0; i < controlIds.Count; i++) {
            if (i == 1 && !auto) continue;
            try {
                ApplyFan(i, duty, auto);
            } catch (Exception error) {
                errors.Add(controlIds[i] + " · " + error.Message);
            }
        }
        if (errors.Count == 0) manualMode.Checked = !auto;
        PickMode("");
        coolingHint.Text = monitorHint.Text = errors.Count == 0 ? "Modo aplicado." : string.Join(Environment.NewLine, errors);
    }

    void ModeButtons(Control parent) {
        ActionButton(parent, "Silencioso", () => PickMode("Silencioso"));
        ActionButton(parent, "Desempenho total", () => PickMode("Desempenho total"));
    }

    /// <summary>
    /// Adds one control per distinct GPU that owns channels, in first-seen order. A repeated card
    /// name gets its 1-based GPU number, for example "Name · GPU 2".
    /// </summary>
    void BuildFanMonitor(Control page) {
        foreach (IntPtr gpu in channels.Select(c => c.Item1).Distinct()) {
            fanGpus.Add(gpu);
            string id = NameOf(gpu);
            if (controlIds.Contains(id)) id = id + " · GPU " + (gpuIndices[gpu] + 1);
            controlIds.Add(id);
            channelSelector.Items.Add(ChannelTitle(id));
        }
        FlowLayoutPanel modes = new FlowLayoutPanel { AutoSize = true };
        page.Controls.Add(modes);
        ModeButtons(modes);
        ActionButton(modes, "Aplicar", () => {
            if (pendingMode == "Silencioso" || pendingMode == "Desempenho total") ApplyGroup(false);
            else monitorHint.Text = "Selecione Silencioso ou Desempenho total.";
        });
        Status(page, monitorHint);
        FlowLayoutPanel cardsPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        page.Controls.Add(cardsPanel);
        foreach (string id in controlIds) {
            Panel card = new Panel { Width = 198, Height = 104, BackColor = rail, Margin = new Padding(3, 3, 8, 3) };
            cardsPanel.Controls.Add(card);
            // Draws a fan icon of five blades, each rotated 72° from the last, around a small hub.
            card.Paint += (sender, e) => {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TranslateTransform(23f, 24f);
                using (SolidBrush brush = new SolidBrush(mint)) {
                    for (int blade = 0; blade < 5; blade++) {
                        g.FillEllipse(brush, -2, -14, 8, 12);
                        g.RotateTransform(72f);
                    }
                    g.FillEllipse(brush, -3, -3, 6, 6);
                }
            };
            Label readout = new Label { Location = new Point(5, 43), Size = new Size(188, 60), ForeColor = ink, Text = ChannelTitle(id) + Environment.NewLine + "— RPM · — %" };
            card.Controls.Add(readout);
            fanReadouts[id] = readout;
        }
    }
}
