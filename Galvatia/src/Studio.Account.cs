/*
 * Handles the studio's update download, its account dialog and its widget menus.
 * DownloadAvailableUpdate downloads a release into a temporary ".part" file next to the chosen
 * path, checks its SHA-256 against the release, and only then moves or replaces it into place.
 * IdentityRequest posts JSON to the identity REST service using a key read from a text file, and
 * turns error codes into user-facing messages. AccountDialog.Submit chains several of those
 * requests and writes the results into the owner's account fields. WidgetOptions and WidgetMenu
 * keep a reference to the owning Studio and serve as event-handler targets that save view choices
 * and rebuild the add-widget menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class Studio
{
    private async Task DownloadAvailableUpdate()
    {
        // The release is copied into a local first, so the awaits and the finally block below keep
        // using the same release even if availableRelease changes in the meantime.
        PulseRelease release = availableRelease;
        // downloadingUpdate rejects a second download while one is running, and a disposed form
        // cannot host the save dialog.
        if (release == null || downloadingUpdate || IsDisposed)
        {
            return;
        }

        SaveFileDialog save = new SaveFileDialog();
        save.FileName = release.FileName;
        // The Installer flag decides the file filter, so the dialog offers .msi for installers and
        // .zip otherwise.
        save.Filter = release.Installer ? "Instalador do Windows|*.msi" : "Pacote ZIP|*.zip";
        save.OverwritePrompt = true;

        using (save)
        {
            if (save.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            string destination = save.FileName;
            // The GUID in format "N" is 32 hex digits with no dashes, giving a name like
            // "setup.msi.<32 hex>.part". Because this file sits in the same folder as the
            // destination, File.Replace can work on it, since that call needs both files on one
            // volume.
            string temp = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            // The flag and the button are both set before the first await, so a quick second click
            // finds the download already marked as running.
            downloadingUpdate = true;
            downloadUpdate.Enabled = false;
            updateStatus.Text = "Baixando e verificando o pacote…";

            try
            {
                using (WebClient client = new WebClient())
                {
                    // The download writes only to the temporary file, so an existing file at the
                    // destination stays untouched unless the hash check below passes.
                    await client.DownloadFileTaskAsync(new Uri("https://updates.example/downloads/" + release.FileName), temp);
                }

                // Hashing and the final move run on a pool thread so the form stays responsive. An
                // exception thrown inside comes back through the await into the catch block below.
                await Task.Run(delegate
                {
                    string hash;
                    using (var stream = File.OpenRead(temp))
                    using (var algorithm = System.Security.Cryptography.SHA256.Create())
                    {
                        // BitConverter yields upper-case pairs joined by dashes, e.g. "0A-1B";
                        // stripping dashes and lower-casing gives "0a1b". release.Hash may be
                        // in either case, so the comparison ignores case.
                        hash = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }

                    // On a mismatch the throw skips the move, and the finally block then deletes
                    // the unverified file.
                    if (!string.Equals(hash, release.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("A verificação de segurança do pacote falhou.");
                    }

                    // File.Move fails when the target already exists, so an existing file is
                    // swapped in with File.Replace instead, with no backup copy and with metadata
                    // errors ignored.
                    if (IsPathAlreadyPresent(destination))
                    {
                        File.Replace(temp, destination, null, true);
                    }
                    else
                    {
                        File.Move(temp, destination);
                    }
                });

                // The form may have closed during the awaits, so it is checked before it is used
                // as the message box owner.
                if (!IsDisposed)
                {
                    MessageBox.Show(this,
                        "Pacote salvo em " + destination + (release.Installer
                            ? ". Feche o Pulse e execute o instalador para atualizar."
                            : ". Feche o Pulse, extraia o ZIP e abra o novo Pulse1993.exe."),
                        "Atualização pronta");
                }
            }
            catch (Exception error)
            {
                if (!IsDisposed)
                {
                    MessageBox.Show(this, error.Message, "Falha ao baixar atualização");
                }
            }
            finally
            {
                // After a successful move the temporary file is already gone, and deleting a
                // missing file does not throw. File errors are swallowed so the state reset below
                // always runs.
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                downloadingUpdate = false;
                if (!IsDisposed)
                {
                    downloadUpdate.Enabled = true;
                    updateStatus.Text = "Versão disponível: " + release.Version;
                }
            }
        }
    }

    /// <summary>
    /// Thin wrapper over File.Exists that chooses between replace and move in the download step.
    /// </summary>
    private static bool IsPathAlreadyPresent(string path)
    {
        return File.Exists(path);
    }

    /// <summary>
    /// Posts data as JSON to the accounts endpoint named by action, for example "signUp" or
    /// "lookup", and returns the reply as a dictionary. Every failure reaches the caller as an
    /// InvalidOperationException whose message can be shown to the user as it is.
    /// </summary>
    private static async Task<Dictionary<string, object>> IdentityRequest(string action, object data)
    {
        string keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Arquivos", "pulse-account-key.txt");
        // A missing file and a file holding only whitespace both give an empty key, which throws
        // before any network call.
        string key = File.Exists(keyFile) ? File.ReadAllText(keyFile).Trim() : "";
        if (key.Length == 0)
        {
            throw new InvalidOperationException("O serviço de contas do Pulse 1993 aguarda ativação.");
        }

        JavaScriptSerializer serializer = new JavaScriptSerializer();
        using (WebClient client = new WebClient())
        {
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            client.Headers["X-Firebase-Locale"] = "pt-BR";
            try
            {
                // The key is escaped into the query string. Anonymous objects and dictionaries
                // both serialize to JSON objects, so callers can pass either one.
                string reply = await client.UploadStringTaskAsync(
                    new Uri("https://identitytoolkit.googleapis.com/v1/accounts:" + action + "?key=" + Uri.EscapeDataString(key)),
                    "POST", serializer.Serialize(data));
                return serializer.Deserialize<Dictionary<string, object>>(reply);
            }
            catch (WebException error)
            {
                // code stays empty when there is no response body, or when the body is not JSON
                // with error.message (Deserialize throws ArgumentException, and a missing key
                // throws KeyNotFoundException).
                string code = "";
                if (error.Response != null)
                {
                    using (WebResponse response = error.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        try
                        {
                            Dictionary<string, object> body = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                            code = Convert.ToString(((Dictionary<string, object>)body["error"])["message"]);
                        }
                        catch (ArgumentException) { }
                        catch (KeyNotFoundException) { }
                    }
                }

                // A reset request for an unknown address returns an empty result instead of an
                // error, so the dialog shows the same "if an account exists" message whether or
                // not the address is registered.
                if (action == "sendOobCode" && code == "EMAIL_NOT_FOUND")
                {
                    return new Dictionary<string, object>();
                }

                // Messages are chosen in order: rate limiting, then weak password, then an
                // action-specific text. For example, signUp with any other code gets the sign-up
                // message, while lookup with any code, or any action with an empty code, keeps
                // this generic text.
                string text = "Não foi possível concluir. Confira a conexão e tente novamente.";
                if (code.Contains("TOO_MANY"))
                {
                    text = "Muitas tentativas. Aguarde e tente novamente.";
                }
                else if (code.Contains("WEAK_PASSWORD") || code.Contains("PASSWORD_DOES_NOT_MEET"))
                {
                    text = "Escolha uma senha mais forte.";
                }
                else if (action == "signUp" && code != "")
                {
                    text = "Não foi possível cadastrar. Se você já tem conta, entre ou recupere a senha.";
                }
                else if (action == "signInWithPassword" && code != "")
                {
                    text = "Confira seu e-mail e sua senha.";
                }
                throw new InvalidOperationException(text);
            }
        }
    }

    /// <summary>
    /// Holds the account form's controls and the owning Studio for the handlers below. These
    /// methods use the fields without null checks, so every control must be assigned before any
    /// handler runs.
    /// </summary>
    private sealed class AccountDialog
    {
        public Studio owner;
        public Form form;
        public FlowLayoutPanel flow;
        public ComboBox modes;
        public Label emailLabel;
        public TextBox email;
        public Label passLabel;
        public TextBox pass;
        public Label newLabel;
        public TextBox next;
        public PictureBox avatar;
        public Label profileNameLabel;
        public TextBox profileName;
        public Label photoLabel;
        public TextBox photo;
        public Label planLabel;
        public Button upgrade;
        public Button submit;
        public Label message;
        /// <summary>
        /// True while Submit has a request in flight. It makes further submits return early and
        /// blocks user-initiated closing.
        /// </summary>
        public bool busy;

        public Label AddLabel(string text)
        {
            // A maximum height of 0 leaves height unbounded, so the text wraps at 345 pixels, the
            // same width as the input boxes.
            Label label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(345, 0) };
            flow.Controls.Add(label);
            return label;
        }

        public TextBox AddBox(bool secret)
        {
            // The box uses the owner's rail and ink colours with a flat single border. When secret
            // is true, the system password character masks the input.
            TextBox box = new TextBox
            {
                Width = 345,
                BackColor = rail,
                ForeColor = ink,
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = secret
            };
            flow.Controls.Add(box);
            ThemeNative(box);
            return box;
        }

        public void ShowAvatar(string link)
        {
            Uri uri;
            // Only an absolute https address with no user-info part is shown. A plain-http
            // address, a relative path, or an address with a user name before the host hides the
            // avatar and clears its image.
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo != "")
            {
                avatar.ImageLocation = null;
                avatar.Visible = false;
            }
            else
            {
                avatar.Visible = true;
                // ImageLocation is assigned only when it changes, so the same picture is not
                // loaded again on every mode change.
                if (avatar.ImageLocation != uri.AbsoluteUri)
                {
                    avatar.ImageLocation = uri.AbsoluteUri;
                }
            }
        }

        public void FillOptions()
        {
            modes.Items.Clear();
            // A non-null accountEmail marks the signed-in state, which offers profile and account
            // actions. Otherwise sign-in, sign-up and recovery are offered.
            string[] items = owner.accountEmail != null
                ? new string[] { "Perfil", "Trocar e-mail", "Alterar senha", "Sair" }
                : new string[] { "Entrar", "Criar conta", "Recuperar senha" };
            modes.Items.AddRange(items);
            modes.SelectedIndex = 0;
        }

        public void ModeChanged(object sender, EventArgs e)
        {
            // SelectedItem is null while the list is cleared and refilled, so the handler does
            // nothing then.
            string mode = modes.SelectedItem as string;
            if (mode == null)
            {
                return;
            }

            bool profile = mode == "Perfil";
            profileName.Visible = profileNameLabel.Visible = photo.Visible = photoLabel.Visible = planLabel.Visible = profile;
            upgrade.Visible = profile && !owner.accountPro;
            if (profile)
            {
                ShowAvatar(owner.accountPhoto);
            }
            else
            {
                avatar.Visible = false;
            }

            if (profile)
            {
                profileName.Text = owner.accountName;
                photo.Text = owner.accountPhoto;
                planLabel.Text = "Plano " + (owner.accountPro ? "Pro" : "Standard");
            }

            emailLabel.Visible = email.Visible = mode != "Sair";
            // When signed in, the address is filled from the stored account and made read-only, so
            // account actions always use the signed-in address.
            email.ReadOnly = owner.accountEmail != null;
            if (owner.accountEmail != null)
            {
                email.Text = owner.accountEmail;
            }

            // The password box is hidden for recovery, sign-out and profile. The other modes all
            // send it.
            passLabel.Visible = pass.Visible = mode != "Recuperar senha" && mode != "Sair" && !profile;
            passLabel.Text = mode == "Alterar senha" || mode == "Trocar e-mail" ? "Senha atual" : "Senha";
            pass.Clear();
            // One box, next, serves two purposes. In "Trocar e-mail" it is the unmasked new
            // address; in "Alterar senha" it is the masked new password.
            newLabel.Visible = next.Visible = mode == "Alterar senha" || mode == "Trocar e-mail";
            newLabel.Text = mode == "Trocar e-mail" ? "Novo e-mail" : "Nova senha";
            next.UseSystemPasswordChar = mode != "Trocar e-mail";
            next.Clear();
            // Submit branches on the selected mode string, not on this caption, so only the
            // profile caption differs from the mode name.
            submit.Text = profile ? "Salvar perfil" : mode;
            message.Text = "";
        }

        public void Closing(object sender, FormClosingEventArgs e)
        {
            // Only closing by the user is blocked. Submit clears busy itself before calling
            // form.Close after a successful sign-in.
            if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// As an async void event handler it catches every exception itself, because nothing above
        /// it could observe a failure.
        /// </summary>
        public async void Submit(object sender, EventArgs e)
        {
            if (busy)
            {
                return;
            }

            string mode = modes.SelectedItem as string;
            // Signing out makes no request: it clears the account locally and refills the options
            // for the signed-out state.
            if (mode == "Sair")
            {
                owner.SetAccount(null, 0);
                FillOptions();
                message.Text = "Você saiu da conta.";
                return;
            }

            string address = email.Text.Trim();
            string password = pass.Text;
            // && binds tighter than ||, so an empty address always fails. A password is also
            // required in every mode except recovery and profile.
            if (address.Length == 0 || mode != "Recuperar senha" && mode != "Perfil" && password.Length == 0)
            {
                message.Text = "Preencha os campos.";
                return;
            }

            // Sign-up checks the password itself, and a password change checks the new one. For
            // example, a 7-character new password is rejected before any request.
            if (mode == "Criar conta" && password.Length < 8 || mode == "Alterar senha" && next.Text.Length < 8)
            {
                message.Text = "Use pelo menos oito caracteres na nova senha.";
                return;
            }

            busy = true;
            flow.Enabled = false;
            message.Text = "Aguarde…";

            try
            {
                // Empty fields are sent as deleteAttribute entries instead of empty strings. For
                // example, a blank name with a photo link gives deleteAttribute ["DISPLAY_NAME"]
                // plus photoUrl.
                if (mode == "Perfil")
                {
                    Dictionary<string, object> request = new Dictionary<string, object>();
                    request.Add("idToken", owner.accountToken);
                    request.Add("returnSecureToken", false);
                    List<string> removed = new List<string>();
                    string name = profileName.Text.Trim();
                    string link = photo.Text.Trim();
                    Uri uri;
                    // This is the same address rule as ShowAvatar, except that an empty link is
                    // allowed and means the photo is removed. The thrown message is shown by the
                    // catch below.
                    if (link != "" && (!Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo != ""))
                    {
                        throw new ArgumentException("Informe um endereço HTTPS para a foto.");
                    }

                    if (name == "")
                    {
                        removed.Add("DISPLAY_NAME");
                    }
                    else
                    {
                        request["displayName"] = name;
                    }

                    if (link == "")
                    {
                        removed.Add("PHOTO_URL");
                    }
                    else
                    {
                        request["photoUrl"] = link;
                    }

                    request["deleteAttribute"] = removed;
                    await IdentityRequest("update", request);
                    // The owner's profile fields change only after the update request succeeds.
                    owner.accountName = name;
                    owner.accountPhoto = link;
                    ShowAvatar(link);
                    message.Text = "Perfil salvo.";
                }
                else if (mode == "Recuperar senha")
                {
                    await IdentityRequest("sendOobCode", new { requestType = "PASSWORD_RESET", email = address });
                    modes.SelectedItem = "Entrar";
                    message.Text = "Se houver uma conta, você receberá um link para redefinir a senha.";
                }
                else
                {
                    // Sign-in, sign-up, e-mail change and password change all first authenticate
                    // with the entered password to get a fresh idToken. They then look up the user
                    // record to check whether the address is verified.
                    Dictionary<string, object> signIn = await IdentityRequest(mode == "Criar conta" ? "signUp" : "signInWithPassword",
                        new { email = address, password = password, returnSecureToken = true });
                    string token = (string)signIn["idToken"];
                    Dictionary<string, object> lookup = await IdentityRequest("lookup", new { idToken = token });
                    ArrayList users = (ArrayList)lookup["users"];
                    Dictionary<string, object> user = (Dictionary<string, object>)users[0];

                    // A missing or false emailVerified sends a verification link and stops there,
                    // whatever the mode, so nothing else happens until the address is confirmed.
                    if (!user.ContainsKey("emailVerified") || !Convert.ToBoolean(user["emailVerified"]))
                    {
                        await IdentityRequest("sendOobCode", new { requestType = "VERIFY_EMAIL", idToken = token });
                        modes.SelectedItem = "Entrar";
                        message.Text = "Confirme o e-mail pelo link enviado e entre novamente.";
                    }
                    else if (mode == "Trocar e-mail")
                    {
                        await IdentityRequest("sendOobCode", new { requestType = "VERIFY_AND_CHANGE_EMAIL", idToken = token, newEmail = next.Text.Trim() });
                        modes.SelectedItem = "Perfil";
                        message.Text = "Confirme a alteração pelo link enviado ao novo endereço.";
                    }
                    else if (mode == "Alterar senha")
                    {
                        await IdentityRequest("update", new { idToken = token, password = next.Text, returnSecureToken = true });
                        // After a password change the local session is cleared and the user must
                        // sign in again with the new password.
                        owner.SetAccount(null, 0);
                        FillOptions();
                        message.Text = "Senha alterada. Entre com a nova senha.";
                    }
                    else
                    {
                        owner.accountToken = token;
                        // The token, plan, name and photo are stored before SetAccount receives
                        // the address and the expiresIn value. For example, a reply of "3600"
                        // converts to 3600.
                        owner.accountPro = IsProAccount(token);
                        owner.accountName = user.ContainsKey("displayName") ? Convert.ToString(user["displayName"]) : "";
                        owner.accountPhoto = user.ContainsKey("photoUrl") ? Convert.ToString(user["photoUrl"]) : "";
                        owner.SetAccount((string)user["email"], Convert.ToInt32(signIn["expiresIn"]));
                        // busy is cleared before Close, because Closing would otherwise cancel
                        // this close.
                        busy = false;
                        form.Close();
                    }
                }
            }
            catch (Exception error)
            {
                // The form may already be disposed, for instance after the Close above, so its
                // controls are touched only while it still exists.
                if (!form.IsDisposed)
                {
                    message.Text = error.Message;
                }
            }
            finally
            {
                busy = false;
                if (!form.IsDisposed)
                {
                    // Both password boxes are cleared after every attempt, whether it succeeded or
                    // failed.
                    flow.Enabled = true;
                    pass.Clear();
                    next.Clear();
                }
            }
        }
    }

    private sealed class WidgetOptions
    {
        public Studio owner;
        public FlowLayoutPanel choices;
        public CheckBox clock;
        public CheckBox calendar;
        public Timer tick;

        /// <summary>
        /// Copies both check boxes into the owner, saves each one under its own view key, and then
        /// reconfigures the date widget and the compact view. Either check box handler runs the
        /// whole method, so a change to one also saves the other.
        /// </summary>
        public void Apply()
        {
            owner.showClock = clock.Checked;
            owner.showCalendar = calendar.Checked;
            SaveView("WidgetHora", owner.showClock);
            SaveView("WidgetCalendario", owner.showCalendar);
            owner.mainDates.Configure(owner.showClock, owner.showCalendar);
            owner.RefreshCompact();
        }

        public void ClockChanged(object sender, EventArgs e)
        {
            Apply();
        }

        public void CalendarChanged(object sender, EventArgs e)
        {
            Apply();
        }

        public void ToggleChoices(object sender, EventArgs e)
        {
            choices.Visible = !choices.Visible;
        }

        public void Closed(object sender, FormClosedEventArgs e)
        {
            // The timer is disposed when the options form closes so it does not keep ticking.
            tick.Dispose();
        }
    }

    private sealed partial class WidgetMenu
    {
        public Studio owner;
        public Button plus;
        public ContextMenuStrip menu;

        public void PlusDisposed(object sender, EventArgs e)
        {
            // The context menu is disposed together with the plus button it belongs to.
            menu.Dispose();
        }

        /// <summary>
        /// The menu is rebuilt every time it opens. Disposing a ToolStripItem removes it from the
        /// Items collection, so this loop empties the menu.
        /// </summary>
        public void MenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = false;
            while (menu.Items.Count > 0)
            {
                menu.Items[0].Dispose();
            }

            // Item i maps to (WidgetType)i, so the order of widgetNames must match the enum
            // values. An item is disabled when any placement already has that type.
            for (int i = 0; i < widgetNames.Length; i++)
            {
                // Each item gets its own WidgetChoice, so its Matches and Choose handlers keep the
                // item's own type.
                WidgetChoice choice = new WidgetChoice();
                choice.Menu = this;
                choice.Type = (WidgetType)i;
                ToolStripItem item = menu.Items.Add(widgetNames[i]);
                item.Enabled = !owner.placements.Exists(choice.Matches);
                item.Click += choice.Choose;
            }
        }

        public void PlusClick(object sender, EventArgs e)
        {
            // The menu opens at the button's bottom-left corner.
            menu.Show(plus, new Point(0, plus.Height));
        }

        internal sealed partial class WidgetChoice
        {
            public WidgetMenu Menu;
            public WidgetType Type;

            public bool Matches(WidgetPlacement w)
            {
                return w.Type == Type;
            }

            public void Choose(object sender, EventArgs e)
            {
                // A new WidgetBoardScope for the owner is built on each click and given the chosen
                // type. Adding the widget is then left to WidgetAddition.AddWidget.
                new WidgetBoardScope.WidgetAddition { scope = new WidgetBoardScope { owner = Menu.owner }, type = Type }.AddWidget(sender, e);
            }
        }
    }
}
