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

    // The integration scan's closures: each list entry paints through one of them.
    private sealed class bo
    {
        public Label status;
        public Studio qz;
    }

    private sealed class bp
    {
        public bo ra;
        public CueLights.Device d;

        public Task rb(Color c)
        {
            ra.qz.cue.Apply(d, c, null);
            return Task.FromResult(0);
        }
    }

    private sealed class bq
    {
        public bo rc;
        public object dev;

        public Task rd(Color c)
        {
            ((dynamic)rc.qz.aura).SwitchMode();
            // Packs the colour as 0x00BBGGRR, red in the low byte; for example pure red
            // (255,0,0) becomes 255 and pure blue becomes 16711680.
            foreach (var light in ((dynamic)dev).Lights) light.Color = c.R | (c.G << 8) | (c.B << 16);
            ((dynamic)dev).Apply();
            return Task.FromResult(0);
        }
    }

    private sealed class br
    {
        public bo rf;
        // Guards against overlapping ticks: a slow heartbeat request makes the next tick return
        // early instead of stacking PUT calls.
        public bool busy;

        public async void rg(object sender, EventArgs args)
        {
            Studio studio = rf.qz;
            if (busy || studio.chromaUri == null) return;
            busy = true;
            try
            {
                await LocalJson(studio.chromaUri + "/heartbeat", "PUT", "{}");
            }
            catch (Exception)
            {
                // The first failed heartbeat stops the timer, so the session is not retried
                // until the user connects again.
                if (studio.heartbeat != null) studio.heartbeat.Stop();
                rf.status.Text = "Razer Chroma desconectado. Busque novamente.";
            }
            finally
            {
                busy = false;
            }
        }
    }

    private sealed class bs
    {
        public br rh;
        public bo ri;
        public string route;

        public async Task rj(Color c)
        {
            Studio studio = ri.qz;
            var result = studio.json.Deserialize<Dictionary<string, object>>(await LocalJson(studio.chromaUri + "/chromalink/" + route.ToLowerInvariant(), "PUT", studio.json.Serialize(new { effect = "CHROMA_STATIC", param = new { color = c.R | (c.G << 8) | (c.B << 16) } })));
            // A reply without a "result" key, or with a nonzero one, counts as a rejected
            // colour.
            if (!result.ContainsKey("result") || Convert.ToInt32(result["result"]) != 0)
                throw new IOException("O Chroma não aceitou a cor.");
        }
    }

    private sealed class bt
    {
        public bo rk;
        public string id;

        public Task rl(Color c)
        {
            return rk.qz.PaintTarget(id, c, false, null);
        }
    }

    // The Chroma session request: the application's author and its description.
    private sealed class bk<TName, TContact>
    {
        public bk(TName name, TContact contact) { this.name = name; this.contact = contact; }
        public TName name { get; private set; }
        public TContact contact { get; private set; }
    }

    private sealed class bl<TTitle, TDescription, TAuthor, TDevices, TCategory>
    {
        public bl(TTitle title, TDescription description, TAuthor author, TDevices device_supported, TCategory category)
        {
            this.title = title; this.description = description; this.author = author;
            this.device_supported = device_supported; this.category = category;
        }
        public TTitle title { get; private set; }
        public TDescription description { get; private set; }
        public TAuthor author { get; private set; }
        public TDevices device_supported { get; private set; }
        public TCategory category { get; private set; }
    }
}
