/*
 * Finds RGB lighting that can be controlled through Corsair, ASUS Aura COM, the local Razer Chroma
 * REST service and Windows LampArray, and fills a combo box with entries whose Apply delegates
 * share one IntegrationScope. Each source is tried on its own, so a failure becomes a status note
 * instead of stopping the scan. The Shown handler starts sensor refresh, cooling and the sampling
 * timer before LampArray discovery, which rebuilds the lights list and its parallel catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Enumeration;
using Windows.Devices.Lights;
using Windows.Foundation;

internal partial class Studio : Form
{
	/// <summary>
	/// Runs one sampling pass per timer tick against its owner form.
	/// </summary>
	private sealed class Sampler
	{
		public bool sampling;

		public Studio owner;

		/// <summary>
		/// Async void tick handler that refreshes readings, polls, updates board RPM and redraws
		/// the compact view, strictly in that order.
		/// </summary>
		public async void OnTick(object sender, EventArgs e)
		{
			if (sampling)
			{
				return;
			}
			// Set before the first await, so ticks that arrive while a pass is still awaiting
			// return at once instead of overlapping it.
			sampling = true;
			try
			{
				owner.RefreshReadings();
				await owner.Poll(false);
				await owner.UpdateBoardRpm();
				owner.RefreshCompact();
			}
			finally
			{
				// Cleared in finally so that an exception thrown by one pass does not block every
				// later tick.
				sampling = false;
			}
		}
	}

	/// <summary>
	/// Rebuilds the integration list from scratch and writes one status line per vendor note,
	/// ending with the total entry count.
	/// </summary>
	private async Task ScanIntegrations(ComboBox list, Label status)
	{
		IntegrationScope scope = new IntegrationScope();
		scope.status = status;
		scope.owner = this;
		// Ends any running external session before the list loses the entries that reference it.
		EndExternal();
		list.Items.Clear();
		List<string> notes = new List<string>();
		// Runs the installed-software lookup on the thread pool so the UI thread stays free.
		string[] installed = await Task.Run(() => InstalledRgb());
		if (installed.Length > 0)
		{
			notes.Add("Instalados · " + string.Join(", ", installed));
		}
		if (ICueActive() || installed.Contains("iCUE"))
		{
			try
			{
				foreach (CueLights.Device device in await cue.Devices())
				{
					CueEntry entry = new CueEntry();
					entry.scope = scope;
					entry.device = device;
					list.Items.Add(new IntegratedLight
					{
						Name = "Corsair · " + entry.device.model,
						Apply = entry.Apply
					});
				}
			}
			catch (Exception ex)
			{
				notes.Add("Corsair · " + ex.Message);
			}
		}
		try
		{
			Type auraType = Type.GetTypeFromProgID("aura.sdk.1", false);
			if (auraType != null)
			{
				aura = Activator.CreateInstance(auraType);
				// Late-bound dynamic call into the COM object; each device is also kept in
				// auraDevices.
				foreach (object device in ((dynamic)aura).Enumerate(0))
				{
					AuraEntry capture = new AuraEntry();
					capture.scope = scope;
					capture.device = device;
					auraDevices.Add(capture.device);
					list.Items.Add(new IntegratedLight
					{
						Name = "ASUS Aura · " + ((dynamic)capture.device).Name,
						Apply = capture.Apply
					});
				}
			}
		}
		catch (Exception ex)
		{
			// GetBaseException reports the innermost message rather than a wrapper's.
			notes.Add("ASUS Aura · " + ex.GetBaseException().Message);
		}
		string endpoint = "http://127.0.0.1:54235/razer/chromasdk";
		bool chromaReady = false;
		try
		{
			// Any WebException here means the local Chroma service is not answering: Chroma is
			// skipped and the note says why.
			await LocalJson(endpoint, "GET", null);
			chromaReady = true;
		}
		catch (WebException ex)
		{
			notes.Add("Razer Chroma · " + ex.Message);
		}
		if (chromaReady)
		{
			try
			{
				ChromaSession session = new ChromaSession();
				session.scope = scope;
				string payload = json.Serialize(new ChromaApplication<string, string, ChromaAuthor<string, string>, string[], string>("Pulse 1993", "Iluminação", new ChromaAuthor<string, string>("Pulse 1993", "Pulse 1993"), chromaTypes, "application"));
				Dictionary<string, object> reply = json.Deserialize<Dictionary<string, object>>(await LocalJson(endpoint, "POST", payload));
				Uri uri;
				// The reply URI is accepted only if it is absolute http, loopback, and has the
				// path /chromasdk; anything else throws and falls to the catch below.
				if (!reply.ContainsKey("uri") || !Uri.TryCreate(Convert.ToString(reply["uri"]), UriKind.Absolute, out uri) || uri.Scheme != "http" || !uri.IsLoopback || uri.AbsolutePath.TrimEnd('/') != "/chromasdk")
				{
					throw new IOException("Sessão local indisponível.");
				}
				chromaUri = "http://127.0.0.1:" + uri.Port + "/chromasdk";
				foreach (string route in chromaTypes)
				{
					ChromaGroup group = new ChromaGroup();
					group.session = session;
					group.scope = scope;
					group.route = route;
					list.Items.Add(new IntegratedLight
					{
						Name = "Razer Chroma · " + group.route + " (grupo)",
						Apply = group.Apply
					});
				}
				session.busy = false;
				// Sends a heartbeat every 3000 ms through the session.
				heartbeat = new Timer
				{
					Interval = 3000
				};
				heartbeat.Tick += session.OnHeartbeat;
				heartbeat.Start();
			}
			catch (Exception ex)
			{
				notes.Add("Razer Chroma · " + ex.Message);
			}
		}
		try
		{
			foreach (DeviceInformation device in await ReadOperation(DeviceInformation.FindAllAsync(LampArray.GetDeviceSelector())))
			{
				LampEntry lamp = new LampEntry();
				lamp.scope = scope;
				lamp.id = "Lamp|" + device.Id;
				list.Items.Add(new IntegratedLight
				{
					Name = "Windows · " + device.Name,
					Apply = lamp.Apply
				});
			}
		}
		catch (Exception ex)
		{
			notes.Add("Windows · " + ex.Message);
		}
		if (list.Items.Count > 0)
		{
			list.SelectedIndex = 0;
		}
		notes.Add(list.Items.Count + " dispositivo(s) ou grupo(s) disponível(is) para controle.");
		scope.status.Text = string.Join(Environment.NewLine, notes);
	}

	private async void Studio_Shown(object sender, EventArgs e)
	{
		RefreshReadings();
		StartCooling();
		timer.Start();
		await DiscoverLighting();
	}

	/// <summary>
	/// Polls the WinRT operation every 35 ms until it leaves Started. GetResults then returns the
	/// result or surfaces the failure, and the operation is closed in every case.
	/// </summary>
	private static async Task<T> ReadOperation<T>(IAsyncOperation<T> op)
	{
		IAsyncInfo info = op;
		try
		{
			while (info.Status == AsyncStatus.Started)
			{
				await Task.Delay(35);
			}
			return op.GetResults();
		}
		finally
		{
			info.Close();
		}
	}

	private async Task DiscoverLighting()
	{
		// Guard against overlapping discoveries; the flag is reset in finally.
		if (searching)
		{
			return;
		}
		searching = true;
		try
		{
			try
			{
				DeviceInformationCollection found = await ReadOperation(DeviceInformation.FindAllAsync(LampArray.GetDeviceSelector()));
				lights.Items.Clear();
				catalog.Clear();
				if (found.Count > 0)
				{
					// With this entry at index 0, catalog item i appears at lights index i + 1.
					lights.Items.Add("Todos os dispositivos");
				}
				foreach (DeviceInformation item in found)
				{
					catalog.Add(item);
					lights.Items.Add(item.Name);
				}
				if (found.Count > 0)
				{
					lights.SelectedIndex = 0;
				}
				rgbStatus.Text = found.Count + " dispositivo(s) LampArray detectado(s).";
				// Each LampArray device also gets its own row in the lighting editor.
				await ReadDevices();
			}
			catch (Exception ex)
			{
				rgbStatus.Text = ex.Message;
			}
		}
		finally
		{
			searching = false;
		}
	}
}
