using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

// Corsair devices through the iCUE SDK v3 (shared mode). The SDK connects on first use; Close lowers
// this program's lighting layer below iCUE's own so iCUE's profile shows again, and the next Apply
// raises it back.
internal sealed class CueLights {
    /// <summary>
    /// Connect reports a failure to load this library with its name.
    /// </summary>
    const string Sdk = "CUESDK.x64_2019.dll";
    const int Shown = 128, Hidden = 0;

    public sealed class Device {
        public string model;
        public int count;
        /// <summary>
        /// Position in the SDK's device list at listing time; Apply checks the model there before
        /// using it.
        /// </summary>
        internal int index;
        internal int[] leds;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProtocolDetails {
        public IntPtr sdkVersion, serverVersion;
        public int sdkProtocolVersion, serverProtocolVersion;
        public byte breakingChanges;
    }

    // Leading part of CorsairDeviceInfo (channels and deviceId follow and are not read).
    [StructLayout(LayoutKind.Sequential)]
    struct DeviceInfo {
        public int type;
        public IntPtr model;
        public int physicalLayout, logicalLayout, capsMask, ledsCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LedPositions {
        public int numberOfLed;
        public IntPtr pLedPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LedPosition {
        public int ledId;
        public double top, left, height, width;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LedColor {
        public int ledId, r, g, b;
    }

    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] static extern ProtocolDetails CorsairPerformProtocolHandshake();
    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] static extern int CorsairGetLastError();
    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] static extern int CorsairGetDeviceCount();
    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr CorsairGetDeviceInfo(int deviceIndex);
    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr CorsairGetLedPositionsByDeviceIndex(int deviceIndex);
    /// <summary>
    /// The SDK returns a one-byte bool; the default marshalling would read four bytes.
    /// </summary>
    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)]
    static extern bool CorsairSetLedsColorsBufferByDeviceIndex(int deviceIndex, int size, [In] LedColor[] ledsColors);
    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)]
    static extern bool CorsairSetLedsColorsFlushBuffer();
    [DllImport(Sdk, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)]
    static extern bool CorsairSetLayerPriority(int priority);

    /// <summary>
    /// Serializes SDK calls; Devices runs on the thread pool, Apply and Close on the caller's
    /// thread.
    /// </summary>
    readonly object gate = new object();
    bool connected, hidden;

    public Task<List<Device>> Devices() {
        return Task.Run(() => {
            lock (gate) {
                Connect();
                int total = CorsairGetDeviceCount();
                Check(total >= 0);
                var found = new List<Device>();
                for (int i = 0; i < total; i++) {
                    IntPtr p = CorsairGetDeviceInfo(i);
                    if (p == IntPtr.Zero) continue;
                    DeviceInfo info = (DeviceInfo)Marshal.PtrToStructure(p, typeof(DeviceInfo));
                    // Only devices with bit 0 of capsMask set have their LEDs read; the rest are
                    // listed with count 0.
                    int[] leds = (info.capsMask & 1) != 0 ? Leds(i) : new int[0];
                    found.Add(new Device { model = Marshal.PtrToStringAnsi(info.model) ?? "", count = leds.Length, index = i, leds = leds });
                }
                return found;
            }
        });
    }

    public void Apply(Device device, Color color, long? bands) {
        if (device == null) throw new ArgumentNullException(nameof(device));
        lock (gate) {
            Connect();
            // A device kept from an earlier listing must still be the one at its index.
            IntPtr p = CorsairGetDeviceInfo(device.index);
            // Errors 1 and 3 mean the connection is lost: Check throws and clears connected, so
            // the next call handshakes again.
            if (p == IntPtr.Zero && (CorsairGetLastError() == 1 || CorsairGetLastError() == 3)) Check(false);
            if (p == IntPtr.Zero || Marshal.PtrToStringAnsi(((DeviceInfo)Marshal.PtrToStructure(p, typeof(DeviceInfo))).model) != device.model)
                throw new Exception("Dispositivo indisponível no iCUE.");
            // Nothing to paint, and the layer priority is left as it is.
            if (device.count == 0) return;
            var colors = new LedColor[device.count];
            for (int i = 0; i < colors.Length; i++) {
                Color c = bands.HasValue ? VuColors.Pixel(bands.Value, i, colors.Length) : color;
                colors[i] = new LedColor { ledId = device.leds[i], r = c.R, g = c.G, b = c.B };
            }
            // Raise this program's layer before writing so the colours show over iCUE's profile.
            if (hidden) { Check(CorsairSetLayerPriority(Shown)); hidden = false; }
            Check(CorsairSetLedsColorsBufferByDeviceIndex(device.index, colors.Length, colors));
            Check(CorsairSetLedsColorsFlushBuffer());
        }
    }

    public void Close() {
        lock (gate) {
            // hidden is true only after the SDK accepts the lower priority; a failed Close tries
            // again next time.
            if (!connected || hidden) return;
            // Never throws: a missing iCUE has nothing left to hand back.
            try { hidden = CorsairSetLayerPriority(Hidden); } catch (Exception) { }
        }
    }

    void Connect() {
        if (connected) return;
        ProtocolDetails details;
        try { details = CorsairPerformProtocolHandshake(); }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException) {
            throw new Exception("SDK do iCUE não encontrado (" + Sdk + "). Instale ou atualize o Corsair iCUE.");
        }
        // A zero server protocol version always throws, with the generic message when the last
        // error is 0.
        Check(details.serverProtocolVersion != 0);
        if (details.breakingChanges != 0) throw new Exception("Versão do iCUE incompatível com este programa.");
        connected = true;
        hidden = false;
    }

    // LED ids in position order, left to right and then top to bottom, so bands run across the device.
    static int[] Leds(int index) {
        IntPtr p = CorsairGetLedPositionsByDeviceIndex(index);
        if (p == IntPtr.Zero) return new int[0];
        LedPositions all = (LedPositions)Marshal.PtrToStructure(p, typeof(LedPositions));
        int size = Marshal.SizeOf(typeof(LedPosition));
        var leds = new List<LedPosition>();
        for (int i = 0; i < all.numberOfLed; i++)
            leds.Add((LedPosition)Marshal.PtrToStructure(new IntPtr(all.pLedPosition.ToInt64() + (long)i * size), typeof(LedPosition)));
        return leds.OrderBy(l => l.left).ThenBy(l => l.top).Select(l => l.ledId).ToArray();
    }

    void Check(bool ok) {
        // Read even on success: a call reporting ok with a nonzero last error still throws.
        int error = CorsairGetLastError();
        if (ok && error == 0) return;
        if (error == 1 || error == 3) connected = false;
        switch (error) {
            case 1: throw new Exception("O iCUE não está respondendo. Abra o iCUE e ative o SDK em Configurações.");
            case 2: throw new Exception("Outro programa está controlando as luzes do iCUE.");
            case 3: throw new Exception("A conexão com o iCUE não foi iniciada.");
            case 4: throw new Exception("Versão do iCUE incompatível com este programa.");
            case 5: throw new Exception("O iCUE recusou o pedido.");
            default: throw new Exception("O iCUE retornou o erro " + error + ".");
        }
    }
}
