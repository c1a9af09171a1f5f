using System;

internal static class AudioLevel
{
    static readonly object gate = new object();
    static PlaybackSpectrum source;
    static DateTime retryAt = DateTime.MinValue;

    // Eight levels 0..1 of what is playing. After a failed capture the next attempt waits five
    // seconds instead of retrying on every meter tick.
    public static bool TryGetBoardLevel(out double[] sample)
    {
        sample = null;
        long packed;
        lock (gate)
        {
            if (source == null)
            {
                if (DateTime.UtcNow < retryAt) return false;
                source = new PlaybackSpectrum();
            }
            if (source.Error != null)
            {
                source.Dispose();
                source = null;
                retryAt = DateTime.UtcNow.AddSeconds(5);
                return false;
            }
            packed = source.Packed;
        }
        sample = new double[8];
        for (int band = 0; band < 8; band++) sample[band] = VuColors.Level(packed, band) / 255.0;
        return true;
    }

    public static void Dispose()
    {
        lock (gate)
        {
            if (source != null) source.Dispose();
            source = null;
        }
    }
}
