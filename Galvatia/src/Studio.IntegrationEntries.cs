/*
 * Wraps each discovered lighting integration in a small entry object whose Apply(Color) paints
 * that device through the owning Studio. Every entry reaches the Studio and its status label
 * through a shared IntegrationScope. ChromaSession keeps the Chroma REST session alive with timed
 * heartbeat PUTs, and CloseChroma ends it with a DELETE.
 */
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
    /// Runs fire-and-forget; web and IO failures are swallowed, so closing a session that has
    /// already gone away causes no error.
    /// </summary>
    private async void CloseChroma(string uri)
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
    private sealed class IntegrationScope
    {
        public Label status;
        public Studio owner;
    }

    private sealed class CueEntry
    {
        public IntegrationScope scope;
        public CueLights.Device device;

        public Task Apply(Color c)
        {
            scope.owner.cue.Apply(device, c, null);
            // Paints synchronously and returns an already-completed task, so all entry types can
            // be awaited the same way.
            return Task.FromResult(0);
        }
    }

    private sealed class AuraEntry
    {
        public IntegrationScope scope;
        public object device;

        public Task Apply(Color c)
        {
            ((dynamic)scope.owner.aura).SwitchMode();
            // Color is packed with red in the low byte, then green, then blue; for example R=255,
            // G=128, B=0 gives 255 | 32768 | 0 = 33023 (0x0080FF).
            foreach (var light in ((dynamic)device).Lights) light.Color = c.R | (c.G << 8) | (c.B << 16);
            ((dynamic)device).Apply();
            return Task.FromResult(0);
        }
    }

    private sealed class ChromaSession
    {
        public IntegrationScope scope;
        // Guards against overlapping ticks: a slow heartbeat request makes the next tick return
        // early instead of stacking PUT calls.
        public bool busy;

        public async void OnHeartbeat(object sender, EventArgs args)
        {
            Studio studio = scope.owner;
            // A tick is skipped while the previous request is still in flight, or when no session
            // URI is set.
            if (busy || studio.chromaUri == null) return;
            busy = true;
            try
            {
                await LocalJson(studio.chromaUri + "/heartbeat", "PUT", "{}");
            }
            catch (Exception)
            {
                // Any failure stops the heartbeat timer so no further ticks fire, and the status
                // label asks the user to scan again.
                if (studio.heartbeat != null) studio.heartbeat.Stop();
                scope.status.Text = "Razer Chroma desconectado. Busque novamente.";
            }
            finally
            {
                busy = false;
            }
        }
    }

    private sealed class ChromaGroup
    {
        public ChromaSession session;
        public IntegrationScope scope;
        public string route;

        public async Task Apply(Color c)
        {
            Studio studio = scope.owner;
            // Sends a static effect to the lowercased route, using the same byte packing as the
            // Aura entry, and parses the JSON reply into a dictionary.
            var result = studio.json.Deserialize<Dictionary<string, object>>(await LocalJson(studio.chromaUri + "/chromalink/" + route.ToLowerInvariant(), "PUT", studio.json.Serialize(new { effect = "CHROMA_STATIC", param = new { color = c.R | (c.G << 8) | (c.B << 16) } })));
            // A reply without a result key, or with a nonzero result, is treated as a rejection
            // and raised to the caller as an IOException.
            if (!result.ContainsKey("result") || Convert.ToInt32(result["result"]) != 0)
                throw new IOException("O Chroma não aceitou a cor.");
        }
    }

    private sealed class LampEntry
    {
        public IntegrationScope scope;
        public string id;

        public Task Apply(Color c)
        {
            return scope.owner.PaintTarget(id, c, false, null);
        }
    }

    // The Chroma session request: the application's author and its description.
    private sealed class ChromaAuthor<TName, TContact>
    {
        public ChromaAuthor(TName name, TContact contact) { this.name = name; this.contact = contact; }
        public TName name { get; private set; }
        public TContact contact { get; private set; }
    }

    /// <summary>
    /// The lowercase property names become the JSON field names when the request is serialized, for
    /// example device_supported.
    /// </summary>
    private sealed class ChromaApplication<TTitle, TDescription, TAuthor, TDevices, TCategory>
    {
        public ChromaApplication(TTitle title, TDescription description, TAuthor author, TDevices device_supported, TCategory category)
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
