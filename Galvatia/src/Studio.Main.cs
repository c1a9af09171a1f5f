/*
 * Builds and runs the main window of a desktop hardware monitor: it lays out tabbed pages for
 * monitoring, lighting, cooling and options, keeps view and accent settings under a per-user
 * registry key, and offers a tray icon and a compact monitor as other views. GPU fan channels are
 * found through NVML and driven through the hardware session object. Each channel switched to
 * manual is recorded, so closing the window first restores automatic control and cancels the close
 * if that fails. Lighting devices come from Windows LampArray enumeration, with a scan of
 * installed software as a fallback. Two command-line flags set a hardware color and exit without
 * opening any window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Devices.Lights;

internal partial class Studio: Form
{
#region Versão tabulada
    void RefreshCompact()
    {
        // The compact window may not exist yet or may already be closed, so nothing is refreshed
        // until its reading label is alive.
        if (compactValues == null || compactValues.IsDisposed) return;
        widgetBoard.Visible = onlyWidgets;
        if (onlyWidgets)
        {
            miniDates.Visible = false; compactValues.Visible = false;
            compact.Text = "Pulse 1993 · Painel de widgets";
            widgetBoard.Invalidate();
        }
        else
        {
            compact.Text = "Pulse 1993 · Monitor";
            miniDates.Configure(showClock, showCalendar);
            compactValues.Visible = true;
            // CPU and GPU lines always come first. Each id in controlIds then adds a title line
            // and an indented reading, but only when liveReadings has a value for it, so channels
            // not yet read are left out.
            string text = "CPU    " + metrics["cpu"].Text + "     " + metrics["cpuTemp"].Text + Environment.NewLine
                + "GPU    " + metrics["gpu"].Text + "     " + metrics["temp"].Text;
            foreach (string id in controlIds)
            {
                string reading;
                if (liveReadings.TryGetValue(id, out reading)) text += Environment.NewLine + ChannelTitle(id) + Environment.NewLine + "    " + reading;
            }
            compactValues.Text = text;
            // Height is the date strip plus at least 106 pixels of readings: a preferred text
            // height of 80 gives max(106, 92) = 106, while 150 gives 162.
            compact.ClientSize = new Size(326, miniDates.Height + (onlyWidgets ? 0 : Math.Max(106, compactValues.PreferredHeight + 12)));
        }
    }

    void ViewSettings()
    {
        ThemeFrame(this);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(settingsPath)) {
            // With the key missing, tray and widget minimizing are off and the compact monitor is
            // pinned; inside the key, a missing pin value also counts as pinned because its
            // default is 1.
            hideOnMinimize = key != null && (int)key.GetValue("MinimizarBandeja", 0) == 1;
            widgetMin = key != null && (int)key.GetValue("MinimizarWidgets", 0) == 1;
            pinCompact = key == null || (int)key.GetValue("MonitorSobreposto", 1) == 1;
        }
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Abrir Pulse 1993", null, (a, b) => ShowFull());
        menu.Items.Add("Monitor compacto", null, (a, b) => ShowCompact());
        menu.Items.Add("Sair", null, (a, b) => Close());
        // The tray icon reuses the form icon, and its menu and double-click give a way back to the
        // full window after ToTray hides it.
        tray = new NotifyIcon { Icon = Icon, Text = "Pulse 1993", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (a, b) => ShowFull();
        Panel options = Page("Opções");
        Note(options, "Visualização", "Escolha como acompanhar o Pulse 1993 enquanto usa outros aplicativos.");
        FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true }; options.Controls.Add(actions);
        // The full-window action also switches to the monitoring page, which the constructor
        // creates before this method runs, so IndexOfPage can find it.
        ActionButton(actions, "Janela completa", () => { ShowFull(); tabs.SelectedIndex = IndexOfPage("Monitoramento"); });
        ActionButton(actions, "Monitor compacto", ShowCompact);
        ActionButton(actions, "Painel de widgets", WidgetView);
        ActionButton(actions, "Ocultar na bandeja", ToTray);
        CheckBox hide = new CheckBox { AutoSize = true, Text = "Minimizar para a bandeja do Windows", Checked = hideOnMinimize };
        options.Controls.Add(hide);
        CheckBox widgets = new CheckBox { AutoSize = true, Text = "Mostrar apenas o painel de widgets ao minimizar", Checked = widgetMin };
        // Each checkbox updates its in-memory flag at once and persists it as 0 or 1, the same
        // values the registry read above compares against.
        options.Controls.Add(widgets); widgets.CheckedChanged += (a, b) => { widgetMin = widgets.Checked; SaveView("MinimizarWidgets", widgets.Checked); };
        CheckBox pin = new CheckBox { AutoSize = true, Text = "Manter monitor compacto sempre à frente", Checked = pinCompact };
        options.Controls.Add(pin);
        hide.CheckedChanged += (a, b) => { hideOnMinimize = hide.Checked; SaveView("MinimizarBandeja", hide.Checked); };
        pin.CheckedChanged += (a, b) => { pinCompact = pin.Checked; SaveView("MonitorSobreposto", pin.Checked); };
        AddThemeOptions(options);
        AddUpdateOptions(options);
        UsbScreenOptions(options);
        Note(options, "Monitor compacto", "Dê dois cliques nas leituras para reabrir a janela completa. O ícone do Pulse 1993 na bandeja também permite voltar ou sair.");
        SizeChanged += delegate
        {
            // Only a real user minimize of a visible window counts; switchingView filters out size
            // changes caused by the view-switch code itself.
            if (switchingView || !Visible || WindowState != FormWindowState.Minimized) return;
            // The widget view wins over tray hiding. It is deferred with BeginInvoke until the
            // minimize has finished, and the state is checked again because the window may have
            // been restored in the meantime.
            if (widgetMin) { BeginInvoke((Action)(() => { if (WindowState == FormWindowState.Minimized && Visible) WidgetView(); })); }
            else if (hideOnMinimize) ToTray();
        };
        // Hiding the tray icon on close keeps it from lingering in the notification area after the
        // process exits.
        FormClosed += (a, b) => { tray.Visible = false; menu.Dispose(); };
    }

    static void SaveView(string name, bool enabled)
    {
        // CreateSubKey opens the key or creates it, and an int is stored as a DWORD, which matches
        // the (int) casts used when the settings are read back.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsPath)) key.SetValue(name, enabled ? 1 : 0);
    }

    void StartCooling()
    {
        try
        {
            // The base board name is read from the BIOS description; only a match with one
            // specific product sends the board-level command, with -1 in place of a GPU index.
            string product = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", ""));
            if (string.Equals(product, "X570 Steel Legend", StringComparison.OrdinalIgnoreCase)) hardware.Send(11, -1, 0, 0);
        }
        catch (Exception ex) { fanStatus.Text = "Gabinete · " + ex.Message; if (!hardware.Active) return; }
        foreach (IntPtr gpu in fanGpus)
        {
            // The same command goes to each fan GPU using its NVML index from gpuIndices. A
            // failing GPU does not stop the others while the session stays active.
            try { hardware.Send(11, gpuIndices[gpu], 0, 0); }
            catch (Exception ex) { fanStatus.Text = NameOf(gpu) + " · " + ex.Message; if (!hardware.Active) return; }
        }
    }
    #endregion

#region Tema e extensões de interface
    /// <summary>
    /// Raised by ApplyThemeColor; TrackAccent subscribes one refresh action per tracked control.
    /// </summary>
    event Action accentChanged;

    static Color ReadAccent()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(settingsPath))
            {
                object value = key == null ? null : key.GetValue("CorInterface");
                // The accent is stored as a packed ARGB int by ApplyThemeColor; a missing key, a
                // missing value or a value of any other type falls back to the default accent.
                return value is int ? Color.FromArgb((int)value) : defaultAccent;
            }
        }
        catch (System.Security.SecurityException) { return defaultAccent; }
        catch (UnauthorizedAccessException) { return defaultAccent; }
    }

    static Color Mix(Color a, Color b, int percent)
    {
        // Blends channel by channel with integer division, so results round down: 20% of
        // (117,199,255) over (24,30,40) gives (42,63,83).
        return Color.FromArgb((a.R * (100 - percent) + b.R * percent) / 100, (a.G * (100 - percent) + b.G * percent) / 100, (a.B * (100 - percent) + b.B * percent) / 100);
    }

    static Color ReadableAccent(Color color)
    {
        while (color.R * 299 + color.G * 587 + color.B * 114 < 145000) color = Mix(color, Color.White, 10);
        return color;
    }

    /// <summary>
    /// Selected navigation items are a dark base tinted 20% toward the current accent, so they
    /// follow theme changes whenever this is called again.
    /// </summary>
    static Color SelectedNavColor() { return Mix(Color.FromArgb(24, 30, 40), chosenAccent, 20); }

    void TrackAccent(Control c, bool background = false)
    {
        // A background control always takes the accent as its BackColor; otherwise labels take it
        // as text color and other controls as background.
        Action refresh = () => { if (background) c.BackColor = chosenAccent; else if (c is Label) c.ForeColor = chosenAccent; else c.BackColor = chosenAccent; };
        refresh();
        accentChanged += refresh;
        // Unsubscribing on dispose stops the event from calling into disposed controls and from
        // keeping them alive through the delegate.
        c.Disposed += (a,b) => accentChanged -= refresh;
    }

    void ApplyThemeColor(Color color)
    {
        // A failed save is ignored, so the new accent still applies for this session even when the
        // registry cannot be written.
        try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsPath)) key.SetValue("CorInterface", color.ToArgb()); }
        catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
        // mint holds a readable variant of the accent, lightened by ReadableAccent, for text on
        // the dark theme.
        chosenAccent = color; mint = ReadableAccent(color);
        if (accentChanged != null) accentChanged();
        // Invalidating with children repaints controls that draw the accent in their own Paint
        // handlers, such as the swatches, which have no event subscription.
        Invalidate(true);
        if (compact != null) compact.Invalidate(true);
    }

    void AddThemeOptions(Control page)
    {
        Note(page, "Aparência", "Cor de destaque da interface");
        FlowLayoutPanel swatches = new FlowLayoutPanel { AutoSize = true, WrapContents = true }; page.Controls.Add(swatches);
        ToolTip tips = new ToolTip(); swatches.Disposed += (a,b) => tips.Dispose();
        Color[] colors = { defaultAccent, Color.FromArgb(117,199,255), Color.FromArgb(186,153,255), Color.FromArgb(255,148,196), Color.FromArgb(255,183,106), Color.FromArgb(238,220,120) };
        string[] names = { "Menta (padrão)", "Azul", "Violeta", "Rosa", "Laranja", "Amarelo" };
        for (int index = 0; index < colors.Length; index++)
        {
            // The for loop shares one index variable across iterations, so the color and name are
            // copied into locals; otherwise every handler would read the final index.
            Color swatch = colors[index];
            string name = names[index];
            Button colorButton = new Button { Width = 32, Height = 32, FlatStyle = FlatStyle.Flat, AccessibleName = name, Margin = new Padding(2), Cursor = Cursors.Hand };
            colorButton.FlatAppearance.BorderSize = 0;
            colorButton.Click += (a,b) => ApplyThemeColor(swatch);
            // Each swatch paints its own color; the focused one gets a 3-pixel border in the
            // current accent, the others a 1-pixel neutral border.
            colorButton.Paint += (a,e) => { Button button = (Button)a; using (SolidBrush fill = new SolidBrush(swatch))
                using (Pen line = new Pen(button.Focused ? chosenAccent : Color.FromArgb(150,176,207), button.Focused ? 3 : 1))
                { e.Graphics.FillRectangle(fill, 0, 0, button.Width, button.Height); e.Graphics.DrawRectangle(line, 1,1,button.Width-3,button.Height-3); } };
            tips.SetToolTip(colorButton, name); swatches.Controls.Add(colorButton);
        }
        // The dialog opens on the current accent, and only OK applies the picked color.
        ActionButton(swatches, "Outra cor…", () => { using (ColorDialog dialog = new ColorDialog { Color = chosenAccent, FullOpen = true }) if (dialog.ShowDialog(this) == DialogResult.OK) ApplyThemeColor(dialog.Color); });
    }

    static async Task<string> LocalJson(string url, string method, string body)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        // PUT requests get 800 ms and other methods 1200 ms as the request timeout.
        request.Method = method; request.Timeout = method == "PUT" ? 800 : 1200;
        // The body is sent as UTF-8 JSON with its byte length set before the request stream is
        // opened; a null body sends no content.
        if (body != null) { byte[] bytes = Encoding.UTF8.GetBytes(body); request.ContentType = "application/json"; request.ContentLength = bytes.Length; using (Stream s = await request.GetRequestStreamAsync()) await s.WriteAsync(bytes, 0, bytes.Length); }
        // The whole response body is returned as a string; HttpWebRequest reports non-success
        // statuses as a WebException, which callers catch.
        using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return await reader.ReadToEndAsync();
    }

    static string[] InstalledRgb()
    {
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] products = { "iCUE", "Armoury Crate", "Aura Creator", "Razer Synapse", "Razer Chroma", "Mystic Light", "MSI Center", "RGB Fusion", "GIGABYTE Control Center", "NZXT CAM", "SteelSeries GG", "Logitech G HUB", "HyperX NGENUITY" };
        // Both hives and both registry views are scanned because 32-bit and 64-bit installers
        // register under different views.
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view)) using (RegistryKey installs = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                if (installs == null) continue;
                // A product counts when its name appears anywhere in an entry's display name,
                // ignoring case; subkeys that cannot be opened for security reasons are skipped.
                foreach (string key in installs.GetSubKeyNames()) try { using (RegistryKey item = installs.OpenSubKey(key)) { string name = item == null ? "" : Convert.ToString(item.GetValue("DisplayName", "")); foreach (string product in products) if (name.IndexOf(product, StringComparison.OrdinalIgnoreCase) >= 0) names.Add(product); } } catch (System.Security.SecurityException) { }
            }
        // The set removes duplicates found in more than one hive or view, and the result is sorted
        // by name.
        return names.OrderBy(x => x).ToArray();
    }

    void EndExternal()
    {
        if (heartbeat != null) { heartbeat.Dispose(); heartbeat = null; }
        // The URI is cleared before unregistering so a second call finds nothing left to release.
        string registered = chromaUri; chromaUri = null; if (registered != null) ForgetChroma(registered);
        // COM wrappers are released explicitly so the remote devices are freed now rather than at
        // garbage collection.
        foreach (object item in auraDevices) if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item); auraDevices.Clear();
        if (aura != null) { object remote = aura; aura = null; if (Marshal.IsComObject(remote)) Marshal.ReleaseComObject(remote); }
        cue.Close();
    }

    async void ForgetChroma(string uri)
    {
        // If the first delete fails with any status other than ChromaConflict, the cleanup ends
        // there; success or that conflict goes on to the remaining deletes, whose errors are
        // ignored.
        try { await LocalJson(uri + "/remote/reconnect", "DELETE", null); } catch (WebException ex) { if (HttpReply.StatusCode(ex.Response) != ChromaConflict) return; }
        try { await LocalJson(uri + "/razer/remote/reconnect", "DELETE", null); } catch (WebException) { }
        try { await LocalJson(uri + "/razer/remote/route", "DELETE", null); } catch (WebException) { }
        try { await LocalJson(uri + "/remote/route", "DELETE", null); } catch (WebException) { }
    }

    async Task FindLights(ComboBox list, Label status)
    {
        try
        {
            DeviceInformationCollection all = await DeviceInformation.FindAllAsync(LampArray.GetDeviceSelector());
            // Devices whose id contains the wpdbusenum marker are dropped before probing.
            List<DeviceInformation> found = all.Where(device => device.Id.IndexOf(@"\wpdbusenum#", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            var labels = new System.Collections.Generic.List<string>();
            catalog = new List<DeviceInformation>();
            foreach (DeviceInformation device in found)
            {
                // Each device is opened once and disposed at once, only to confirm it can be
                // opened; null results and failures are skipped.
                try { using (LampArray probe = await LampArray.FromIdAsync(device.Id)) if (probe == null) continue; }
                catch (Exception) { continue; }
                // The kind is guessed from substrings of name and id together, checked in this
                // order: keyboard, monitor or display, then pc, panel or gabinete, else plain LED.
                string type = device.Name + " " + device.Id;
                if (type.IndexOf("keyboard", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("teclado", StringComparison.OrdinalIgnoreCase) >= 0) type = "Teclado";
                else if (type.IndexOf("monitor", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("display", StringComparison.OrdinalIgnoreCase) >= 0) type = "Monitor";
                else if (type.IndexOf("pc", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("gabinete", StringComparison.OrdinalIgnoreCase) >= 0) type = "Gabinete";
                else type = "LED";
                catalog.Add(device);
                // Two list entries are added per device, a group entry and the device's own entry,
                // so list positions do not line up one to one with catalog positions.
                labels.Add("Todas as placas " + (type == "LED" ? "LED" : type.ToLowerInvariant() + "s"));
                // For example, "Teclado ABCD:1234" becomes "Teclado"; a name that becomes blank is
                // shown as "Sem nome".
                string name = Regex.Replace(device.Name, @"\s+[0-9A-Fa-f]{4}(?::[0-9A-Fa-f]{4})+\s*$", "");      // Remove o identificador interno.
                labels.Add(type + " · " + (string.IsNullOrWhiteSpace(name) ? "Sem nome" : name));
            }
            list.BeginUpdate(); list.Items.Clear(); foreach (string label in labels) list.Items.Add(label); if (list.Items.Count > 0) list.SelectedIndex = 0; list.EndUpdate();
            // With no usable device, the status lists matching lighting software found by
            // InstalledRgb instead.
            if (catalog.Count == 0)
            {
                var vendors = new System.Collections.Generic.List<string>();
                foreach (string product in InstalledRgb()) vendors.Add(product);
                status.Text = vendors.Count == 0 ? "Nenhuma placa antiga encontrada." : "Encontrado: " + string.Join(", ", vendors);
            }
            else status.Text = "Selecione on/off, radius, spectrum cycle ou o efeito de aplicativo instalado.";
        }
        catch (Exception ex) { status.Text = "Falha ao procurar placas: " + ex.Message; }
    }

    #endregion

#region NVIDIA NVML
    /// <summary>
    /// A nonzero NVML return becomes an exception carrying NVML's own error text, so callers report
    /// it through their usual catch.
    /// </summary>
    static void Check(int code) { if (code != 0) throw new Exception(Marshal.PtrToStringAnsi(nvmlErrorString(code))); }

    string NameOf(IntPtr gpu)
    {
        StringBuilder name = new StringBuilder(96);
        // A 96-character buffer is passed; on any error a generic label is returned instead of
        // throwing.
        return nvmlDeviceGetName(gpu, name, 96) == 0 ? name.ToString() : "GPU NVIDIA";
    }

    void InitGpu()
    {
        try
        {
            nvmlStarted = nvmlInit_v2() == 0;
            if (nvmlStarted)
            {
                uint count;
                Check(nvmlDeviceGetCount_v2(out count));
                for (uint index = 0; index < count; index++)
                {
                    IntPtr gpu;
                    if (nvmlDeviceGetHandleByIndex_v2(index, out gpu) != 0) continue;
                    cards.Add(gpu);
                    // The handle is mapped to its enumeration index because hardware.Send takes
                    // the index, not the handle.
                    gpuIndices[gpu] = (int)index;
                    uint fanCount;
                    if (nvmlDeviceGetNumFans(gpu, out fanCount) == 0)
                        for (uint fan = 0; fan < fanCount; fan++)
                        {
                            // Channels and combo items are added in the same order, so the combo's
                            // selected index is a valid index into channels.
                            channels.Add(Tuple.Create(gpu, fan));
                            fans.Items.Add(NameOf(gpu) + " · Ventoinha " + (fan + 1));
                        }
                }
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        catch (Exception ex) { fanStatus.Text = ex.Message; }
        if (channels.Count > 0) fans.SelectedIndex = 0; else fanStatus.Text = "Nenhum canal de ventoinha NVIDIA disponível.";
    }

    void Restore(int i)
    {
        Tuple<IntPtr, uint> channel = channels[i];
        // The channel is handed back to automatic control and dropped from manual, so the close
        // handler no longer restores it.
        hardware.Send(4, gpuIndices[channel.Item1], (int)channel.Item2, 0);
        manual.Remove(i);
    }

    void Change(bool automatic)
    {
        int index = fans.SelectedIndex;
        // The selection comes from the fans combo, whose order matches channels.
        if (index < 0) throw new Exception("Nenhum canal disponível.");
        Tuple<IntPtr, uint> channel = channels[index];
        if (automatic) Restore(index);
        else
        {
            uint temperature;
            // Reads NVML temperature sensor 0; at 80 °C or more manual speed is refused and
            // automatic control must be used.
            Check(nvmlDeviceGetTemperature(channel.Item1, 0, out temperature));
            if (temperature >= 80) throw new Exception("A GPU atingiu 80 °C. Use o controle automático.");
            hardware.Send(3, gpuIndices[channel.Item1], (int)channel.Item2, speed.Value);
            // Recording the index lets the close handler restore automatic control for this
            // channel before exit.
            manual.Add(index);
        }
        fanStatus.Text = automatic ? "Controle automático restaurado." : "Velocidade aplicada: " + speed.Value + " %";
    }
    #endregion

    /// <summary>
    /// STAThread gives Windows Forms and the COM objects in use the single-threaded apartment they
    /// need.
    /// </summary>
    [STAThread] static void Main(string[] args)
    {
        if (args.Length == 2 && (args[0] == "--placa" || args[0] == "--memoria")) {
            // The second argument must be exactly six hex digits: "FF8000" unpacks to R=255,
            // G=128, B=0. A bad value sets exit code 2, a failed apply sets 1, and either way the
            // method returns without starting the window.
            int code; if (args[1].Length != 6 || !int.TryParse(args[1], NumberStyles.HexNumber, null, out code)) Environment.ExitCode = 2;
            else try { Polychrome.SetHardwareColor(Color.FromArgb((code >> 16) & 255, (code >> 8) & 255, code & 255), args[0] == "--memoria", false, 0, 2); }
                catch (Exception ex) { Environment.ExitCode = 1; MessageBox.Show(ex.Message, "Iluminação da placa"); } return; }
        Application.EnableVisualStyles(); Launch();
    }

    Studio()
    {
        Text = "Pulse 1993";
        Size = new Size(820, 550);
        MinimumSize = new Size(680, 470);
        Font = new Font("Segoe UI", 10f);
        Label header = new Label { Text = "Pulse 1993", Dock = DockStyle.Top, Height = 72, Padding = new Padding(20, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(26, 36, 56), ForeColor = Color.White, Font = new Font("Segoe UI", 21f, FontStyle.Bold) };
        tabs.Dock = DockStyle.Fill;
        Controls.Add(tabs);
        Controls.Add(header);
        // Pages are created before ViewSettings, which adds the options page and looks the
        // monitoring page up by name.
        Page("Monitoramento");
        FlowLayoutPanel page = Page("Iluminação");
        LightingEditor(page);
        page = Page("Refrigeração");
        SpeedPanel(page);
        Integrations();
        // InitGpu fills the fan combo and status, so it runs after SpeedPanel has set up the
        // cooling page.
        InitGpu();
        BuildSpecs();
        ViewSettings();
        DesignShell(header);
        // The first system times are stored as a baseline so later samples can compute CPU use
        // from the difference.
        GetSystemTimes(out idle, out kernel, out user);
        Color accent = ReadAccent();
        // Only an accent different from the default is applied, which avoids rewriting the
        // registry with the default value.
        if (accent.ToArgb() != defaultAccent.ToArgb()) ApplyThemeColor(accent);
        timer.Interval = 750;
        // The await hands control back to the message loop, so later ticks can fire while a sample
        // is still running. The sampler's flag drops those ticks so samples never overlap.
        timer.Tick += new Sampler { owner = this }.OnTick;
        Shown += Studio_Shown;
        FormClosing += (sender, e) =>
        {
            stopEffects = true;
            // A copy is iterated because Restore removes entries from manual. The first failure
            // cancels the close so a fan is not left at a fixed speed.
            foreach (int index in new List<int>(manual))
            {
                try { Restore(index); }
                catch (Exception ex) { e.Cancel = true; MessageBox.Show("Falha ao restaurar controle automático: " + ex.Message); return; }
            }
        };
        // The NVML shutdown only runs when initialization succeeded.
        FormClosed += (a, b) => { timer.Stop(); opened.Clear(); if (nvmlStarted) nvmlShutdown(); };
    }

    readonly PageDeck tabs = new PageDeck();
    readonly Label rgbStatus = new Label(), fanStatus = new Label(), sample = new Label();
    /// <summary>
    /// opened maps ids to LampArray instances that stay open until the form closes and the map is
    /// cleared.
    /// </summary>
    readonly ComboBox lights = new ComboBox(), fans = new ComboBox(); List<DeviceInformation> catalog = new List<DeviceInformation>(); Dictionary<string, LampArray> opened = new Dictionary<string, LampArray>();
    /// <summary>
    /// manual holds indices into channels for fans currently at a fixed speed.
    /// </summary>
    readonly List<IntPtr> cards = new List<IntPtr>(); readonly List<Tuple<IntPtr, uint>> channels = new List<Tuple<IntPtr, uint>>(); readonly HashSet<int> manual = new HashSet<int>(); readonly TrackBar speed = new TrackBar();
    readonly List<object> auraDevices = new List<object>();
    readonly Dictionary<IntPtr, int> gpuIndices = new Dictionary<IntPtr, int>(); readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly Dictionary<string, List<CueLights.Device>> animationDevices = new Dictionary<string, List<CueLights.Device>>();
    /// <summary>
    /// speedStep indexes tempos, so the initial step 2 gives a tempo of 1.0; animation starts as an
    /// already finished task.
    /// </summary>
    int speedStep = 2; readonly double[] tempos = { 0.35, 0.65, 1.0, 1.6, 2.4 }; Task animation = Task.FromResult(0);
    private System.Windows.Forms.Cursor placementOriginalCursor;
    private Panel efficiencyDisplay;
    private TextBox efficiencyEditor;
    private InstalledWidget efficiencyWidget;
    readonly Stopwatch chartClock = Stopwatch.StartNew(); readonly Label sensorDetail = new Label { AutoSize = true, MaximumSize = new Size(570,0), Visible = false };
    readonly Queue<Tuple<double, double?, double?>> cpuSeries = new Queue<Tuple<double, double?, double?>>(), gpuSeries = new Queue<Tuple<double, double?, double?>>(); readonly FlowLayoutPanel channelList = new FlowLayoutPanel { AutoSize=true, FlowDirection=FlowDirection.TopDown, WrapContents=false, Visible=false };
    /// <summary>
    /// These two entries set which channels RefreshCompact lists, and in what order.
    /// </summary>
    readonly ListBox channelSelector = new ListBox { Height=88, IntegralHeight=false, Tag="wide" }; readonly List<string> controlIds = new List<string> { "Canal 7", "Canal 2" };
    readonly Dictionary<string, Label> channelReadings = new Dictionary<string, Label>(); readonly List<IntPtr> fanGpus = new List<IntPtr>(); readonly Dictionary<string, Label> fanReadouts = new Dictionary<string, Label>(); readonly Dictionary<string, string> liveReadings = new Dictionary<string, string>();
    readonly Dictionary<int, int> remembered = new Dictionary<int, int>(); readonly Label currentFan = new Label { AutoSize = true }; readonly CheckBox manualMode = new CheckBox { AutoSize=true, Text="Modo manual" };
    string pendingMode = ""; readonly Label coolingHint = new Label { AutoSize = true }; readonly Label monitorHint = new Label { AutoSize = true };
    readonly Dictionary<string, ComboBox> effectPickers = new Dictionary<string, ComboBox>(); readonly Dictionary<string, Button> colorPickers = new Dictionary<string, Button>();
    Dictionary<string, LightChoice> draft = new Dictionary<string, LightChoice>();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// With one slot, only one lighting operation can hold the gate at a time.
    /// </summary>
    readonly SemaphoreSlim lightingGate = new SemaphoreSlim(1);
    readonly Label lightFeedback = new Label();
    readonly CueLights cue = new CueLights();
    readonly Dictionary<string,Label> metrics = new Dictionary<string,Label>(); readonly HardwareSession hardware = new HardwareSession(); readonly Label rpmLabel = new Label();
}
