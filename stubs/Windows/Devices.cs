// Stand-in for Windows.Devices.Lights.LampArray and Windows.Devices.Enumeration.DeviceInformation /
// DeviceInformationCollection from the Windows Runtime. Only the members Galvatia uses.
// Devices and state live under $GALVATIA_STUBS (default /tmp/galvatia-stubs):
//   lamparray-devices.txt  (read, optional) one device a line "id|name|lampCount[|unavailable]";
//                          '#' lines are comments. Absent: one device
//                          "lamparray-1|Teclado LampArray (stand-in)|12". Present but empty: no device.
//   lamparray.txt          (written) one device a line "id|name|#RRGGBB,#RRGGBB,..." with the colour
//                          of each lamp, index 0 first; lamps never painted are #000000.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name) { Id = id; Name = name; }

        public string Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>Only the LampArray selector names devices here; any other selector finds none.</summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            // The filter is compared as an exact string with GetDeviceSelector's text, so any
            // other spelling of the same query finds no device here, whereas Windows evaluates the
            // filter as an AQS query.
            return new Operation<DeviceInformationCollection>(() => new DeviceInformationCollection(
                aqsFilter == Lights.LampArray.GetDeviceSelector()
                    ? Lights.LampStore.Devices().Select(d => new DeviceInformation(d.Id, d.Name)).ToList()
                    : new List<DeviceInformation>()));
        }
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        readonly List<DeviceInformation> items;
        internal DeviceInformationCollection(List<DeviceInformation> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public DeviceInformation this[int index] { get { return items[index]; } }
        public IEnumerator<DeviceInformation> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Windows.Devices.Lights
{
    public sealed class LampArray : IDisposable
    {
        readonly string id;
        bool disposed;

        LampArray(string id, int count) { this.id = id; LampCount = count; }

        public static string GetDeviceSelector()
        { return "System.Devices.InterfaceClassGuid:=\"{LampArray stand-in}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True"; }

        /// <summary>Completes with null for an id that names no LampArray device.</summary>
        public static IAsyncOperation<LampArray> FromIdAsync(string deviceId)
        {
            return new Operation<LampArray>(() =>
            {
                var device = LampStore.Devices().FirstOrDefault(d => d.Id == deviceId);
                return device == null ? null : new LampArray(device.Id, device.LampCount);
            });
        }

        public int LampCount { get; private set; }

        /// <summary>False when the device is marked unavailable or is gone from the device list.</summary>
        public bool IsAvailable
        {
            get { var d = LampStore.Devices().FirstOrDefault(x => x.Id == id); return d != null && d.Available; }
        }

        public void SetColor(Windows.UI.Color desiredColor)
        {
            Check();
            if (IsAvailable) LampStore.Paint(id, Enumerable.Range(0, LampCount).ToArray(), i => desiredColor);
        }

        public void SetColorsForIndices(Windows.UI.Color[] desiredColors, int[] lampIndexes)
        {
            Check();
            if (desiredColors == null || lampIndexes == null) throw new ArgumentNullException(desiredColors == null ? "desiredColors" : "lampIndexes");
            if (desiredColors.Length != lampIndexes.Length) throw new ArgumentException("The colour and index arrays differ in length.");
            if (lampIndexes.Any(i => i < 0 || i >= LampCount)) throw new ArgumentOutOfRangeException("lampIndexes");
            if (IsAvailable) LampStore.Paint(id, lampIndexes, i => desiredColors[i]);
        }

        public void Dispose() { disposed = true; }

        void Check() { if (disposed) throw new ObjectDisposedException("LampArray"); }
    }

    static class LampStore
    {
        internal sealed class Device { public string Id, Name; public int LampCount; public bool Available; }

        static readonly object gate = new object();

        static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GALVATIA_STUBS");
                return string.IsNullOrEmpty(dir) ? "/tmp/galvatia-stubs" : dir;
            }
        }

        public static List<Device> Devices()
        {
            string path = Path.Combine(Folder, "lamparray-devices.txt");
            if (!File.Exists(path))
                return new List<Device> { new Device { Id = "lamparray-1", Name = "Teclado LampArray (stand-in)", LampCount = 12, Available = true } };
            var list = new List<Device>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Trim().Split('|');
                int count;
                if (f.Length < 3 || f[0].StartsWith("#") || f[0].Length == 0 || !int.TryParse(f[2].Trim(), out count) || count < 1) continue;
                bool available = f.Length < 4 || !f[3].Trim().Equals("unavailable", StringComparison.OrdinalIgnoreCase);
                list.Add(new Device { Id = f[0].Trim(), Name = f[1].Trim(), LampCount = count, Available = available });
            }
            return list;
        }

        /// <summary>Sets lamps[indexes[k]] = color(k) for this device and rewrites the whole file.</summary>
        public static void Paint(string id, int[] indexes, Func<int, Windows.UI.Color> color)
        {
            lock (gate)
            {
                Device device = Devices().First(d => d.Id == id);
                string path = Path.Combine(Folder, "lamparray.txt");
                var lines = File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList() : new List<string>();
                int at = lines.FindIndex(l => l.StartsWith(id + "|", StringComparison.Ordinal));
                string[] lamps = Enumerable.Repeat("#000000", device.LampCount).ToArray();
                if (at >= 0)
                {
                    string[] old = lines[at].Substring(lines[at].LastIndexOf('|') + 1).Split(',');
                    for (int i = 0; i < lamps.Length && i < old.Length; i++) if (old[i].Length == 7) lamps[i] = old[i];
                }
                for (int k = 0; k < indexes.Length; k++)
                {
                    Windows.UI.Color c = color(k);
                    lamps[indexes[k]] = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
                }
                string entry = id + "|" + device.Name + "|" + string.Join(",", lamps);
                if (at >= 0) lines[at] = entry; else lines.Add(entry);
                Directory.CreateDirectory(Folder);
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllLines(temp, lines);
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
        }
    }
}
