using System;
using System.Drawing;
using System.IO;
using System.Linq;
using HidSharp;

internal static class KeyboardLighting
{
    const int Corsair = 0x1B1C, K55 = 0x1B3D;
    const string Missing = "Nenhum K55 RGB com interface USB de iluminação disponível.";
    static readonly object gate = new object();
    static HidStream stream;

    // The K55 RGB shows several HID interfaces; the lighting one sits on a vendor usage page
    // (0xFFxx) and has the largest output report. The keys' interface only has the LED report.
    public static object Find()
    {
        try
        {
            return DeviceList.Local.GetHidDevices(Corsair, K55, null, null)
                .Where(d => OutputLength(d) > 8)
                .OrderByDescending(d => VendorPage(d) ? 1 : 0).ThenByDescending(OutputLength)
                .FirstOrDefault();
        }
        catch (Exception) { return null; }
    }

    public static void Apply(Color color, bool frame, long? bands)
    {
        Color[] zones = new Color[3];
        for (int zone = 0; zone < 3; zone++) zones[zone] = bands.HasValue ? VuColors.Pixel(bands.Value, zone, 3) : color;
        lock (gate)
        {
            // Animation frames reuse the open interface; any other call looks for the keyboard
            // again, so a replugged K55 is picked up.
            if (!frame || stream == null) Open();
            try { stream.Write(Report(zones, stream.Device.GetMaxOutputReportLength())); }
            catch { Close(); throw; }
        }
    }

    // Zone colour command: report id 0, write 0x07, zone colours 0x28, zone count, then one RGB
    // triple per zone (left, centre, right), padded with zeros to the output report length.
    internal static byte[] Report(Color[] zones, int length)
    {
        byte[] report = new byte[Math.Max(length, 5 + zones.Length * 3)];
        report[1] = 0x07; report[2] = 0x28; report[3] = 0x00; report[4] = (byte)zones.Length;
        for (int i = 0; i < zones.Length; i++)
        {
            report[5 + i * 3] = zones[i].R; report[6 + i * 3] = zones[i].G; report[7 + i * 3] = zones[i].B;
        }
        return report;
    }

    // Software mode (write 0x07, control 0x04, software 0x02) so the firmware effect stops
    // overriding the colours sent.
    internal static byte[] SoftwareMode(int length)
    {
        byte[] report = new byte[Math.Max(length, 4)];
        report[1] = 0x07; report[2] = 0x04; report[3] = 0x02;
        return report;
    }

    static void Open()
    {
        Close();
        HidDevice device = Find() as HidDevice;
        if (device == null) throw new IOException(Missing);
        HidStream opened;
        if (!device.TryOpen(out opened)) throw new IOException("A interface de iluminação do K55 RGB está em uso ou sem permissão.");
        opened.WriteTimeout = 1000;
        stream = opened;
        try { stream.Write(SoftwareMode(device.GetMaxOutputReportLength())); }
        catch { Close(); throw; }
    }

    static void Close()
    {
        if (stream == null) return;
        try { stream.Dispose(); } catch (Exception) { }
        stream = null;
    }

    static int OutputLength(HidDevice device)
    {
        try { return device.GetMaxOutputReportLength(); } catch (Exception) { return 0; }
    }

    static bool VendorPage(HidDevice device)
    {
        try
        {
            byte[] raw = device.GetRawReportDescriptor();
            return raw.Length > 2 && raw[0] == 0x06 && raw[2] == 0xFF;
        }
        catch (Exception) { return false; }
    }
}
