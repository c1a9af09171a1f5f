/*
 * Drives the update check and package download, the account dialog, token parsing and the USB
 * screen session against a local update and account service. Release tells that service which
 * version and hash to offer, and its reply lists the package hash. Modal dialogs are answered by
 * handlers that StudioHost.Answer registers before the click that opens them. Settings are reset
 * before most tests, and the offered release is put back to 0.15.2 afterwards so the next test
 * starts from the same offer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>Updates, the account and the USB screen, against the update/account stand-in (stubs/services/updates.py).</summary>
public class OptionsServicesTests
{
    /// <summary>
    /// A full 64-digit hex hash used as the package hash in the offer rows. A 10-digit prefix of it
    /// is one of the refused rows.
    /// </summary>
    const string Sha = "20919cd1f9550ef539a432a05e577b9f3ea6438a5c7af02e2bf94413a6313c36";

    /// <summary>
    /// POSTs the JSON to the service's admin endpoint and returns its reply.
    /// </summary>
    static string Release(string json) { return IntegrationsTests.Send("https://studio-updates.example/__admin/release", "POST", json); }

    /// <summary>Clicks "Baixar atualização", saves to path in the save dialog and answers the message box.</summary>
    static string[] Download(Button download, string path)
    {
        string[] shown = null;
        // Both handlers must be registered before the click, because the save dialog and the
        // message box are modal and block until they are answered.
        StudioHost.Answer(f => f.Text == "Save As", dialog =>
        {
            StudioHost.Find<ComboBox>(dialog, c => c.Text.EndsWith(".zip")).Text = path;
            StudioHost.Button(dialog, "Save").PerformClick();
        });
        StudioHost.Answer(f => f.Text == "Atualização pronta" || f.Text == "Falha ao baixar atualização", box =>
        {
            // The message box body is read from the private field that holds its text.
            shown = new[] { box.Text, (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box) };
            box.Close();
        });
        download.PerformClick();
        // Waits up to 30 seconds, since the download and the hash check both happen before the
        // message box appears.
        Assert.True(StudioHost.Until(() => shown != null, 30000));
        return shown;
    }

    [Fact]
    public void CheckAnnouncesANewerVersionAndOnlyAMatchingPackageIsSaved()
    {
        StudioHost.ResetSettings();
        Release("{\"version\":\"0.15.2\",\"corrupt\":false}");
        string folder = Directory.CreateDirectory(Path.Combine(StudioHost.State, "update-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            using (Form studio = StudioHost.Start())
            {
                StudioHost.Button(studio, "Opções").PerformClick();
                var status = StudioHost.Get<Label>(studio, "updateStatus");
                var download = StudioHost.Get<Button>(studio, "downloadUpdate");
                Func<string, bool> check = text =>
                {
                    StudioHost.Button(studio, "Verificar agora").PerformClick();
                    return StudioHost.Until(() => status.Text == text);
                };
                string offered = Release("{\"version\":\"0.15.10\"}");
                // 0.15.10 is offered as newer than 0.15.2, which only holds if versions are
                // compared number by number (10 > 2), not as text.
                Assert.True(check("Atualização disponível: 0.15.10"));
                Assert.True(download.Visible);

                string good = Path.Combine(folder, "good.zip");
                Assert.Equal("Atualização pronta", Download(download, good)[0]);
                // The saved file's SHA-256, in lower-case hex, must appear in the service's reply,
                // which ties the package on disk to the offer.
                using (var sha = SHA256.Create()) Assert.Contains(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(good))).Replace("-", "").ToLowerInvariant(), offered);

                // A corrupt package fails the hash check. No file matching bad.zip remains, and
                // the pattern also covers files with an extra suffix.
                Release("{\"corrupt\":true}");
                Assert.Equal(new[] { "Falha ao baixar atualização", "A verificação de segurança do pacote falhou." }, Download(download, Path.Combine(folder, "bad.zip")));
                Assert.True(StudioHost.Until(() => Directory.GetFiles(folder, "bad.zip*").Length == 0));

                Release("{\"version\":\"0.15.2\",\"corrupt\":false}");
                // Offering the same version again hides the download button.
                Assert.True(check("O Pulse está atualizado · 0.15.2"));
                Assert.False(download.Visible);
            }
        }
        finally { Release("{\"version\":\"0.15.2\",\"corrupt\":false}"); }
    }

    [Theory]
    [InlineData("0.15.10", Sha, null, "Pulse1993-0.15.10-Windows-x64.zip", true)]
    [InlineData("0.15.2", Sha, null, "Pulse1993-0.15.2-Windows-x64.zip", false)]
    [InlineData("0.15.10", Sha, "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789", "Pulse1993-0.15.10-x64.msi", true)]
    [InlineData("0.15", Sha, null, null, false)]
    [InlineData("0.15.2.1", Sha, null, null, false)]
    [InlineData("0.15.02", Sha, null, null, false)]
    [InlineData("0.15.10", "20919cd1f9", null, null, false)]
    [InlineData("0.15.10", Sha, "not a hash", null, false)]
    public void ReleaseIsTakenOnlyFromAValidOffer(string version, string sha, string installer, string file, bool newer)
    {
        // The anonymous object includes installerSha256 only when a row gives one.
        string json = new JavaScriptSerializer().Serialize(installer == null ? (object)new { version, sha256 = sha } : new { version, sha256 = sha, installerSha256 = installer });
        Type type = typeof(Studio).GetNestedType("PulseRelease", BindingFlags.NonPublic);
        // Each refused row must make Parse throw InvalidDataException.
        if (file == null) { Assert.Throws<InvalidDataException>(() => StudioHost.Call(type, "Parse", json)); return; }
        object release = StudioHost.Call(type, "Parse", json);
        Assert.Equal(file, StudioHost.Get<string>(release, "FileName"));
        Assert.Equal(installer ?? sha, StudioHost.Get<string>(release, "Hash"));
        Assert.Equal(newer, (bool)StudioHost.Call(typeof(Studio), "IsNewer", release));
    }

    [Fact]
    public void AccountDialogCreatesSignsInEditsTheProfileAndSignsOut()
    {
        StudioHost.ResetSettings();
        string email = "t" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@exemplo.com";
        var seen = new List<string>();
        using (Form studio = StudioHost.Start())
        {
            Button account = StudioHost.Get<Button>(studio, "accountButton");
            // The async handler records each reply with the account button's caption. Exceptions
            // are stored in seen, so the final assertion shows them. Closing the dialog in finally
            // lets the account button's click return.
            StudioHost.Answer(f => f.Text == "Conta Pulse 1993", async dialog =>
            {
                try
                {
                    var modes = StudioHost.Find<ComboBox>(dialog, c => true);
                    var flow = dialog.Controls[0];
                    var boxes = flow.Controls.OfType<TextBox>().ToArray();
                    var message = flow.Controls.OfType<Label>().Last();
                    Func<int, string, string, Task> send = async (mode, mail, password) =>
                    {
                        // Mode indexes as used here: 0 signs in, 1 creates an account, 2 signs out
                        // and 4 edits the profile.
                        modes.SelectedIndex = mode;
                        boxes[0].Text = mail;
                        boxes[1].Text = password;
                        message.Text = "";
                        ((Button)dialog.AcceptButton).PerformClick();
                        // Polls every 20 ms, up to 500 times (about 10 s), for the dialog's reply.
                        for (int wait = 0; message.Text == "" && wait < 500; wait++) await Task.Delay(20);
                        seen.Add(message.Text + " | " + account.Text);
                    };
                    // In order: a missing e-mail is refused, the account is created, the user
                    // signs out, a wrong password is refused and then the correct one signs in.
                    await send(1, "", "segredo1");
                    await send(1, email, "segredo1");
                    await send(2, "", "");
                    await send(0, email, "errada99");
                    await send(0, email, "segredo1");
                    // After signing in, the mode picker shows the profile entry, and a name typed
                    // in the fourth box is saved as the account name.
                    seen.Add((string)modes.SelectedItem);
                    boxes[3].Text = "Ana";
                    await send(4, "", "");
                    seen.Add(StudioHost.Get<string>(studio, "accountName"));
                    await send(2, "", "");
                }
                catch (Exception e) { seen.Add(e.ToString()); }
                finally { dialog.Close(); }
            });
            account.PerformClick();
        }
        Assert.Equal(new[] {
            "Informe o e-mail. | Entrar", "Conta criada. | Minha conta", "Sessão encerrada. | Entrar",
            "E-mail ou senha incorretos. | Entrar", "Conectado. | Minha conta", "Perfil",
            "Perfil atualizado. | Minha conta", "Ana", "Sessão encerrada. | Entrar" }, seen);
    }

    [Theory]
    [InlineData(1, "Entrar")]
    [InlineData(3600, "Minha conta")]
    public void AnExpiredSessionIsSignedOutWhenTheDialogOpens(int seconds, string button)
    {
        StudioHost.ResetSettings();
        using (Form studio = StudioHost.Start())
        {
            // Sets a session that lasts the given number of seconds with a token made of three
            // dot-separated parts.
            StudioHost.Call(studio, "SetAccount", "ana@exemplo.com", seconds);
            StudioHost.Set(studio, "accountToken", "h.e.s");
            // After 1.1 s the one-second session has expired, so opening the dialog signs it out
            // and clears the token. The one-hour session stays signed in.
            Thread.Sleep(1100);
            StudioHost.Answer(f => f.Text == "Conta Pulse 1993", dialog => dialog.Close());
            StudioHost.Call(studio, "OpenPulseAccount");
            Assert.Equal(button, StudioHost.Get<Button>(studio, "accountButton").Text);
            Assert.Equal(seconds > 1, StudioHost.Get<string>(studio, "accountToken") != null);
        }
    }

    [Theory]
    [InlineData("{\"plan\":\"pro\"}", null, true)]
    [InlineData("{\"plan\":\"pro\",\"n\":\"~~~?\"}", null, true)]
    [InlineData("{\"plan\":\"free\"}", null, false)]
    [InlineData("not json", null, false)]
    [InlineData(null, "no-payload", false)]
    [InlineData(null, "h.%%%%.s", false)]
    public void ProIsReadFromTheTokensPlanClaim(string claims, string token, bool pro)
    {
        // Builds a token whose middle part is the claims in base64url: padding trimmed, '+' to '-'
        // and '/' to '_'. Rows with a token already given use it as it is.
        token = token ?? "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";
        // Only a plan claim of "pro" counts as pro, even with another odd claim present. Invalid
        // JSON, a token with no payload part and a payload that is not base64 all give false.
        Assert.Equal(pro, (bool)StudioHost.Call(typeof(Studio), "IsProAccount", token));
    }

    static object UsbSession(Form studio)
    {
        Button button = StudioHost.Button(studio, "Ativar tela USB");
        // Reads the button's private Click handler list to find the session object that handles
        // the click. First throws if no such handler is subscribed.
        object key = typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        var events = (EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(button);
        return events[key].GetInvocationList().Select(d => d.Target).First(t => t != null && t.GetType().Name == "UsbScreenSession");
    }

    [Fact]
    public void UsbScreenTriesThePanelBacksOffAndStops()
    {
        StudioHost.ResetSettings();
        using (Form studio = StudioHost.Start())
        {
            StudioHost.Button(studio, "Opções").PerformClick();
            Button button = StudioHost.Button(studio, "Ativar tela USB");
            var status = StudioHost.Get<Label>(UsbSession(studio), "status");
            button.PerformClick();
            // With no panel connected, the first try fails and the status shows a 1-second retry.
            Assert.True(StudioHost.Until(() => status.Text == "Reconectando em 1 s · Tela USB TURZX não encontrada."));
            Assert.Equal("Parar espelhamento", button.Text);
            // The session's own timer tries again after the first delay.
            Assert.True(StudioHost.Until(() => status.Text.StartsWith("Reconectando em 2 s"), 5000));
            button.PerformClick();
            Assert.True(StudioHost.Until(() => button.Enabled && button.Text == "Ativar tela USB"));
            // Pumps past the next retry time, so a late retry would have overwritten the stopped
            // status.
            StudioHost.Pump(2500);
            Assert.Equal("Espelhamento parado.", status.Text);
        }
    }

    [Fact]
    public void UsbRetriesWaitOneTwoFourThenEightSecondsAndStartOverOnEachStart()
    {
        using (Form studio = StudioHost.Create())
        {
            object session = UsbSession(studio);
            // Stops the session's timer, so only the calls below drive its retries.
            StudioHost.Get<System.Windows.Forms.Timer>(session, "tick").Stop();
            var status = StudioHost.Get<Label>(session, "status");
            StudioHost.Call(session, "OnToggle", null, EventArgs.Empty);
            Assert.True(StudioHost.Until(() => status.Text.StartsWith("Reconectando")));
            var shown = new List<string> { status.Text };
            // Each round calls SendFrameAsync twice: once before the deadline, then again after
            // retryAt is set to 0 to force a try. The delay doubles from 1 s and stops at 8 s.
            for (int i = 0; i < 4; i++)
            {
                // The first call comes before the deadline and tries nothing.
                StudioHost.Wait(StudioHost.Call(session, "SendFrameAsync"));
                StudioHost.Set(session, "retryAt", 0L);
                StudioHost.Wait(StudioHost.Call(session, "SendFrameAsync"));
                shown.Add(status.Text);
            }
            StudioHost.Call(session, "OnToggle", null, EventArgs.Empty);
            // Stopping and starting again resets the delay to 1 second, and the last toggle stops
            // the session.
            StudioHost.Call(session, "OnToggle", null, EventArgs.Empty);
            Assert.True(StudioHost.Until(() => status.Text.StartsWith("Reconectando")));
            shown.Add(status.Text);
            StudioHost.Call(session, "OnToggle", null, EventArgs.Empty);
            Assert.Equal(new[] { 1, 2, 4, 8, 8, 1 }.Select(delay => "Reconectando em " + delay + " s · Tela USB TURZX não encontrada."), shown);
        }
    }
}
