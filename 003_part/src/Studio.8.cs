using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class Studio : Form
{
    /// <summary>
    /// Fire-and-forget close: network and IO failures are swallowed so closing never reports an
    /// error, but any other exception escapes an async void method.
    /// </summary>
    private async void closeChroma(string uri)
    {
        try
        {
            await LocalJson(uri, "DELETE", null);
        }
        catch (WebException)
        {
        }
        catch (IOException)
        {
        }
    }

    private async Task connect(ComboBox list, Label status)
    {
        try
        {
            list.Enabled = false;
            status.Text = "Procurando o Razer Chroma...";
            var servers = await razerServerUris();
            if (servers.Length == 0)
                throw new IOException("O Razer Chroma não está respondendo. Abra o Razer Synapse e a aba Chroma.");

            chromaUri = servers[0];
            status.Text = "Verificando os dispositivos compatíveis...";
            var targets = await chromaTargets();
            cue = new CueLights();
            foreach (var device in await cue.Connect())
            {
                var d = device;
                painters.Add(c =>
                {
                    cue.Apply(d, c);
                    return Task.FromResult(0);
                });
            }
            foreach (var device in aura.Enumerate(0))
            {
                var dev = device;
                painters.Add(c =>
                {
                    aura.SwitchMode();
                    // Packs the colour as 0x00BBGGRR, red in the low byte; for example pure red
                    // (255,0,0) becomes 255 and pure blue becomes 16711680.
                    foreach (var light in dev.Lights) light.Color = c.R | (c.G << 8) | (c.B << 16);
                    dev.Apply();
                    return Task.FromResult(0);
                });
            }
            list.Items.Add("Sincronização unificada (recomendado)");
            list.Items.AddRange(targets.ToArray());
            list.Items.Add("Calibrar luzes do cue (Ctrl+Alt+F1)");
            var gameLink = await GameLink.InstalledUri();
            if (gameLink != null) list.Items.Add("Jogos: Elite Dangerous / MSFS");
            // The unified-sync entry is always added first, so a count of one means no device or
            // extra option was listed.
            if (list.Items.Count == 1)
                throw new IOException("Nenhum dispositivo compatível foi encontrado.");

            list.SelectedIndex = 0;
            // Guards against overlapping ticks: a slow heartbeat request makes the next 5-second
            // tick return early instead of stacking PUT calls.
            var busy = false;
            heartbeat = new System.Windows.Forms.Timer();
            heartbeat.Interval = 5000;
            heartbeat.Tick += async (sender, args) =>
            {
                if (busy || chromaUri == null) return;
                busy = true;
                try
                {
                    await LocalJson(chromaUri + "/heartbeat", "PUT", "{}");
                }
                catch (Exception)
                {
                    // The first failed heartbeat stops the timer, so the session is not retried
                    // until the user connects again.
                    if (heartbeat != null) heartbeat.Stop();
                    status.Text = "Razer Chroma desconectado. Busque novamente.";
                }
                finally
                {
                    busy = false;
                }
            };
            foreach (var target in targets)
            {
                // Copied into a local per iteration so each painter lambda keeps its own route.
                string route = "chromalink/" + target.ToLowerInvariant();
                painters.Add(async c =>
                {
                    var result = json.Deserialize<Dictionary<string, object>>(await LocalJson(chromaUri + "/" + route, "PUT", json.Serialize(new { effect = "CHROMA_STATIC", param = new { color = c.R | (c.G << 8) | (c.B << 16) } })));
                    // A reply without a "result" key, or with a nonzero one, counts as a rejected
                    // colour.
                    if (!result.ContainsKey("result") || Convert.ToInt32(result["result"]) != 0)
                        throw new IOException("O Chroma não aceitou a cor.");
                });
            }
            foreach (var target in new[] { "keyboard", "mouse" })
            {
                string id = target;
                painters.Add(c => PaintTarget(id, c, false, null));
            }
            heartbeat.Start();
            status.Text = "Chroma + sync + cue conectados · " + razerPpi.ToString("0.0") + " in por mesa";
        }
        catch (Exception error)
        {
            // Every failure, including the thrown Portuguese messages, ends up only as status
            // text; the list stays disabled.
            status.Text = error.Message;
        }
    }
}
