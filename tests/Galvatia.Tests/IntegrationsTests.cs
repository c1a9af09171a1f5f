using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>The Integrations page against the Chroma stand-in (stubs/services/chroma.py, run by stubs/host.sh).</summary>
public class IntegrationsTests
{
    /// <summary>
    /// Deserialize into Dictionary&lt;string, object&gt; turns nested JSON objects into
    /// dictionaries and arrays into ArrayList, which is why the lookups below cast that way.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>A plain HTTP call; answers the body, or the status code of a refusal.</summary>
    internal static string Send(string url, string method, string json)
    {
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            try { return client.UploadString(url, method, json ?? ""); }
            catch (WebException e) when (e.Response != null) { return ((int)((HttpWebResponse)e.Response).StatusCode).ToString(); }
        }
    }

    /// <summary>
    /// Serializes the anonymous object's properties as the JSON body; a null sessionUri is sent as
    /// JSON null.
    /// </summary>
    static void Chroma(object options) { Send("http://127.0.0.1:54235/__admin", "POST", Json.Serialize(options)); }

    static Dictionary<string, object> LastSession()
    {
        var state = Json.Deserialize<Dictionary<string, object>>(StudioHost.Stub("chroma.json"));
        // The most recent session is taken to be the last entry of the sessions array.
        return (Dictionary<string, object>)((ArrayList)state["sessions"])[((ArrayList)state["sessions"]).Count - 1];
    }

    static string[] Names(ComboBox list) { return list.Items.Cast<object>().Select(item => item.ToString()).ToArray(); }

    [Fact]
    public void SearchListsTheSourcesPaintsTheChosenOneAndDisconnects()
    {
        StudioHost.ResetSettings();
        Chroma(new { down = false, sessionUri = (string)null });
        using (Form studio = StudioHost.Start())
        {
            StudioHost.Button(studio, "Integrações").PerformClick();
            Control page = StudioHost.Page(studio, "Integrações");
            var list = StudioHost.Find<ComboBox>(page, c => true);
            Label status = null;
            StudioHost.Button(page, "Buscar integrações").PerformClick();
            // status is assigned inside the lambda, so after the wait it holds the page label
            // whose text ends with "para controle.", and the later steps read that label.
            Assert.True(StudioHost.Until(() => (status = StudioHost.Find<Label>(page, l => l.Text.EndsWith("para controle."))) != null));
            Assert.Contains("Instalados · iCUE", status.Text);
            Assert.Contains("Corsair · K55 RGB", Names(list));
            Assert.Contains("Razer Chroma · Chromalink (grupo)", Names(list));
            Assert.Contains(Names(list), name => name.StartsWith("Windows · "));

            list.SelectedIndex = Array.IndexOf(Names(list), "Razer Chroma · Chromalink (grupo)");
            StudioHost.Button(page, "Aplicar cor").PerformClick();
            Assert.True(StudioHost.Until(() => status.Text == "Cor aplicada."));
            var groups = (Dictionary<string, object>)LastSession()["groups"];
            // The colour reaches the service as the rgb field of the chromalink/chromalink group
            // in the latest session.
            Assert.Equal("#68DFB8", ((Dictionary<string, object>)groups["chromalink/chromalink"])["rgb"]);

            StudioHost.Button(page, "Desconectar").PerformClick();
            Assert.Equal("Integração desconectada.", status.Text);
            // The session's state is polled until the service has recorded it as ended.
            Assert.True(StudioHost.Until(() => (string)LastSession()["state"] == "ended"));

            // With the service not answering, the rest is listed and the note says why.
            Chroma(new { down = true });
            try
            {
                // Clearing the note first makes the wait below see the new scan's text rather than
                // the earlier one, which also ended with "para controle.".
                status.Text = "";
                StudioHost.Button(page, "Buscar integrações").PerformClick();
                Assert.True(StudioHost.Until(() => status.Text.EndsWith("para controle.")));
                Assert.Contains("Razer Chroma · ", status.Text);
                // With the service down, no Razer entry is listed, yet the Corsair source still
                // is.
                Assert.DoesNotContain(Names(list), name => name.StartsWith("Razer"));
                Assert.Contains("Corsair · K55 RGB", Names(list));
            }
            finally { Chroma(new { down = false }); }
        }
    }

    static Task Scan(Form studio, ComboBox list, Label status)
    {
        // ScanIntegrations is called directly with the given controls and returns a Task, which
        // the callers block on through StudioHost.Wait.
        return (Task)StudioHost.Call(studio, "ScanIntegrations", list, status);
    }

    [Theory]
    [InlineData("http://localhost:{port}/chromasdk", true)]
    [InlineData("http://127.0.0.1:{port}/chromasdk/", true)]
    [InlineData("http://192.0.2.1:{port}/chromasdk", false)]
    [InlineData("https://localhost:{port}/chromasdk", false)]
    [InlineData("http://localhost:{port}/chromasdk/other", false)]
    public void ChromaSessionIsTakenOnlyAtAnHttpLoopbackChromasdkAddress(string template, bool taken)
    {
        Chroma(new { down = false, sessionUri = template });
        try
        {
            using (Form studio = StudioHost.Create())
            {
                var list = new ComboBox();
                var status = new Label();
                StudioHost.Wait(Scan(studio, list, status));
                // An accepted address lists Razer entries and creates the heartbeat timer; a
                // refused one adds the local-session note instead.
                Assert.Equal(taken, Names(list).Any(name => name.StartsWith("Razer Chroma")));
                Assert.Equal(!taken, status.Text.Contains("Razer Chroma · Sessão local indisponível."));
                Assert.Equal(taken, StudioHost.Get<Timer>(studio, "heartbeat") != null);
                // EndExternal is called before the form is disposed, whichever case ran.
                StudioHost.Call(studio, "EndExternal");
            }
        }
        finally { Chroma(new { sessionUri = (string)null }); }
    }

    [Fact]
    public void HeartbeatStopsOnItsFirstFailure()
    {
        Chroma(new { down = false, sessionUri = (string)null });
        using (Form studio = StudioHost.Create())
        {
            var status = new Label();
            StudioHost.Wait(Scan(studio, new ComboBox(), status));
            var heartbeat = StudioHost.Get<Timer>(studio, "heartbeat");
            // A 100 ms interval makes beats come quickly, and two recorded beats confirm the
            // session is live before it is ended.
            heartbeat.Interval = 100;
            int port = Convert.ToInt32(LastSession()["port"]);
            Assert.True(StudioHost.Until(() => Convert.ToInt32(LastSession()["heartbeats"]) >= 2));
            // The service ends the session on its own, as after a timeout.
            Send("http://127.0.0.1:" + port + "/chromasdk", "DELETE", null);
            Assert.True(StudioHost.Until(() => !heartbeat.Enabled));
            // The extra 600 ms of pumping leaves room for about six beats at 100 ms. Exactly one
            // 404 heartbeat in the log for this session's port then shows that no beat follows the
            // first failure.
            StudioHost.Pump(600);
            int refused = File.ReadAllLines(Path.Combine(StudioHost.State, "chroma-requests.log")).Count(line =>
                line.Contains("\"port\": " + port + ",") && line.Contains("/chromasdk/heartbeat") && line.Contains("\"status\": 404"));
            Assert.Equal(1, refused);
            Assert.Equal("Razer Chroma desconectado. Busque novamente.", status.Text);
            StudioHost.Call(studio, "EndExternal");
        }
    }

    [Theory]
    [InlineData(200, 4)]
    [InlineData(409, 4)]
    [InlineData(404, 1)]
    public void ForgetChromaGoesOnAfterTheFirstRouteOnlyOnSuccessOrConflict(int firstStatus, int tried)
    {
        // Binding port 0 lets the system pick a free port, which is released again so that
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var paths = new List<string>();
        Task.Run(() =>
        {
            try
            {
                // Each request is recorded as method and path and answered with firstStatus for
                // the first request and 404 after that. listener.Stop later makes GetContext
                // throw, and the catch absorbs this to end the loop.
                for (HttpListenerContext call; (call = listener.GetContext()) != null; call.Response.Close())
                    lock (paths) { paths.Add(call.Request.HttpMethod + " " + call.Request.Url.AbsolutePath); call.Response.StatusCode = paths.Count == 1 ? firstStatus : 404; }
            }
            catch (Exception) { }
        });
        using (Form studio = StudioHost.Create())
        {
            StudioHost.Call(studio, "ForgetChroma", "http://127.0.0.1:" + port + "/chromasdk");
            // The wait's result is not asserted. The extra 500 ms of pumping lets any unexpected
            // further request arrive, so the exact comparison below catches it.
            StudioHost.Until(() => { lock (paths) return paths.Count >= tried; }, 5000);
            StudioHost.Pump(500);
        }
        listener.Stop();
        // On 200 or 409, all four routes are sent in this order even though the later ones get
        // 404; on 404, only the first route is sent.
        var expected = new[] { "/remote/reconnect", "/razer/remote/reconnect", "/razer/remote/route", "/remote/route" }
            .Take(tried).Select(route => "DELETE /chromasdk" + route);
        // paths is shared with the listener task, so it is read under the same lock.
        lock (paths) Assert.Equal(expected, paths);
    }
}
