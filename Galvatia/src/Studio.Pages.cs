/*
 * Builds several pages of the main window and the shell around them: a specifications page with a
 * WMI hardware inventory and free-text notes, a lighting editor with per-device effect and colour
 * choices, per-device colour buttons, an integrations page, and the dark styling applied to the
 * control tree. Lighting choices live in the shared draft dictionary keyed by device id.
 * effectPickers and colorPickers hold each row's controls; LoadRow copies draft entries into them
 * under the loadingLights guard, and row events write changes back to draft. Settings, the current
 * lighting and named profiles are stored under HKEY_CURRENT_USER, and profiles are read from a
 * newer key first and an older one as fallback. DesignShell looks its pages up in tabs, so it
 * needs them to exist there first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

partial class Studio : Form {
    /// <summary>
    /// Builds the specifications page: a detected list that starts empty, a notes box holding the
    /// components the user types, and a result label.
    /// </summary>
    void BuildSpecs() {
        var page = Page("Especificações");
        var detected = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Tag = "specs", Name = "specsDetected" };
        page.Controls.Add(detected);
        Note(page, "Componentes informados por você", "Digite o tipo e o modelo dos componentes que faltam, um por linha.");
        var notes = new TextBox { Multiline = true, Width = 520, Height = 110, ScrollBars = ScrollBars.Vertical, Name = "specsNotes" };
        page.Controls.Add(notes);
        // Without the settings key the notes box stays empty; a missing Componentes value reads as
        // an empty string.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(settingsPath))
            if (key != null) notes.Text = (string)key.GetValue("Componentes", "");
        var result = new Label { Name = "specsResult" };
        Status(page, result);
        // A pending entry sits in the detected list until OpenSpecs replaces it with the inventory.
        Shown += delegate { detected.Controls.Add(Info("Pendente", "Consultando BIOS, firmware e drivers")); OpenSpecs(page, EventArgs.Empty); };
    }

    /// <summary>
    /// Returns true once the name is found in either registry key. The newer key is tried first and
    /// its text goes through ReadDraft; only when it has no such value is the older key read, which
    /// stores bare colour numbers. Returns false when neither key has the name, or when the older
    /// entry or its colour map is empty.
    /// </summary>
    bool ReadProfile(string name) {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(lightProfiles)) {
            string serialized = key == null ? null : key.GetValue(name) as string;
            if (serialized != null) {
                ReadDraft(serialized);
                return true;
            }
        }
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\PulseStudio\Perfis")) {
            string serialized = key == null ? null : key.GetValue(name) as string;
            if (serialized == null) return false;
            LegacyLights legacy = json.Deserialize<LegacyLights>(serialized);
            if (legacy == null || legacy.Colors == null) return false;
            // Replaces the whole draft, and each stored number is kept as Rgb: 0 becomes the
            // Pulsar mode and any other value the mode name LightRuntime.ColorName gives for it.
            draft = legacy.Colors.ToDictionary(x => x.Key, x => new LightChoice { Mode = x.Value == 0 ? "Pulsar" : LightRuntime.ColorName(x.Value), Rgb = x.Value });
            return true;
        }
    }

    /// <summary>
    /// Adds one editor row for a device: a label, a mode list whose index 0 is Manter followed by
    /// effectNames, and a colour button. A second call with an id that already has a row does
    /// nothing, so the row dictionaries and the panel stay in step.
    /// </summary>
    void AddLightRow(string id, string label) {
        if (effectPickers.ContainsKey(id)) return;
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
        row.Controls.Add(new Label { Text = label, Width = 158, Height = 32, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft });
        var mode = new ComboBox { Width = 125, DropDownStyle = ComboBoxStyle.DropDownList };
        mode.Items.Add("Manter");
        mode.Items.AddRange(effectNames);
        row.Controls.Add(mode);
        effectPickers[id] = mode;
        var color = ActionButton(row, "Cor", delegate {
            LightChoice current;
            // The picker starts from the stored Rgb split into its three bytes, e.g. 0x1E88E5
            // gives R 30, G 136, B 229; a device with no draft entry starts from white.
            ColorPicker(id, draft.TryGetValue(id, out current) && current != null
                ? Color.FromArgb((current.Rgb >> 16) & 255, (current.Rgb >> 8) & 255, current.Rgb & 255) : Color.White);
        });
        colorPickers[id] = color;
        // Choosing an effect stores a fresh draft entry whose colour is parsed from the button
        // text when it shows a hex colour such as #FF8000, otherwise 0x1E88E5; choosing Manter
        // removes the entry. The loadingLights check keeps LoadRow's own selection changes from
        // rewriting draft.
        mode.SelectedIndexChanged += delegate {
            if (loadingLights) return;
            if (mode.SelectedIndex > 0) draft[id] = new LightChoice {
                Mode = (string)mode.SelectedItem,
                Rgb = color.Text.StartsWith("#") ? Convert.ToInt32(color.Text.Substring(1), 16) : 0x1E88E5
            };
            else draft.Remove(id);
        };
        lightRows.Controls.Add(row);
        // Shows any entry draft already holds for this device.
        LoadRow(id);
    }

    /// <summary>
    /// Shows the draft entry for id in its row. When there is no entry, or its mode is not one of
    /// effectNames, the row falls back to Manter and the plain Cor caption. The flag mutes the mode
    /// handler during the update, and the finally clears it even if setting a control throws.
    /// </summary>
    void LoadRow(string id) {
        loadingLights = true;
        try {
            LightChoice choice;
            bool known = draft.TryGetValue(id, out choice) && choice != null && effectNames.Contains(choice.Mode);
            effectPickers[id].SelectedIndex = known ? effectPickers[id].FindStringExact(choice.Mode) : 0;
            // Six uppercase hex digits, e.g. Rgb 255 shows as #0000FF, the same form the mode
            // handler parses back.
            colorPickers[id].Text = known ? "#" + choice.Rgb.ToString("X6") : "Cor";
        } finally { loadingLights = false; }
    }

    /// <summary>
    /// Fills the lighting page from top to bottom: an off button, the effect speed slider, an audio
    /// bar meter, the device rows, tools to apply one setting to all rows, save and refresh
    /// buttons, and named profiles. It also registers the close-time disposal of the meter timer,
    /// external integration, audio source and hardware.
    /// </summary>
    void LightingEditor(Control page) {
        var directActions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Tag = "wide", Height = 46 };
        page.Controls.Add(directActions);
        // Passes true to UseLighting; the profile apply button below passes false.
        ActionButton(directActions, "Ligths OFF", async delegate { await UseLighting(true); });

        var tempo = new FlowLayoutPanel { AutoSize = true };
        page.Controls.Add(tempo);
        tempo.Controls.Add(new Label { Text = "Velocidade dos efeitos", AutoSize = true });
        // A stored speed is clamped to 0–4, the track bar's range; without the settings key
        // speedStep keeps its current value.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(settingsPath))
            if (key != null) speedStep = Math.Max(0, Math.Min(4, Convert.ToInt32(key.GetValue("VelocidadeEfeitos", 2))));
        var speed = new TrackBar { Minimum = 0, Maximum = 4, Value = speedStep, Width = 145, SmallChange = 1, LargeChange = 1 };
        tempo.Controls.Add(speed);
        var rateLabel = new Label { AutoSize = true, Text = tempos[speedStep] + "×" };
        tempo.Controls.Add(rateLabel);
        // Each slider move updates speedStep, the multiplier label and the saved DWord at once,
        // creating the settings key when it is absent.
        speed.ValueChanged += delegate {
            speedStep = speed.Value;
            rateLabel.Text = tempos[speedStep] + "×";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsPath))
                key.SetValue("VelocidadeEfeitos", speedStep, RegistryValueKind.DWord);
        };

        // The meter shows only while spectrum is non-null; a 16 ms timer eases its eight bar
        // heights toward the sampled levels.
        var meter = new SmoothPanel { Width = 310, Height = 46, Visible = false };
        page.Controls.Add(meter);
        var viz = new Timer { Interval = 16 };
        var heights = new double[8];
        var elapsed = Stopwatch.StartNew();
        viz.Tick += delegate {
            // The step time is capped at 45 ms, so a late tick moves bars no further than a short
            // frame would.
            double dt = Math.Min(0.045, elapsed.Elapsed.TotalSeconds);
            elapsed.Restart();
            meter.Visible = spectrum != null;
            // Each bar reads one of eight sample values. With no sample, or while the meter is
            // hidden, heights keep their last values and no repaint is asked for.
            if (AudioLevel.TryGetBoardLevel(out double[] sample) && meter.Visible) {
                for (int barIndex = 0; barIndex < 8; barIndex++) {
                    double target = Math.Max(0.02, Math.Min(1, sample[barIndex]));
                    // Bars 0–2 ease at rate 4.2, bars 3–5 at 7.0 and bars 6–7 at 11.0, so higher
                    // bars react faster.
                    double frequency = barIndex < 3 ? 4.2 : barIndex < 6 ? 7.0 : 11.0;
                    // Each tick closes the fraction dt × rate of the remaining gap, at most all of
                    // it, and the result stays within 0.02–1; e.g. at dt 0.016 a bar at rate 4.2
                    // covers about 6.7% of the gap.
                    heights[barIndex] = Math.Max(0.02, Math.Min(1, heights[barIndex] + (target - heights[barIndex]) * Math.Min(1, dt * frequency)));
                }
                meter.Invalidate();
            }
        };
        meter.Paint += delegate(object sender, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 0; i < 8; i++) {
                // Bars are 30 px wide on a 38 px pitch and rise from y 36, at least 4 px tall;
                // e.g. height 0.5 gives 17 px, spanning y 19–36.
                int left = i * 38, barHeight = Math.Max(4, (int)(34 * heights[i]));
                // Tint shifts across the bars: bar 0 has alpha 95 and RGB 150, 238, 254, bar 7
                // alpha 235 and RGB 150, 133, 135.
                Color tint = Color.FromArgb(95 + i * 20, 150, 238 - i * 15, 254 - i * 17);
                using (var brush = new SolidBrush(tint)) e.Graphics.FillRectangle(brush, left, 36 - barHeight, 30, barHeight);
                // A faint 6 px arc caps each bar and grows wider as the bar gets taller.
                int glow = Math.Max(6, (int)(16 + 36 * heights[i]));
                using (var pen = new Pen(Color.FromArgb(35, tint), 6))
                using (var path = new GraphicsPath()) {
                    path.AddArc(left - glow / 10, 36 - barHeight - glow / 10, 30 + glow / 10, glow / 5, 180, 180);
                    e.Graphics.DrawPath(pen, path);
                }
            }
            using (var pen = new Pen(Color.FromArgb(82, 160, 238, 251)))
            using (var path = new GraphicsPath()) {
                // A thin outline joins the bar tops: a straight start, six Bézier segments and a
                // straight end reaching x 309.
                float[] levels = new float[8];
                for (int i = 0; i < 8; i++) levels[i] = (float)heights[i];
                path.AddLine(3, 36 - (int)(34 * levels[0]), 39, 36 - (int)(34 * levels[1]));
                // Each segment ends over bar join + 1, so join runs 1–6 to keep that index within
                // the eight levels.
                for (int join = 1; join <= 6; join++) {
                    var controlA = new PointF(join * 38.0f - 31, 36 - (int)(34 * levels[join - 1]));
                    var controlB = new PointF(join * 38.0f - 21, 36 - (int)(34 * levels[join + 1]));
                    var end = new PointF(join * 38.0f + 7, 36 - (int)(34 * levels[join + 1]));
                    path.AddBezier(new PointF(join * 38.0f + 16, 36 - (int)(34 * levels[join])), controlA, controlB, end);
                }
                path.AddLine(269, 36 - (int)(34 * levels[6]), 309, 36 - (int)(34 * levels[7]));
                e.Graphics.DrawPath(pen, path);
            }
        };
        // The timer runs for the life of the form and is disposed with the other resources when
        // the form closes.
        viz.Start();
        FormClosed += delegate {
            viz.Dispose();
            EndExternal();
            AudioLevel.Dispose();
            hardware.Dispose();
        };

        Note(page, "Dispositivos", "Escolha o efeito e a cor de cada dispositivo.");
        lightRows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        page.Controls.Add(lightRows);
        // Restores the last saved lighting before the rows exist, so each AddLightRow shows it
        // straight away.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(settingsPath))
            if (key != null) ReadDraft(key.GetValue("LuzesAtuais") as string);

        // Five fixed device rows, each id also serving as its label.
        foreach (string id in new[] { "Placa-mãe", "Memória", "GPU", "Teclado K55", "Headset VOID" })
            AddLightRow(id, id);

        // Uniform apply affects the drafts; Save writes the current rows; the
        // profile controls persist and recall complete named configurations.
        var tools = new FlowLayoutPanel { AutoSize = true };
        page.Controls.Add(tools);
        ComboBox uniform = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 128 };
        uniform.Items.AddRange(effectNames);
        uniform.SelectedItem = "Rainbow";
        tools.Controls.Add(uniform);
        Color shared = Color.White;
        Button swatch = null;
        // After ColorPicker returns, a swatch caption other than Cor is parsed as the new shared
        // colour; swatch is declared first so the handler can refer to the button it belongs to.
        swatch = ActionButton(tools, "Cor geral", delegate { ColorPicker("_all", shared); if (swatch.Text != "Cor") shared = ColorTranslator.FromHtml(swatch.Text); });
        colorPickers["_all"] = swatch;
        ActionButton(tools, "Aplicar em todos", delegate {
            if (uniform.SelectedItem == null) return;
            // The first effect in effectNames takes PulseLighting.PulsarPink; any other packs the
            // shared colour as 0xRRGGBB, e.g. white gives 0xFFFFFF.
            int value = effectNames.ToList().IndexOf((string)uniform.SelectedItem) == 0 ? PulseLighting.PulsarPink : shared.R << 16 | shared.G << 8 | shared.B;
            // The keys are copied before the loop, which writes to draft and refreshes each row.
            // The _all swatch has no mode list, so it gets no entry.
            foreach (string id in effectPickers.Keys.ToList()) { draft[id] = new LightChoice { Mode = (string)uniform.SelectedItem, Rgb = value }; LoadRow(id); }
        });
        ActionButton(page, "Atualizar dispositivos", async delegate { await DiscoverLighting(); });
        Status(page, rgbStatus);
        ActionButton(page, "Salvar alteração", async delegate {
            // The sampling loop is stopped and given 250 ms before the board is written, then
            // restarted afterwards.
            timer.Stop();
            await Task.Delay(250);
            // The same serialized draft goes to the settings key and to a second key, and only
            // then to the board.
            using (RegistryKey current = Registry.CurrentUser.CreateSubKey(settingsPath)) current.SetValue("LuzesAtuais", LightRuntime.SerializeLegacy(draft), RegistryValueKind.String);
            using (RegistryKey legacy = Registry.CurrentUser.CreateSubKey("Software\\Pulse1993")) legacy.SetValue("LuzesAtuais", LightRuntime.SerializeLegacy(draft), RegistryValueKind.String);
            // The board result only changes the message; the sampling timer restarts either way.
            bool board = await ApplyAndSaveBoard();
            lightFeedback.Text = "Iluminação salva." + (board ? "" : " Placa-mãe não respondeu.");
            timer.Start();
        });
        Note(page, "Perfil de iluminação", "Digite um nome para salvar os ajustes. Selecione um perfil salvo para carregá-lo.");
        // An editable list: typed text names a profile to save, and picking an item loads it.
        var names = new ComboBox { Width = 290, MaxLength = 80 };
        page.Controls.Add(names);
        // Names from the newer key come first; names found only in the older key are appended, and
        // exact duplicates are skipped.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(lightProfiles))
            if (key != null) names.Items.AddRange(key.GetValueNames());
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\PulseStudio\Perfis"))
            if (key != null) foreach (string name in key.GetValueNames()) if (names.FindStringExact(name) < 0) names.Items.Add(name);
        // Looks up names.Text through ReadProfile and, on success, refreshes every row from the
        // new draft.
        Action load = delegate { if (ReadProfile(names.Text)) { foreach (string id in effectPickers.Keys) LoadRow(id); lightFeedback.Text = "Perfil " + names.Text + " carregado."; } else lightFeedback.Text = "Nenhum perfil salvo."; };
        // While this event runs, Text still holds the previous entry, so the chosen item is put
        // there before loading.
        names.SelectionChangeCommitted += delegate { names.Text = (string)names.SelectedItem; load(); };
        var profileActions = new FlowLayoutPanel { AutoSize = true };
        page.Controls.Add(profileActions);
        ActionButton(profileActions, "Salvar no perfil", delegate {
            // Blank names are refused. Saving an existing name overwrites its registry value
            // without adding it to the list again.
            if (string.IsNullOrWhiteSpace(names.Text)) { lightFeedback.Text = "Informe um nome para o perfil."; return; }
            using (RegistryKey profiles = Registry.CurrentUser.CreateSubKey(lightProfiles)) profiles.SetValue(names.Text, LightRuntime.SerializeLegacy(draft), RegistryValueKind.String);
            if (names.FindStringExact(names.Text) < 0) names.Items.Add(names.Text);
            lightFeedback.Text = "Perfil " + names.Text + " salvo.";
        });
        // Loads the typed profile and then calls UseLighting with false; the call runs even when
        // no profile was found.
        ActionButton(profileActions, "Aplicar perfil", async delegate { load(); await UseLighting(false); });
        Status(page, lightFeedback);
    }

    /// <summary>
    /// Replaces the whole draft with deserialized data. Null input leaves draft as it was, a JSON
    /// null yields an empty dictionary, and text that raises ArgumentException keeps the old draft
    /// and reports it as unreadable.
    /// </summary>
    void ReadDraft(string raw) {
        if (raw == null) return;
        try { draft = json.Deserialize<Dictionary<string, LightChoice>>(raw) ?? new Dictionary<string, LightChoice>(); }
        catch (ArgumentException) { lightFeedback.Text = "Configuração de iluminação ilegível."; }
    }

    /// <summary>
    /// Appends one inventory block: the title in upper case, an indented line per WMI row formatted
    /// by format, a placeholder when the query returns nothing, and a blank separator line. Any
    /// failure, including one thrown by format, ends the block with the error message instead of
    /// stopping the report; lines already written stay.
    /// </summary>
    static void Section(StringBuilder text, string title, string query, Func<ManagementObject, string> format) {
        text.AppendLine(title.ToUpperInvariant());
        try {
            using (var search = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection rows = search.Get()) {
                int count = 0;
                // Each row is disposed as soon as it has been formatted.
                foreach (ManagementObject row in rows) using (row) {
                    text.AppendLine("  " + format(row));
                    count++;
                }
                if (count == 0) text.AppendLine("  Nenhum registro informado pelo Windows.");
            }
        } catch (Exception error) {
            text.AppendLine("  Consulta indisponível: " + error.Message);
        }
        text.AppendLine();
    }

    static string Field(ManagementObject row, string key) {
        // Convert.ToString turns a null property into an empty string, so missing and blank values
        // both show as a dash.
        string value = Convert.ToString(row[key]).Trim();
        return value.Length == 0 ? "—" : value;
    }

    /// <summary>
    /// Builds the plain-text hardware report section by section; detail adds fans, firmware
    /// connectors, the expected connector list for the recognised board and the Plug and Play
    /// devices.
    /// </summary>
    static string Inventory(bool detail = true) {
        var text = new System.Text.StringBuilder();
        bool steel = false;
        // DescribeBoard sets steel through its out parameter; when it is true the board line
        // becomes a fixed description, and the expected-connector block is added later.
        Section(text, "Placa-mãe", "SELECT Manufacturer,Product FROM Win32_BaseBoard", row => { string board = DescribeBoard(row, out steel); return !steel
            ? board
            : "ASRock X570 Steel Legend · controladora ITE IT8689E + ITE 20132-EXZ"; });
        Section(text, "BIOS", "SELECT SMBIOSBIOSVersion FROM Win32_BIOS", row => Field(row, "SMBIOSBIOSVersion"));
        Section(text, "Processador", "SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor", row =>
            Field(row, "Name") + " · " + Field(row, "NumberOfCores") + " núcleos / " + Field(row, "NumberOfLogicalProcessors") + " threads");
        // Capacity is in bytes and divided by 2^30, e.g. 8589934592 bytes shows as 8 GiB; the
        // quotient is not rounded before printing.
        Section(text, "Memória por módulo", "SELECT Manufacturer,PartNumber,DeviceLocator,BankLabel,Capacity,ConfiguredClockSpeed FROM Win32_PhysicalMemory", row =>
            Field(row, "Manufacturer") + " · " + Field(row, "PartNumber") + " · " + Convert.ToUInt64(row["Capacity"]) / 1073741824.0 +
            " GiB · " + Field(row, "ConfiguredClockSpeed") + " MT/s · " + Field(row, "BankLabel") + " / " + Field(row, "DeviceLocator"));
        Section(text, "Vídeo", "SELECT Name,DriverVersion FROM Win32_VideoController", row => Field(row, "Name") + " · driver " + Field(row, "DriverVersion"));
        // Disk size uses decimal gigabytes with at most one decimal, e.g. 500107862016 bytes shows
        // as 500.1 GB, with the current culture's separator.
        Section(text, "Armazenamento", "SELECT Model,Size FROM Win32_DiskDrive", row => Field(row, "Model") + " · " + (Convert.ToUInt64(row["Size"]) / 1000000000.0).ToString("0.#") + " GB");
        if (detail) {
            Section(text, "Ventoinhas enumeradas", "SELECT Name FROM Win32_Fan", row => Field(row, "Name"));
            Section(text, "Conectores enumerados pelo firmware", "SELECT InternalReferenceDesignator,ExternalReferenceDesignator FROM Win32_PortConnector", row => Field(row, "InternalReferenceDesignator") + " / " + Field(row, "ExternalReferenceDesignator"));
            // Added only when the board check set steel.
            if (steel) text.AppendLine("CONECTORES PREVISTOS NO MANUAL ASROCK").AppendLine("  CPU_FAN1 · CPU_FAN2/WP · CHA_FAN1/WP a CHA_FAN4/WP").AppendLine("  ADDR_LED1 · iluminação endereçável de 5 V").AppendLine();
        }
        Section(text, "Áudio", "SELECT Name FROM Win32_SoundDevice", row => Field(row, "Name"));
        Section(text, "Rede", "SELECT Name FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True", row => Field(row, "Name"));
        if (detail) Section(text, "Dispositivos Plug and Play presentes", "SELECT Name,PNPClass FROM Win32_PnPEntity WHERE Present=True", row => Field(row, "PNPClass") + " · " + Field(row, "Name"));
        return text.ToString();
    }

    /// <summary>
    /// Adds a colour button per directly driven device. Board and memory buttons appear only when
    /// the BIOS product value matches one model, the GPU section only when StrixLighting can be
    /// created, and the keyboard button is always shown but disabled without a keyboard.
    /// </summary>
    void NativeLighting(Control p) {
        var boardStatus = new Label();
        // The match ignores case; a missing value or key reads as an empty string and fails it.
        if (string.Equals(Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", "")), "X570 Steel Legend", StringComparison.OrdinalIgnoreCase)) {
            Note(p, "ASRock X570 Steel Legend", "Cor fixa nos LEDs da placa e nas saídas de iluminação sincronizadas. O Pulse solicita acesso ao hardware uma vez por sessão.");
            ActionButton(p, "Escolher cor da placa", delegate {
                // Starts from white when the _mobo entry is missing.
                LightChoice choice; draft.TryGetValue("_mobo", out choice);
                // A stored colour is used only for the "Fixo" mode and when it fits in 24 bits.
                // That check keeps Rgb >> 16 within the 0–255 range that FromArgb accepts. A
                // device with no entry starts from white.
                Color color = choice != null && choice.Mode == "Fixo" && choice.Rgb <= 0xFFFFFF
                    ? Color.FromArgb(choice.Rgb >> 16, (choice.Rgb >> 8) & 255, choice.Rgb & 255) : Color.White;
                ColorPicker("_mobo", color);
            });
            Status(p, boardStatus);
            Note(p, "Memória A-DATA", "Aplicar a mesma cor aos dois módulos compatíveis. Cada módulo expõe oito LEDs.");
            var memStatus = new Label();
            ActionButton(p, "Cor da memória", delegate {
                LightChoice choice; draft.TryGetValue("_dram", out choice);
                // Same colour rule as the board button, applied to the _dram entry.
                Color color = choice != null && choice.Mode == "Fixo" && choice.Rgb <= 0xFFFFFF
                    ? Color.FromArgb(choice.Rgb >> 16, (choice.Rgb >> 8) & 255, choice.Rgb & 255) : Color.White;
                ColorPicker("_dram", color);
            });
            Status(p, memStatus);
        }
        try {
            // Creating StrixLighting serves as the probe: if it throws an IO, missing DLL or
            // missing entry point error the GPU section is skipped, and any other error
            // propagates.
            var gpu = new StrixLighting();
            Note(p, "ROG Strix RTX 3070 Ti", "Controle direto dos LEDs pelo driver NVIDIA.");
            var gpuStatus = new Label();
            ActionButton(p, "Cor da GPU", delegate {
                LightChoice choice; draft.TryGetValue("_gpu", out choice);
                Color color = choice != null && choice.Mode == "Fixo" && choice.Rgb <= 0xFFFFFF
                    ? Color.FromArgb(choice.Rgb >> 16, (choice.Rgb >> 8) & 255, choice.Rgb & 255) : Color.White;
                ColorPicker("_gpu", color);
            });
            Status(p, gpuStatus);
        } catch (Exception error) {
            if (!(error is IOException || error is DllNotFoundException || error is EntryPointNotFoundException)) throw;
        }

        var state = new Label();
        // A null result from KeyboardLighting.Find shows the fallback note and disables the
        // button.
        bool keyboard = KeyboardLighting.Find() != null;
        Note(p, "Teclado USB", keyboard ? "Corsair K55 RGB · três zonas" : "Nenhum K55 RGB com interface USB de iluminação disponível.");
        var keyboardButton = ActionButton(p, "Cor do teclado", delegate {
            LightChoice choice; draft.TryGetValue("_kb", out choice);
            Color color = choice != null && choice.Mode == "Fixo" && choice.Rgb <= 0xFFFFFF ? Color.FromArgb(choice.Rgb >> 16, (choice.Rgb >> 8) & 255, choice.Rgb & 255) : Color.White;
            ColorPicker("_kb", color);
        });
        keyboardButton.Enabled = keyboard;
        Status(p, state);
    }

    /// <summary>
    /// Scanning fills models with lights that were found, Aplicar cor sends one fixed colour to the
    /// selected light, and Desconectar or closing the form ends the external connection.
    /// </summary>
    void Integrations() {
        var p = Page("Integrações");
        Note(p, "Software de iluminação", "Busque programas RGB instalados e dispositivos acessíveis pelos SDKs Corsair, ASUS, Razer ou pela iluminação dinâmica do Windows.");
        var models = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        var status = new Label();
        p.Controls.Add(models);
        // Created with an empty handler so the async handler can disable the button during a scan
        // and re-enable it in finally, even after an error.
        var connect = ActionButton(p, "Buscar integrações", delegate { });
        connect.Click += async delegate {
            connect.Enabled = false;
            status.Text = "Buscando integrações...";
            try { await ScanIntegrations(models, status); }
            catch (Exception error) { status.Text = error.Message; }
            finally { connect.Enabled = true; }
        };
        ActionButton(p, "Aplicar cor", async delegate {
            var light = models.SelectedItem as IntegratedLight;
            if (light == null) return;
            // With no selection, or an item that is not an IntegratedLight, nothing happens;
            // failures appear in status.
            try { await light.Apply(ColorTranslator.FromHtml("#68DFB8")); status.Text = "Cor aplicada."; }
            catch (Exception error) { status.Text = error.Message; }
        });
        ActionButton(p, "Desconectar", delegate { EndExternal(); status.Text = "Integração desconectada."; });
        Status(p, status);
        FormClosed += delegate { EndExternal(); };
    }

    /// <summary>
    /// Sets three DWM attributes on the form's window, two of them from colours converted to Win32
    /// format, each passed as a 4-byte value. Running on HandleCreated as well as immediately
    /// covers a form whose handle doesn't exist yet or is created again later.
    /// </summary>
    static void ThemeFrame(Form form) {
        Action apply = delegate {
            var preference = 2;
            NativeMethods.DwmSetWindowAttribute(form.Handle, 20, ref preference, 4);
            var caption = ColorTranslator.ToWin32(Color.FromArgb(14, 21, 28));
            NativeMethods.DwmSetWindowAttribute(form.Handle, 35, ref caption, 4);
            var text = ColorTranslator.ToWin32(Color.FromArgb(226, 235, 239));
            NativeMethods.DwmSetWindowAttribute(form.Handle, 36, ref text, 4);
            form.Invalidate();
        };
        form.HandleCreated += delegate { apply(); };
        if (form.IsHandleCreated) apply();
    }

    /// <summary>
    /// Gives scrollable containers and text, list and combo boxes the DarkMode_Explorer theme; any
    /// other control returns untouched. Uses the same handle timing as ThemeFrame.
    /// </summary>
    static void ThemeNative(Control control) {
        if (!(control is ScrollableControl) && !(control is TextBox) && !(control is ListBox) && !(control is ComboBox)) return;
        Action apply = delegate { NativeMethods.SetWindowTheme(control.Handle, "DarkMode_Explorer", null); };
        control.HandleCreated += delegate { apply(); };
        if (control.IsHandleCreated) apply();
    }

    /// <summary>
    /// Loads the font file from the Arquivos folder beside the executable into brandFonts and
    /// returns its first family; without the file it returns a system family.
    /// </summary>
    static FontFamily LoadBrandFont() {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Arquivos", "Montserrat-SemiBold.ttf");
        if (File.Exists(path)) {
            brandFonts.AddFontFile(path);
            return brandFonts.Families[0];
        }
        return new FontFamily("Segoe UI");
    }

    /// <summary>
    /// Replaces the placeholder label with the final shell: a navigation rail with one button per
    /// page, a heading that shows the current page, and the tab area. F11 toggles between a
    /// borderless maximised window and the normal sizable one.
    /// </summary>
    void DesignShell(Label old) {
        Controls.Remove(old); old.Dispose();
        Text = "Pulse 1993";
        Size = new Size(980, 690); MinimumSize = new Size(760, 530); FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true;
        KeyPreview = true; KeyDown += delegate(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.F11) {
                // A borderless window counts as full screen, so the key then restores the sizable
                // normal window.
                bool fullscreen = FormBorderStyle == FormBorderStyle.None;
                FormBorderStyle = fullscreen ? FormBorderStyle.Sizable : FormBorderStyle.None;
                WindowState = fullscreen ? FormWindowState.Normal : FormWindowState.Maximized;
            }
        };
        BackColor = surface; ForeColor = ink; StartPosition = FormStartPosition.CenterScreen;

        var side = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 178, BackColor = rail, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 28, 12, 12) };
        var wordmark = new Wordmark { Width = 148, Height = 66, Margin = new Padding(6, 0, 0, 18), AccessibleName = "Pulse 1993" };
        side.Controls.Add(wordmark);
        var navRail = new Panel { Dock = DockStyle.Left, Width = 178, BackColor = rail };
        side.Dock = DockStyle.Fill; side.AutoScroll = true;
        navRail.Controls.Add(side);
        navRail.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(18, 4, 0, 0),
            ForeColor = Color.FromArgb(145, 164, 175), Text = "Versão " + edition });
        Controls.Add(navRail);
        var heading = new Label { Dock = DockStyle.Top, Height = 74, Padding = new Padding(24, 12, 0, 0), TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 24f, FontStyle.Bold), BackColor = surface };
        Controls.Add(heading);
        // Docking follows child order from the highest index: navRail takes the left edge, heading
        // the top of what remains, and tabs gets the rest.
        Controls.SetChildIndex(navRail, 2); Controls.SetChildIndex(heading, 1); Controls.SetChildIndex(tabs, 0);
        tabs.BackColor = surface;
        tabs.TabStop = false;
        var buttons = new Dictionary<ScreenPage, Button>();
        ScreenPage first = null;
        // Pages are listed in this fixed order; names with no matching tab page get no button.
        string[] order = { "Monitoramento", "Iluminação", "Refrigeração", "Especificações", "Integrações", "Opções" };
        foreach (string name in order) {
            ScreenPage page = null;
            // If several pages share a text, the last one wins.
            foreach (ScreenPage candidate in tabs.TabPages) if (candidate.Text == name) page = candidate;
            if (page == null) continue;
            if (first == null) first = page;
            var b = new GlassButton { Text = name };
            side.Controls.Add(b); buttons.Add(page, b);
            b.Click += delegate { tabs.SelectedTab = page; };
            tabs.Controls.Add(page); page.Visible = false;
            StyleTree(page);
            // Only a FlowLayoutPanel first child is fitted; the monitoring page's first child is
            // cast directly, so it must be one.
            var designPanel = page.Controls[0] as FlowLayoutPanel;
            if (designPanel != null) FitPage(designPanel);
            if (name == "Monitoramento") BuildMonitor((FlowLayoutPanel)page.Controls[0]);
        }
        AddAccountButton(side);
        // Marks the selected page's button and copies that page's text into the heading; it also
        // runs when the accent changes so every button repaints.
        Action select = delegate {
            foreach (var pair in buttons) {
                bool selected = pair.Key == tabs.SelectedTab;
                ((GlassButton)pair.Value).Selected = selected; pair.Value.Invalidate();
                if (selected) heading.Text = pair.Key.Text;
            }
        };
        accentChanged += select;
        tabs.SelectedIndexChanged += delegate { select(); };
        // select is also called directly, because assigning the tab that is already selected
        // raises no event.
        tabs.SelectedTab = first;
        select();
    }

    static void StyleButton(Button b) {
        b.UseVisualStyleBackColor = false;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Color.FromArgb(61, 87, 93);
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(42, 60, 71);
        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(32, 73, 68);
        b.BackColor = Color.FromArgb(36, 49, 62);
        b.ForeColor = ink;
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Recursively gives root and every descendant the surface and ink colours. Each child is
    /// styled recursively before its type-specific settings, so input boxes end up with the rail
    /// colour instead of surface.
    /// </summary>
    void StyleTree(Control root) {
        root.BackColor = surface;
        root.ForeColor = ink;
        ThemeNative(root);
        foreach (Control c in root.Controls) {
            StyleTree(c);
            var button = c as Button;
            if (button != null) StyleButton(button);
            if (c is TextBox || c is ComboBox || c is ListBox) c.BackColor = rail;
            if (c is TextBox) ((TextBox)c).BorderStyle = BorderStyle.FixedSingle;
            if (c is ListBox) ((ListBox)c).BorderStyle = BorderStyle.FixedSingle;
            if (c is ComboBox) ((ComboBox)c).FlatStyle = FlatStyle.Flat;
            var panel = c as FlowLayoutPanel;
            // Only panels placed directly on a ScreenPage get page padding.
            if (panel != null && panel.Parent is ScreenPage) panel.Padding = new Padding(24, 14, 24, 18);
            var label = c as Label;
            // Any bold label becomes a 15-point heading and follows the accent colour through
            // TrackAccent.
            if (label != null && label.Font.Bold) {
                label.Font = new Font("Segoe UI", 15, FontStyle.Bold);
                TrackAccent(label, false);
            }
        }
    }

    /// <summary>
    /// Builds a metric card with a coloured left stripe, a title and a value label that starts as a
    /// dash; the value label is registered under key so Metric can update it.
    /// </summary>
    void AddMetric(FlowLayoutPanel row, string key, string title, Color color) {
        var card = new Panel { Width = 162, Height = 102, BackColor = Color.FromArgb(29, 39, 53), Margin = new Padding(0, 4, 10, 10) };
        var stripe = new Panel { Dock = DockStyle.Left, Width = 3, BackColor = color };
        card.Controls.Add(stripe);
        // Muted Windows slate: clear but not a white heading competing with values.
        var heading = new Label { Text = title, Location = new Point(15, 12), AutoSize = true, ForeColor = Color.FromArgb(171, 189, 200) };
        var value = new Label { Text = "—", Location = new Point(12, 37), AutoSize = true, ForeColor = color,
            Font = new Font("Segoe UI", 22, FontStyle.Bold) };
        // Only the cpu and gpu cards follow the accent; the others keep the colour passed in.
        if (key == "cpu" || key == "gpu") {
            TrackAccent(value, false);
            TrackAccent(stripe, true);
        }
        card.Controls.Add(heading); card.Controls.Add(value);
        metrics[key] = value; row.Controls.Add(card);
    }

    /// <summary>
    /// Keys with no card are ignored.
    /// </summary>
    void Metric(string key, string text) { Label value; if (metrics.TryGetValue(key, out value)) value.Text = text; }

    /// <summary>
    /// Board controls come from BuildBoardControls; hardware is disposed again when the form
    /// closes.
    /// </summary>
    void SpeedPanel(Control page) {
        BuildBoardControls(page);
        FormClosed += delegate { hardware.Dispose(); };
    }
}
