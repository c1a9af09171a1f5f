/*
 * Part of the main window that holds the app's shared state and wires several features: periodic
 * update checks, a sign-in dialog that posts JSON to an account endpoint after a certificate
 * check, and a board of widgets drawn with GDI+ on a fixed 920 by 230 design canvas that is scaled
 * to fit. Account fields change only through SetAccount and the dialog's submit handler, and a
 * 15-second timer signs the user out once accountExpiry has passed. The static drawing helpers use
 * fixed design-space coordinates that match the originalCards table, and BoardScale, CanvasPoint
 * and CardBounds convert between board pixels and that canvas. Native imports for user32, kernel32
 * and the NVIDIA management library sit alongside this state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Devices.Lights;

internal partial class Studio : Form
{
    /// <summary>
    /// Height in board pixels of the strip above the widget canvas; CanvasPoint subtracts it before
    /// scaling and BoardScale leaves it out of the usable height.
    /// </summary>
    private const int widgetHeader = 32;
    private const string layoutKey = "WidgetLayout1";
    /// <summary>
    /// Installed version string; IsNewer and the balloon handler parse it with Version, so it must
    /// stay in dotted numeric form.
    /// </summary>
    private const string edition = "0.15.2";
    private const string dll = "nvml.dll";
    private const string aliasPath = @"Software\PulseStudio\Canais";
    private const string settingsPath = @"Software\PulseStudio";
    private const string lightProfiles = @"Software\PulseStudio\Iluminacao\Perfis";
    string announcedVersion;
    bool checkingUpdate;
    bool downloadingUpdate;
    PulseRelease availableRelease;
    Button downloadUpdate;
    Label updateStatus;
    string accountEmail, accountToken, accountName, accountPhoto;
    bool accountPro;
    /// <summary>
    /// Starts one minute in the past, so every expiry check treats the session as expired until
    /// SetAccount sets a real lifetime.
    /// </summary>
    DateTime accountExpiry = DateTime.UtcNow.AddMinutes(-1);
    Button accountButton;
    TimePanel mainDates, miniDates;
    bool showClock, showCalendar, widgetMin, onlyWidgets, switchingView;
    SmoothPanel widgetBoard;
    static readonly CultureInfo widgetCulture = CultureInfo.GetCultureInfo("pt-BR");
    static readonly string[] widgetNames = { "Uso da CPU", "Uso da GPU", "Temperatura GPU", "Temperatura CPU", "Relógio", "Calendário", "Pico da CPU", "Pico da GPU" };
    /// <summary>
    /// Design-space rectangle for each widget type, looked up by the type's integer value in
    /// CardBounds; the gauge x values 10 and 352 and the clock x value 522 match the fixed
    /// positions the drawing helpers use.
    /// </summary>
    static readonly Rectangle[] originalCards = { new Rectangle(10, 10, 160, 210),
        new Rectangle(352, 10, 160, 210), new Rectangle(180, 10, 162, 96), new Rectangle(180, 115, 162, 105),
        new Rectangle(522, 10, 176, 210), new Rectangle(708, 10, 202, 210), new Rectangle(10, 124, 160, 96), new Rectangle(352, 124, 160, 96) };
    readonly List<WidgetPlacement> placements = new List<WidgetPlacement>();
    WidgetPlacement selectedWidget;
    bool movingWidget;
    Point grabOffset;
    Size preferredWidgetSize;
    bool screenActive;
    NotifyIcon tray;
    Form compact;
    Label compactValues;
    bool exiting, hideOnMinimize, pinCompact;

    static readonly Color defaultAccent = Color.FromArgb(54, 153, 255);
    static Color chosenAccent = defaultAccent;
    internal static Color mint = Color.FromArgb(43, 209, 194);
    readonly string[] chromaTypes = {"Chromalink", "Chromamouse", "Chromakeyboard", "Chromaheadetset",
                "Chromamousepad", "Chromakeypad", "Chromaaurora"};
    string chromaUri;
    object aura;
    System.Windows.Forms.Timer heartbeat;

    [DllImport("user32.dll")]
    static extern bool PrintWindow(IntPtr window, IntPtr dc, uint flags);

    [DllImport("kernel32")]
    static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    /// <summary>
    /// NVML calls return an int status code, with zero meaning success; nvmlErrorString turns a
    /// code into a pointer to a native text.
    /// </summary>
    [DllImport("nvml.dll")] static extern int nvmlInit_v2();
    [DllImport("nvml.dll")] static extern int nvmlShutdown();
    [DllImport("nvml.dll")] static extern int nvmlDeviceGetCount_v2(out uint n);
    [DllImport("nvml.dll")] static extern int nvmlDeviceGetHandleByIndex_v2(uint n, out IntPtr gpu);
    [DllImport("nvml.dll")] static extern int nvmlDeviceGetName(IntPtr gpu, StringBuilder name, uint length);
    [DllImport("nvml.dll")] static extern int nvmlDeviceGetTemperature(IntPtr gpu, uint sensor, out uint value);
    [DllImport("nvml.dll")] static extern int nvmlDeviceGetUtilizationRates(IntPtr gpu, out Usage value);
    [DllImport("nvml.dll")] static extern int nvmlDeviceGetNumFans(IntPtr gpu, out uint n);
    [DllImport("nvml.dll")] static extern int nvmlDeviceSetFanSpeed_v2(IntPtr gpu, uint fan, uint percent);
    [DllImport("nvml.dll")] static extern int nvmlDeviceSetDefaultFanSpeed_v2(IntPtr gpu, uint fan);
    [DllImport("nvml.dll")] static extern IntPtr nvmlErrorString(int code);

    [DllImport("nvml.dll")] static extern int nvmlDeviceGetFanSpeedRPM(IntPtr gpu, ref FanRpm reading);
    [DllImport("nvml.dll")] static extern int nvmlDeviceGetFanSpeed_v2(IntPtr gpu, uint channel, out uint value);

    bool nvmlStarted;
    ulong idle, kernel, user;
    bool searching;
    static readonly string[] effectNames = {"Estática","Respiração","Rainbow","Aurora","Pôr do sol","Maré","Estrobo","Gota","Musical"};
    DateTime checkCue = DateTime.UtcNow;
    bool cueRunning;
    PlaybackSpectrum spectrum;
    bool stopEffects;
    StrixLighting effectGpu;
    double? cpuLoad, gpuLoad, gpuTemp;
    double? cpuPeak, gpuPeak;
    bool polling;
    Panel cpuPlot;
    Panel gpuPlot;
    Button enableSensor;
    static readonly Color heat = Color.FromArgb(255, 96, 96);
    FlowLayoutPanel lightRows;
    bool loadingLights;
    static readonly Color surface = Color.White, rail = Color.FromArgb(242, 246, 248),
        ink = Color.FromArgb(20, 25, 27);
    static readonly PrivateFontCollection brandFonts = new PrivateFontCollection();
    /// <summary>
    /// Static initializers run in text order, so brandFonts already exists when LoadBrandFont runs
    /// for this field.
    /// </summary>
    static readonly FontFamily brandFamily = LoadBrandFont();
    bool rpmBusy, rpmEnabled;
    const string updateOrigin = "https://studio-updates.example/";

    /// <summary>
    /// Compares parsed versions rather than strings, so 0.15.10 counts as newer than 0.15.2 even
    /// though it sorts lower as text.
    /// </summary>
    static bool IsNewer(PulseRelease release) =>
        release.Version > new Version(edition);

    /// <summary>
    /// Builds the update section of a page and schedules checks; tray must already be assigned,
    /// because a handler is attached to it here.
    /// </summary>
    void AddUpdateOptions(Control page)
    {
        Note(page, "Atualizações", "O Pulse verifica novas versões ao abrir e a cada seis horas.");
        var row = new FlowLayoutPanel { AutoSize = true };
        page.Controls.Add(row);
        ActionButton(row, "Verificar agora", async () => await CheckUpdates(true));
        downloadUpdate = ActionButton(row, "Baixar atualização", async () => await DownloadAvailableUpdate());
        downloadUpdate.Visible = false;
        updateStatus = new Label();
        Status(page, updateStatus);
        updateStatus.Text = "Versão instalada: " + edition;
        // 21,600,000 ms is six hours, the interval the note above promises.
        var timer = new System.Windows.Forms.Timer { Interval = 21600000 };
        timer.Tick += async delegate { await CheckUpdates(false); };
        // The timer starts only when the form is first shown, so the first automatic check and the
        // six-hour cycle both start from that moment.
        Shown += async delegate { timer.Start(); await CheckUpdates(false); };
        tray.BalloonTipClicked += async delegate
        {
            // Runs an explicit check only while a known release is still newer than the installed
            // one, so clicking an old balloon after an update does nothing.
            if (availableRelease != null && availableRelease.Version > new Version(edition))
                await CheckUpdates(true);
        };
        // The timer is not a child control, so the form has to dispose it itself when it closes.
        FormClosed += delegate { timer.Dispose(); };
    }

    /// <summary>
    /// Reads the plan claim from a dot-separated token without verifying it: the second segment is
    /// turned from base64url into standard base64, padded, decoded as UTF-8 JSON, and checked for
    /// plan equal to "pro".
    /// </summary>
    static bool IsProAccount(string token)
    {
        try {
            string part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Pads up to a multiple of four; for example a 10-character segment gives (10 + 3) / 4
            // * 4 = 12, so two '=' are added.
            part = part.PadRight((part.Length + 3) / 4 * 4, '=');
            var claims = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(Convert.FromBase64String(part)));
            return claims.ContainsKey("plan") && Convert.ToString(claims["plan"]) == "pro";
        } catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
        catch (IndexOutOfRangeException) { return false; }
    }

    void AddAccountButton(Control nav)
    {
        accountButton = new GlassButton { Text = "Entrar" };
        accountButton.Click += delegate { OpenPulseAccount(); };
        nav.Controls.Add(accountButton);
        // Polls every 15 seconds, so an expired session can stay visible for up to that long
        // before the button goes back to "Entrar".
        var expiryTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        expiryTimer.Tick += delegate
        {
            if (accountEmail != null && DateTime.UtcNow >= accountExpiry) SetAccount(null, 0);
        };
        expiryTimer.Start();
        FormClosed += delegate { expiryTimer.Dispose(); };
    }

    /// <summary>
    /// A null email signs out and clears token, name, photo and plan; any other email keeps those
    /// fields for the caller to fill. Passing zero seconds sets the expiry to now, so the session
    /// counts as expired at once.
    /// </summary>
    void SetAccount(string email, int seconds)
    {
        if (email == null) { accountToken = null; accountName = null; accountPhoto = null; accountPro = false; }
        accountEmail = email;
        accountExpiry = DateTime.UtcNow.AddSeconds(seconds);
        accountButton.Text = email == null ? "Entrar" : "Minha conta";
    }

    /// <summary>
    /// Posts data as JSON to /api/account/cli/{action} on the update host and returns the parsed
    /// reply dictionary. The blocking web calls run on a worker task, and the certificate helper
    /// lives until that task ends because the await sits inside its using block.
    /// </summary>
    static async Task<Dictionary<string, object>> AccountRequest(string action, object data)
    {
        // Only the scheme, host and port of updateOrigin are kept, so any path in it is dropped.
        string origin = new Uri(updateOrigin).GetLeftPart(UriPartial.Authority);
        var uri = new Uri(origin + "/api/account/cli/" + action);
        using (var tls = new TlsCertificate(origin)) return await Task.Factory.StartNew(delegate
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            try {
                // The request stops here unless the certificate helper accepts it, before any data
                // is sent.
                if (!tls.ConfigureRequest(request)) throw new InvalidOperationException("Não foi possível fixar o certificado do Pulse.");
                request.Method = "POST";
                request.UserAgent = "Pulse " + edition;
                request.ContentType = "application/json";
                request.Timeout = 9000;
                // Redirects are not followed, so the reply always comes from the host whose
                // certificate was configured.
                request.AllowAutoRedirect = false;
                using (var body = new StreamWriter(request.GetRequestStream()))
                    body.Write(new JavaScriptSerializer().Serialize(data ?? new object()));
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            } catch (WebException rejected) when (rejected.Response != null) {
                using (rejected.Response)
                using (var reader = new StreamReader(rejected.Response.GetResponseStream())) {
                    string text = reader.ReadToEnd();
                    try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
                    catch { return new Dictionary<string, object> { { "error", "A conta recusou a solicitação." } }; }
                }
            }
        });
    }

    /// <summary>
    /// Shows the modal account dialog. One list picks among five modes whose order must match the
    /// action names in the submit handler, options() shows and hides fields for the chosen mode,
    /// and submit sends the fields to AccountRequest and stores the reply.
    /// </summary>
    void OpenPulseAccount()
    {
        // Clears a session that has expired since the last timer tick, so the dialog never opens
        // showing stale account data.
        if (DateTime.UtcNow >= accountExpiry) SetAccount(null, 0);
        using (var form = new Form {
            Text = "Conta Pulse 1993",
            ClientSize = new Size(410, 450),
            AutoScaleMode = AutoScaleMode.Dpi,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = surface,
            ForeColor = ink,
            Font = Font,
            Icon = Icon
        })
        {
            FlowLayoutPanel flow = new FlowLayoutPanel {
                BackColor = surface, ForeColor = ink,
                Dock = DockStyle.Fill, Padding = new Padding(18), FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true
            };
            form.Controls.Add(flow);
            ThemeNative(flow);
            var modes = new ComboBox { Width = 345, BackColor = rail, ForeColor = ink,
                FlatStyle = FlatStyle.Flat, DropDownStyle = ComboBoxStyle.DropDownList };
            flow.Controls.Add(modes);
            ThemeNative(modes);
            modes.Items.AddRange(new object[] { "Entrar", "Criar conta", "Sair", "Redefinir senha", "Perfil" });
            modes.SelectedIndex = 0;
            Func<string, Label> label = text =>
            {
                var created = new Label { Text = text, AutoSize = true, MaximumSize = new Size(345, 0), Padding = new Padding(0, 6, 0, 2) };
                flow.Controls.Add(created);
                return created;
            };
            Func<bool, TextBox> field = password =>
            {
                var created = new TextBox {
                    Width = 345,
                    BackColor = rail,
                    ForeColor = ink,
                    BorderStyle = BorderStyle.FixedSingle,
                    UseSystemPasswordChar = password,
                    AcceptsReturn = false
                };
                flow.Controls.Add(created);
                return created;
            };
            var emailLabel = label("E-mail");
            var email = field(false);
            var passLabel = label("Senha");
            var pass = field(true);
            var newLabel = label("Nova senha");
            var next = field(true);
            PictureBox avatar = new PictureBox {
                Size = new Size(68, 68), SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = surface, AccessibleName = "Foto de perfil", WaitOnLoad = false
            };
            flow.Controls.Add(avatar);
            // Decodes base64 image data into a 68 by 68 rounded thumbnail; any decode or drawing
            // failure clears the picture instead of throwing.
            Action<string> showAvatar = data => { try {
                if (!String.IsNullOrEmpty(data)) {
                    var png = Image.FromStream(new MemoryStream(Convert.FromBase64String(data)));
                    Bitmap bitmap = new Bitmap(68, 68); bool resized = false;
                    try {
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        using (GraphicsPath rounded = RoundedPath(new Rectangle(0, 0, 68, 68), 18)) {
                            graphics.SmoothingMode = SmoothingMode.AntiAlias;
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.Clear(rail); graphics.SetClip(rounded);
                            // Crops the largest centered square; for a 200 by 100 image side is
                            // 100 and the source square starts at x = 50.
                            int side = Math.Min(png.Width, png.Height);
                            graphics.DrawImage(png, new Rectangle(0, 0, 68, 68),
                                new Rectangle((png.Width - side) / 2, (png.Height - side) / 2, side, side),
                                GraphicsUnit.Pixel);
                        }
                        // The bitmap it replaces is released.
                        resized = true; using (avatar.Image) avatar.Image = bitmap;
                    } finally { png.Dispose(); if (!resized) bitmap.Dispose(); }
                }
            } catch { avatar.Image = null; } };
            var profileNameLabel = label("Nome de exibição");
            var profileName = field(false);
            profileName.MaxLength = 80;
            var photoLabel = label("Link da foto de perfil (HTTPS)");
            var photo = field(false);
            photo.MaxLength = 2048;
            var planLabel = label("");
            var upgrade = ActionButton(flow, "Upgrade para Pro · simulação",
                delegate() { Process.Start(updateOrigin + "#upgrade"); });
            var submit = ActionButton(flow, "Entrar", delegate() { });
            form.AcceptButton = submit;
            var message = label("");
            // Index 1 is signup, 3 is reset and 4 is the profile page, where email and password
            // are hidden and the profile fields, plan line and upgrade button are shown.
            Action options = delegate
            {
                bool signup = modes.SelectedIndex == 1, reset = modes.SelectedIndex == 3;
                bool loggedIn = modes.SelectedIndex == 4, profile = loggedIn;
                emailLabel.Visible = email.Visible = !loggedIn;
                passLabel.Visible = pass.Visible = !reset && !loggedIn;
                newLabel.Visible = next.Visible = reset; profileNameLabel.Visible = profileName.Visible = profile;
                photoLabel.Visible = photo.Visible = profile; planLabel.Visible = loggedIn; upgrade.Visible = loggedIn;
                // The status line is filled only on the profile page with a signed-in account, and
                // marks the session as expired once accountExpiry has passed.
                message.Text = loggedIn && accountEmail != null ?
                    "Conectado como " + (accountName ?? accountEmail) + "  |  atualizar perfil"
                    + (DateTime.UtcNow < accountExpiry ? "" : " - sessão expirada") : "";
                avatar.Visible = loggedIn && accountEmail != null;
                profileName.Text = accountName ?? ""; photo.Text = accountPhoto ?? "";
                planLabel.Text = loggedIn ? (accountPro ? "Plano Pro ativo · simulação"
                    : "Plano Free · faça upgrade para recursos Pro futuros") : "";
                submit.Text = signup ? "Criar conta" : reset ? "Redefinir" : loggedIn ? "Salvar perfil" : "Entrar";
                // On the profile page the submit button is hidden while nobody is signed in, since
                // there is no profile to save.
                submit.Visible = !loggedIn || accountEmail != null;
                form.AcceptButton = submit;
            };
            // Switching modes wipes both password boxes so a typed password is not carried into a
            // different action.
            modes.SelectedIndexChanged += delegate { pass.Text = next.Text = ""; options(); };
            options();
            bool busy = false;
            // Closing is refused while a request is running, and otherwise the password boxes are
            // cleared on the way out.
            form.FormClosing += delegate(object sender, FormClosingEventArgs close)
            { if (busy) { close.Cancel = true; return; }
                pass.Text = next.Text = ""; };
            submit.Click += async delegate
            {
                busy = true;
                try
                {
                    // Maps the selected index to the endpoint action; this array and the mode list
                    // must stay in the same order.
                    string action = new[]{"login","signup","logout","reset","profile"}[modes.SelectedIndex];
                    Dictionary<string, object> payload = new Dictionary<string, object>();
                    if (action != "logout") payload.Add("email", email.Text.Trim());
                    // The profile action sends the current password under "password", while login
                    // and signup send it under "pass".
                    if (action != "reset" && action != "logout") payload.Add(action == "profile" ? "password" : "pass", pass.Text);
                    if (action == "reset") payload.Add("password", next.Text);
                    if (action == "profile") { payload.Add("displayName", profileName.Text.Trim());
                        payload.Add("photoURL", photo.Text.Trim()); }
                    // The stored session token goes with every action when one exists, logout
                    // included.
                    if (accountToken != null) payload.Add("token", accountToken);
                    var result = await AccountRequest(action, payload);
                    string error = (result.ContainsKey("error") ? result["error"] : null) as string;
                    // A reply without "user" signs out and clears the stored token, so a failed
                    // login also ends any earlier session; "expiresIn" is read as seconds.
                    SetAccount(result.ContainsKey("user") ? result["user"] as string : null,
                        result.ContainsKey("expiresIn") ? Convert.ToInt32(result["expiresIn"]) : 0);
                    if (accountEmail != null) {
                        accountToken = (result.ContainsKey("token") ? result["token"] : null) as string;
                        accountName = (result.ContainsKey("displayName") ? result["displayName"] : null) as string;
                        accountPhoto = (result.ContainsKey("photoURL") ? result["photoURL"] : null) as string;
                        accountPro = result.ContainsKey("pro") && Convert.ToBoolean(result["pro"]);
                        showAvatar(result.ContainsKey("photoData") ? result["photoData"] as string : null);
                        // After a successful login or signup, the dialog switches to the
                        // last mode, the profile.
                        if (action != "profile") modes.SelectedIndex = modes.Items.Count - 1;
                    }
                    // Passwords are kept after an error so the user can correct and resend them.
                    if (error == null) pass.Text = next.Text = "";
                    // The view is rebuilt before the reply's text is shown, since options() clears
                    // the message.
                    options();
                    // Green for success and red for an error; with no error the server's notice is
                    // shown, falling back to "Conectado.".
                    message.ForeColor = error == null ? Color.FromArgb(22, 103, 68) : Color.FromArgb(160, 45, 45);
                    message.Text = error ?? ((result.ContainsKey("notice") ? result["notice"] : null) as string ?? "Conectado.");
                } catch { message.ForeColor = Color.FromArgb(160, 45, 45); message.Text = "Não foi possível conectar. Tente novamente."; } finally { busy = false; }
            };
            ThemeFrame(form);
            form.ShowDialog(this);
        }
    }

    /// <summary>
    /// Adds the clock and calendar toggles and the date panel to a page, then starts a half-second
    /// timer that repaints the widget board and refreshes whichever date panels are visible.
    /// </summary>
    void AddDateWidgets(Control page)
    {
        using (RegistryKey saved = Registry.CurrentUser.OpenSubKey(settingsPath))
        {
            // Without the settings key both flags keep their current field values; with the key,
            // missing values default to clock shown and calendar hidden.
            if (saved != null)
            {
                showClock = (int)saved.GetValue("WidgetHora", 1) == 1;
                showCalendar = (int)saved.GetValue("WidgetCalendario", 0) == 1;
            }
        }
        var controls = new FlowLayoutPanel { AutoSize = true };
        page.Controls.Add(controls);
        var add = ActionButton(controls, "+", delegate { });
        add.AccessibleName = "Adicionar ou remover widgets";
        var choices = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Visible = false };
        controls.Controls.Add(choices);
        var clock = new CheckBox { Text = "Relógio", AutoSize = true, Checked = showClock, ForeColor = ForeColor };
        var calendar = new CheckBox { Text = "Calendário", AutoSize = true, Checked = showCalendar, ForeColor = ForeColor };
        choices.Controls.Add(clock);
        choices.Controls.Add(calendar);
        // Each toggle saves both flags and reconfigures the main panel and, if it exists, the
        // compact one, so the two views stay in step.
        Action update = delegate { SaveView("WidgetHora", showClock); SaveView("WidgetCalendario", showCalendar); mainDates.Configure(showClock, showCalendar); if (miniDates != null) miniDates.Configure(showClock, showCalendar); };
        clock.CheckedChanged += delegate { showClock = clock.Checked; update(); };
        calendar.CheckedChanged += delegate { showCalendar = calendar.Checked; update(); };
        add.Click += delegate { choices.Visible = !choices.Visible; };
        mainDates = new TimePanel(); page.Controls.Add(mainDates);
        mainDates.Configure(showClock, showCalendar);
        var tick = new System.Windows.Forms.Timer { Interval = 500 };
        // Repaints happen only for visible views; 500 ms keeps the clock's seconds hand current
        // without waiting for other invalidations.
        tick.Tick += delegate { if (widgetBoard != null && widgetBoard.Visible) widgetBoard.Invalidate(); if (mainDates.Visible) mainDates.UpdateTime(); if (miniDates != null && miniDates.Visible) miniDates.UpdateTime(); };
        tick.Start();
        FormClosed += delegate { tick.Dispose(); };
    }

    /// <summary>
    /// The switchingView flag drops any call made while a switch is already running, including one
    /// raised during ShowCompact itself, and finally resets it even if ShowCompact throws.
    /// </summary>
    void WidgetView()
    {
        if (switchingView) return;
        switchingView = true;
        try { ShowCompact(true); } finally { switchingView = false; }
    }

    /// <summary>
    /// Draws a single line of text in a pixel-sized Segoe UI font, centered vertically in box and
    /// either centered or left-aligned horizontally, with no wrapping.
    /// </summary>
    static void WidgetText(Graphics g, string text, float size, Color color, Rectangle box,
        bool center = false, bool bold = false)
    {
        using (Font font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
        using (SolidBrush brush = new SolidBrush(color))
        using (StringFormat format = new StringFormat {
            Alignment = center ? StringAlignment.Center : StringAlignment.Near,
            LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(text, font, brush, box, format);
    }

    /// <summary>
    /// Fills a card with a diagonal gradient and corners of radius 10, since each arc uses a 20 by
    /// 20 box.
    /// </summary>
    static void WidgetCard(Graphics g, int x, int y, int w, int h)
    {
        using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(x, y, w, h),
            Color.FromArgb(32, 48, 58), Color.FromArgb(19, 30, 40), 65f))
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddArc(x, y, 20, 20, 180, 90); path.AddArc(x + w - 20, y, 20, 20, 270, 90);
            path.AddArc(x + w - 20, y + h - 20, 20, 20, 0, 90);
            path.AddArc(x, y + h - 20, 20, 20, 90, 90); path.CloseFigure();
            g.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Turns a percentage into a 0 to 1 fraction; for example 45 gives 0.45, null gives 0 and 150
    /// is capped at 1.
    /// </summary>
    static float GaugeFraction(double? value)
    {
        return (float)Math.Max(0, Math.Min(1, (value ?? 0) / 100));
    }

    /// <summary>
    /// Draws a 160 by 210 gauge card at column x: a grey ring, a colored arc starting at the top
    /// and running clockwise for the value's share of 360 degrees, the rounded value and a caption.
    /// </summary>
    static void WidgetGauge(Graphics g, int x, string name, double? value, Color accent)
    {
        WidgetCard(g, x, 10, 160, 210);
        WidgetText(g, name, 15, ink, new Rectangle(x + 13, 17, 135, 28), bold: true);
        Rectangle ring = new Rectangle(x + 21, 70, 118, 118);
        using (Pen track = new Pen(Color.FromArgb(55, 74, 83), 11)) g.DrawEllipse(track, ring);
        // A zero or negative value draws no arc at all, so an empty ring is shown instead of a
        // zero-length arc.
        if (value != null && value > 0)
        {
            using (Pen fill = new Pen(accent, 11)) g.DrawArc(fill, ring, -90, 360 * GaugeFraction(value));
        }
        WidgetText(g, value == null ? "—" : value.Value.ToString("0"), 41, ink,
            new Rectangle(x + 10, 99, 140, 50), true, true);
        WidgetText(g, "% de uso", 13, accent, new Rectangle(x + 10, 147, 140, 22), true);
    }

    static void WidgetClock(Graphics g, DateTime now)
    {
        // The center sits at the middle of the clock card: 522 + 176 / 2 = 610 across, and 127
        // down.
        const int centerX = 610, centerY = 127;
        WidgetCard(g, 522, 10, 176, 210);
        WidgetText(g, "Relógio", 15, ink, new Rectangle(536, 17, 150, 28), bold: true);
        using (Pen tick = new Pen(Color.FromArgb(149, 174, 181), 2))
            for (int i = 0; i < 60; i++)
            {
                double angle = i * Math.PI / 30;
                // Every fifth of the 60 ticks starts at radius 57 instead of 63, so the hour marks
                // are longer; all end at radius 66.
                int length = i % 5 == 0 ? 57 : 63;
                g.DrawLine(tick, centerX + (float)Math.Sin(angle) * length, centerY - (float)Math.Cos(angle) * length,
                    centerX + (float)Math.Sin(angle) * 66, centerY - (float)Math.Cos(angle) * 66);
            }
        double minute = now.Minute + now.Second / 60.0;
        // The hour hand moves 30 degrees per hour plus the minute share; at 3:30 the minute value
        // is 30 and the angle is (3 + 0.5) * 30 = 105 degrees.
        ClockHand(g, centerX, centerY, ((now.Hour % 12) + minute / 60) * 30, 31, 5, ink);
        ClockHand(g, centerX, centerY, minute * 6, 48, 3, ink);
        ClockHand(g, centerX, centerY, now.Second * 6, 54, 2, mint);
        using (SolidBrush brush = new SolidBrush(mint)) g.FillEllipse(brush, centerX - 4, centerY - 4, 8, 8);
    }

    /// <summary>
    /// Zero degrees points straight up and angles grow clockwise, because x uses the sine and y
    /// subtracts the cosine on a downward y axis.
    /// </summary>
    static void ClockHand(Graphics g, int x, int y, double degrees, int length, int width, Color color)
    {
        double radians = degrees * Math.PI / 180;
        using (Pen pen = new Pen(color, width))
            g.DrawLine(pen, x, y, x + (float)Math.Sin(radians) * length, y - (float)Math.Cos(radians) * length);
    }

    /// <summary>
    /// Clamps n into 0 to max; when max is negative, as on a board smaller than the card, the
    /// result is 0.
    /// </summary>
    static int Limit(int n, int max) { return Math.Max(0, Math.Min(n, max)); }

    /// <summary>
    /// Scale that fits the 920 by 230 canvas inside the board below the header, never enlarged past
    /// 1 and never below 0.01; a 460 by 262 board gives min(0.5, 1) = 0.5.
    /// </summary>
    float BoardScale()
    {
        return Math.Max(.01f, Math.Min(1f, Math.Min(widgetBoard.Width / 920f, (widgetBoard.Height - widgetHeader) / 230f)));
    }

    /// <summary>
    /// Inverse of the board scaling; at scale 0.5 the board point (100, 82) maps to canvas point
    /// (200, 100).
    /// </summary>
    Point CanvasPoint(Point p)
    {
        float scale = BoardScale();
        return new Point((int)Math.Floor(p.X / scale),
            (int)Math.Floor((p.Y - widgetHeader) / scale));
    }

    /// <summary>
    /// Clamps a widget's saved position so the card's design size fits inside the part of the
    /// canvas that the board currently shows, keeping cards reachable after the window shrinks.
    /// </summary>
    Rectangle CardBounds(WidgetPlacement item)
    {
        Size size = originalCards[(int)item.Type].Size;
        Point limit = CanvasPoint(new Point(widgetBoard.Width, widgetBoard.Height));
        return new Rectangle(Limit(item.Position.X, limit.X - size.Width),
            Limit(item.Position.Y, limit.Y - size.Height), size.Width, size.Height);
    }

    /// <summary>
    /// The 23 by 23 close button sits 3 pixels inside the card's top-right corner.
    /// </summary>
    static Rectangle CloseBox(Rectangle r) { return new Rectangle(r.Right - 26, r.Top + 3, 23, 23); }
}
