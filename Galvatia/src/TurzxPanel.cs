using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HidSharp;

internal sealed class TurzxPanel : IDisposable
{
    internal const int FrameWidth = 800, FrameHeight = 480;
    // Same header in every report; the pixels follow from byte 11.
    static readonly byte[] Header = { 0, 101, 0, 0, 102, 1, 32, 31, 0, 72, 0 };
    const int Chunk = 1016;
    HidStream stream;
    readonly int length;

    public string Name { get; private set; }

    public TurzxPanel()
    {
        HidDevice device;
        // Of the matching interfaces, the one with the largest output report is used.
        try { device = DeviceList.Local.GetHidDevices().Where(IsPanel).OrderByDescending(OutputLength).FirstOrDefault(); }
        catch (Exception e) { throw new IOException("Tela USB TURZX não encontrada: " + e.Message, e); }
        if (device == null) throw new IOException("Tela USB TURZX não encontrada.");
        length = OutputLength(device);
        // A report needs room for the header and at least one 2-byte pixel.
        if (length < Header.Length + 2) throw new IOException("A tela USB TURZX não aceita quadros por esta interface.");
        string product = Product(device);
        Name = string.IsNullOrWhiteSpace(product) ? "TURZX" : product.Trim();
        stream = device.Open();
        stream.WriteTimeout = 2000;
    }

    public void Send(Bitmap frame)
    {
        // Read once so a Dispose in between cannot null the field under this loop.
        HidStream target = stream;
        if (target == null) throw new ObjectDisposedException("TurzxPanel");
        foreach (byte[] report in Reports(frame, length)) target.Write(report);
    }

    public void Dispose()
    {
        HidStream previous = stream;
        // Cleared first: a later Send throws ObjectDisposedException; a repeated Dispose does
        // nothing.
        stream = null;
        if (previous != null) previous.Dispose();
    }

    // The 800x480 frame row by row, each pixel as 16 bits (red 5, green 6, blue 5) low byte
    // first, in reports of at most 1016 pixels after the header.
    internal static List<byte[]> Reports(Bitmap frame, int length)
    {
        int[] argb = new int[FrameWidth * FrameHeight];
        using (Bitmap copy = new Bitmap(FrameWidth, FrameHeight, PixelFormat.Format32bppArgb))
        {
            // Drawing into the 32bpp copy scales any frame to 800x480 and converts its format.
            using (Graphics g = Graphics.FromImage(copy)) g.DrawImage(frame, 0, 0, FrameWidth, FrameHeight);
            BitmapData data = copy.LockBits(new Rectangle(0, 0, FrameWidth, FrameHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int row = 0; row < FrameHeight; row++)
                    Marshal.Copy(data.Scan0 + row * data.Stride, argb, row * FrameWidth, FrameWidth);
            }
            finally { copy.UnlockBits(data); }
        }
        // With a 2043-byte report this is 1016, giving 378 reports for 384000 pixels, the last
        // with 968; the tail stays zero.
        int perReport = Math.Min(Chunk, (length - Header.Length) / 2);
        List<byte[]> reports = new List<byte[]>();
        for (int start = 0; start < argb.Length; start += perReport)
        {
            int count = Math.Min(perReport, argb.Length - start);
            byte[] report = new byte[length];
            Header.CopyTo(report, 0);
            for (int i = 0; i < count; i++)
            {
                int c = argb[start + i];
                // Example: red 255, green 128, blue 0 gives 31<<11 | 31<<5 = 0xFBE0, sent as E0
                // FB.
                int pixel = ((c >> 16 & 255) * 31 / 255) << 11 | ((c >> 8 & 255) * 63 / 255) << 5 | (c & 255) * 31 / 255;
                report[Header.Length + i * 2] = (byte)pixel;
                report[Header.Length + i * 2 + 1] = (byte)(pixel >> 8);
            }
            reports.Add(report);
        }
        return reports;
    }

    // The 3.5" TURZX/Turing screens enumerate as 1A86:5722 ("UsbMonitor").
    static bool IsPanel(HidDevice device)
    {
        if (device.VendorID == 0x1A86 && device.ProductID == 0x5722) return true;
        string product = Product(device) ?? "";
        return product.IndexOf("TURZX", StringComparison.OrdinalIgnoreCase) >= 0 || product.IndexOf("UsbMonitor", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static string Product(HidDevice device)
    {
        try { return device.GetProductName(); } catch (Exception) { return null; }
    }

    static int OutputLength(HidDevice device)
    {
        try { return device.GetMaxOutputReportLength(); } catch (Exception) { return 0; }
    }
}
