/*
 * Turns a 64-bit spectrum holding eight 8-bit band levels, with band 0 in the lowest byte, into
 * LED colors that shift from green to red and dim as the level falls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

internal static class VuColors
{
    public static int Level(long spectrum, int band)
    { return (int)((spectrum >> (8 * band)) & 0xFF); }

    public static Color Meter(double level)
    {
        int red = Math.Min(255, (int)Math.Max(0, (level - 5) * 43));
        int green = Math.Min(255, (int)Math.Max(0, (17 - level) * 42));
        double b = level / 15;
        return Color.FromArgb((int)(red * b), (int)(green * b), (int)(32 * b));
    }

    public static Color Pixel(long spectrum, int led, int count)
    {
        // Each LED shows the peak of its share of the eight bands; with count 4, LED 0 covers
        // bands 0 and 1.
        int start = led * 8 / count, end = Math.Min(8, Math.Max(start + 1, (led + 1) * 8 / count));
        int peak = 0;
        for (int i = start; i < end; i++) peak = Math.Max(peak, Level(spectrum, i));
        return Meter(peak / 17.0);
    }
}
