using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

/// <summary>
/// Parent side of the hardware worker: starts Arquivos\HardwareWorker.exe once per session, serves
/// its named pipe and sends one 13-byte request at a time, returning the reply or throwing with the
/// worker's message. Disposing closes the pipe, which ends the worker and hands its fans back.
/// </summary>
internal sealed class HardwareSession : IDisposable
{
    readonly object gate = new object();
    NamedPipeServerStream pipe;
    BinaryReader input;
    BinaryWriter output;
    Process worker;
    bool started, disposed;

    public bool Active { get { lock (gate) return pipe != null && pipe.IsConnected && !worker.HasExited; } }

    public string ReadCpuTemperature() { return Send(6, 0, 0, 0); }

    public string Send(byte op, int a, int b, int c)
    {
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException("HardwareSession");
            if (!started) Start();
            if (pipe == null) throw new IOException("O processo de hardware foi encerrado.");
            bool ok; string reply;
            try
            {
                output.Write(op); output.Write(a); output.Write(b); output.Write(c); output.Flush();
                ok = input.ReadBoolean(); reply = input.ReadString();
            }
            catch (IOException) { Close(); throw new IOException("O processo de hardware foi encerrado."); }
            if (!ok) throw new IOException(reply);
            return reply;
        }
    }

    void Start()
    {
        started = true;
        string nonce = Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream("Pulse-Hardware-" + nonce, PipeDirection.InOut, 1);
        try
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Arquivos", "HardwareWorker.exe");
            worker = Process.Start(new ProcessStartInfo(path, nonce + " " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true });
            // The worker connects within its own 10 s limit, or it has already given up.
            IAsyncResult wait = server.BeginWaitForConnection(null, null);
            if (!wait.AsyncWaitHandle.WaitOne(10000)) throw new IOException("O processo de hardware não respondeu.");
            server.EndWaitForConnection(wait);
        }
        catch { server.Dispose(); if (worker != null && !worker.HasExited) worker.Kill(); throw; }
        pipe = server;
        input = new BinaryReader(pipe, Encoding.UTF8, true);
        output = new BinaryWriter(pipe, Encoding.UTF8, true);
    }

    void Close()
    {
        if (pipe == null) return;
        pipe.Dispose(); pipe = null;
        // End of stream makes the worker restore the fans and exit.
        if (!worker.WaitForExit(5000)) worker.Kill();
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            Close();
        }
    }
}
