using System;
using System.Threading;
using NAudio.Dsp;
using NAudio.Wave;

internal sealed class PlaybackSpectrum : IDisposable
{
    const int Size = 2048;
    const double Lowest = 40, Highest = 16000, Floor = -60;
    readonly float[] window = new float[Size];
    readonly double[] levels = new double[8];
    readonly object gate = new object();
    WasapiLoopbackCapture capture;
    int filled, lastData;
    long packed;

    public int Speed { get; set; }
    public string Error { get; private set; }

    // Zero until samples arrive, and when nothing has played for a quarter second (the loopback
    // capture delivers no data during silence).
    public long Packed
    {
        get { return unchecked(Environment.TickCount - Volatile.Read(ref lastData)) > 250 ? 0 : Interlocked.Read(ref packed); }
    }

    public PlaybackSpectrum()
    {
        try
        {
            capture = new WasapiLoopbackCapture();
            capture.DataAvailable += OnData;
            capture.RecordingStopped += OnStopped;
            capture.StartRecording();
        }
        catch (Exception e)
        {
            Error = "Captura do áudio em reprodução indisponível: " + (e is DllNotFoundException ? "biblioteca do Windows ausente (" + e.Message.Split(' ')[0] + ")" : e.Message);
            Dispose();
        }
    }

    // The capture is stopped outside the lock: its Dispose waits for the capture thread, which
    // may be waiting for the lock in OnData.
    public void Dispose()
    {
        WasapiLoopbackCapture previous;
        lock (gate) { previous = capture; capture = null; }
        if (previous == null) return;
        previous.DataAvailable -= OnData;
        previous.RecordingStopped -= OnStopped;
        try { previous.StopRecording(); } catch (Exception) { }
        try { previous.Dispose(); } catch (Exception) { }
    }

    void OnStopped(object sender, StoppedEventArgs e)
    {
        if (e.Exception != null) Error = "Captura de áudio interrompida: " + e.Exception.Message;
    }

    void OnData(object sender, WaveInEventArgs e)
    {
        WaveFormat format;
        lock (gate)
        {
            if (capture == null) return;
            format = capture.WaveFormat;
        }
        Feed(e.Buffer, e.BytesRecorded, format);
    }

    // One captured buffer: mixed to mono into the last 2048 samples, then bands and smoothing.
    internal void Feed(byte[] buffer, int count, WaveFormat format)
    {
        lock (gate)
        {
            int bytes = format.BitsPerSample / 8, channels = format.Channels, step = bytes * channels, frames = count / step;
            if (frames == 0) return;
            for (int frame = 0; frame < frames; frame++)
            {
                // 32-bit samples are the float mix format.
                double sum = 0;
                for (int channel = 0; channel < channels; channel++)
                {
                    int at = frame * step + channel * bytes;
                    sum += bytes == 4 ? BitConverter.ToSingle(buffer, at) : bytes == 2 ? BitConverter.ToInt16(buffer, at) / 32768.0 : bytes == 3 ? (buffer[at] << 8 | buffer[at + 1] << 16 | buffer[at + 2] << 24) / 2147483648.0 : 0;
                }
                window[filled++ % Size] = (float)(sum / channels);
            }
            if (filled < Size) return;
            filled = Size + filled % Size;
            float[] ordered = new float[Size];
            for (int i = 0; i < Size; i++) ordered[i] = window[(filled + i) % Size];
            double[] target = Levels(ordered, format.SampleRate);
            // Bars rise fast and fall slowly; both rates grow with the effect speed (0-4).
            double dt = frames / (double)format.SampleRate, speed = Math.Max(0, Math.Min(4, Speed));
            double rise = 1 - Math.Exp(-dt * (18 + 8 * speed)), fall = 1 - Math.Exp(-dt * (3 + 2.5 * speed));
            for (int band = 0; band < 8; band++) levels[band] += (target[band] - levels[band]) * (target[band] > levels[band] ? rise : fall);
            Interlocked.Exchange(ref packed, Pack(levels));
            Volatile.Write(ref lastData, Environment.TickCount);
        }
    }

    // Eight levels 0..1 to one byte each, band 0 in the lowest byte (as VuColors.Level reads).
    internal static long Pack(double[] levels)
    {
        long value = 0;
        for (int band = 0; band < 8; band++)
            value |= (long)Math.Round(255 * Math.Max(0, Math.Min(1, levels[band]))) << (8 * band);
        return value;
    }

    internal static long Measure(float[] samples, int sampleRate)
    {
        return Pack(Levels(samples, sampleRate));
    }

    // Hann-windowed FFT of the last 2048 samples (or fewer, a power of two), energy in eight
    // log-spaced bands from 40 Hz to 16 kHz, in dB of a full-scale sine: -60 dB is 0, 0 dB is 1.
    internal static double[] Levels(float[] samples, int sampleRate)
    {
        double[] result = new double[8];
        int m = 0;
        while (m < 11 && 2 << m <= samples.Length) m++;
        int n = 1 << m;
        if (n < 64) return result;
        Complex[] data = new Complex[n];
        for (int i = 0; i < n; i++)
        {
            data[i].X = (float)(samples[samples.Length - n + i] * FastFourierTransform.HannWindow(i, n));
            data[i].Y = 0;
        }
        FastFourierTransform.FFT(true, m, data);
        double top = Math.Min(Highest, sampleRate / 2.0);
        for (int band = 0; band < 8; band++)
        {
            double low = Lowest * Math.Pow(top / Lowest, band / 8.0), high = Lowest * Math.Pow(top / Lowest, (band + 1) / 8.0);
            int first = Math.Max(1, (int)Math.Ceiling(low * n / sampleRate)), last = Math.Min(n / 2 - 1, Math.Max(first, (int)Math.Ceiling(high * n / sampleRate) - 1));
            double energy = 0;
            for (int bin = first; bin <= last; bin++) energy += data[bin].X * data[bin].X + data[bin].Y * data[bin].Y;
            // A sine of amplitude A leaves A² · 3/32 in the positive bins (Hann window, FFT
            // divided by n), so the amplitude is sqrt(energy · 32/3).
            double db = 10 * Math.Log10(energy * 32 / 3 + 1e-12);
            result[band] = Math.Max(0, Math.Min(1, (db - Floor) / -Floor));
        }
        return result;
    }
}
