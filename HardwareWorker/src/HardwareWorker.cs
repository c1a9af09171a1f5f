/*
 * Runs as a helper process that connects to its parent's named pipe and serves hardware requests
 * until the pipe closes. The parent passes a nonce and its own process id. Before serving, the
 * helper checks that the pipe server is that process and that its executable sits one directory
 * above this one. Serve reads fixed-size requests and hands them to one Operations instance, which
 * drives lighting, NVML GPU fans, and LibreHardwareMonitor board fans and sensors. A background
 * timer in Operations shares the same lock and state to keep fan curves current and to return fans
 * to automatic control when limits are crossed.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

internal static class HardwareWorker
{
    /// <summary>
    /// Reports the id of the process that owns the server end of a pipe; Main uses it to tie the
    /// pipe to the parent id it was given.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId")]
    static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint id);

    /// <summary>
    /// Returns without output unless given exactly a nonce in GUID "N" form (32 hex digits) and an
    /// integer parent id. The nonce text is part of the pipe name, so only a server created with
    /// the same nonce is reached.
    /// </summary>
    static void Main(string[] args)
    {
        if (args.Length != 2) return;
        Guid nonce;
        int parentId;
        if (!Guid.TryParseExact(args[0], "N", out nonce) || !int.TryParse(args[1], out parentId)) return;
        // Resolves any assembly that fails normal loading from an embedded resource named
        // "sensor.<name>.dll". Returning null leaves the load to fail as usual when no such
        // resource exists.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string name = new AssemblyName(e.Name).Name;
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("sensor." + name + ".dll"))
            {
                if (resource == null) return null;
                using (MemoryStream bytes = new MemoryStream()) { resource.CopyTo(bytes); return Assembly.Load(bytes.ToArray()); }
            }
        };
        try
        {
            // Identification level lets the server identify this client but not act as it.
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "Pulse-Hardware-" + args[0], PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification))
            {
                // Waits up to 10 seconds; a TimeoutException ends the process through the catch
                // below.
                pipe.Connect(10000);
                uint serverId;
                // Silently exits when the server process is not the given parent id.
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverId) || serverId != parentId) return;
                using (Process parent = Process.GetProcessById(parentId))
                {
                    // The parent must also run from Galvatia.exe one directory above this
                    // executable, compared case-insensitively.
                    string expected = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Galvatia.exe"));
                    if (!string.Equals(parent.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) return;
                }
                // Serve only ends by throwing. When the parent closes the pipe, the reads throw
                // EndOfStreamException, which is an IOException and is caught below.
                Serve(pipe);
            }
        }
        catch (IOException) { }
        catch (TimeoutException) { }
    }

    /// <summary>
    /// Each request is one op byte and three Int32 arguments, 13 bytes in all. Each reply is a bool
    /// success flag followed by a length-prefixed UTF-8 string holding either the result or the
    /// innermost exception message.
    /// </summary>
    static void Serve(Stream pipe)
    {
        // leaveOpen is true so disposing the reader and writer leaves the pipe to Main's using
        // block.
        using (BinaryReader input = new BinaryReader(pipe, Encoding.UTF8, true))
        using (BinaryWriter output = new BinaryWriter(pipe, Encoding.UTF8, true))
        using (Operations operations = new Operations())
        while (true)
        {
            byte op = input.ReadByte();
            int a = input.ReadInt32();
            int b = input.ReadInt32(), c = input.ReadInt32();
            // Any failure, including an unknown op, becomes a false reply, and the loop keeps
            // serving.
            try { string result = operations.Execute(op, a, b, c); output.Write(true); output.Write(result); }
            catch (Exception ex) { output.Write(false); output.Write(ex.GetBaseException().Message); }
            // Flushes so the parent receives each reply before the next request is awaited.
            output.Flush();
        }
    }
}

// Mantém LibreHardwareMonitor e o driver de GPU carregados em um processo filho
// que se encerra junto com o app.
internal sealed class Operations : IDisposable
{
    [DllImport("nvml.dll", EntryPoint="nvmlInit_v2"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int nvmlInit_v2();
    [DllImport("nvml.dll", EntryPoint="nvmlShutdown"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int nvmlShutdown();
    [DllImport("nvml.dll", EntryPoint="nvmlDeviceGetHandleByIndex_v2"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr gpu);
    [DllImport("nvml.dll", EntryPoint="nvmlDeviceGetNumFans"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int nvmlDeviceGetNumFans(IntPtr gpu, out uint count);
    [DllImport("nvml.dll", EntryPoint="nvmlDeviceGetTemperature"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int nvmlDeviceGetTemperature(IntPtr gpu, uint kind, out uint t);
    [DllImport("nvml.dll", EntryPoint="nvmlDeviceSetFanSpeed_v2"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int nvmlDeviceSetFanSpeed_v2(IntPtr gpu, uint fan, uint speed);
    [DllImport("nvml.dll", EntryPoint="nvmlDeviceSetDefaultFanSpeed_v2"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int nvmlDeviceSetDefaultFanSpeed_v2(IntPtr gpu, uint fan);
    /// <summary>
    /// Pairs of GPU handle and fan index currently under a set speed; the watchdog and Dispose hand
    /// these back to default control.
    /// </summary>
    readonly HashSet<Tuple<IntPtr, uint>> manual = new HashSet<Tuple<IntPtr, uint>>();
    readonly object gate = new object();
    const string nv = "nvml.dll";
    Computer cpuMonitor, board;
    /// <summary>
    /// Light kinds (1 or 2) whose last color request through ops 1, 2, 9 or 10 succeeded; ops 9, 10
    /// and 13 require the kind to be here.
    /// </summary>
    readonly HashSet<int> readyLights = new HashSet<int>();
    Polychrome lightingBus;
    bool nvStarted, closed;
    /// <summary>
    /// Last duty applied by the board curve; -1 means none yet, so the next update always applies.
    /// </summary>
    int boardDuty = -1;
    /// <summary>
    /// Last duty applied per GPU under a curve, with -1 meaning none applied yet; a GPU being a key
    /// means its curve is active.
    /// </summary>
    readonly Dictionary<IntPtr, int> gpuCurves = new Dictionary<IntPtr, int>();
    /// <summary>
    /// Board channel to the control put under software duty, so it can be returned to default
    /// later.
    /// </summary>
    readonly Dictionary<int, IControl> boardManual = new Dictionary<int, IControl>();
    readonly Timer watchdog;

    /// <summary>
    /// The watchdog fires every 2 seconds (first after 2 seconds) and does all of its work under
    /// gate, so it never interleaves with locked requests.
    /// </summary>
    public Operations()
    {
        TimerCallback callback = delegate
        {
            lock (gate)
            {
                if (closed) return;
                RefreshCurves();
                CheckBoardSafety();
                // Iterates a copy because Restore removes entries from manual.
                foreach (var f in manual.ToArray())
                {
                    // Skips GPUs under a curve; Duty already reaches 100 at 75 °C, before the 80
                    // °C limit.
                    if (gpuCurves.ContainsKey(f.Item1)) continue;
                    uint t;
                    // If the temperature cannot be read or is 80 °C or more, the fan goes back to
                    // default.
                    if (nvmlDeviceGetTemperature(f.Item1, 0, out t) != 0 || t >= 80)
                        Restore(f);
                }
            }
        };
        watchdog = new Timer(callback, null, 2000, 2000);
    }

    /// <summary>
    /// Removes the pair only when the driver accepts the reset, so a failed reset is retried on the
    /// next tick.
    /// </summary>
    void Restore(Tuple<IntPtr, uint> f)
    { if (nvmlDeviceSetDefaultFanSpeed_v2(f.Item1, f.Item2) == 0) manual.Remove(f); }

    /// <summary>
    /// Turns any nonzero NVML return code into an IOException carrying that code.
    /// </summary>
    static void Check(int rc) { if (rc != 0) throw new IOException("Driver NVIDIA · código " + rc); }
    /// <summary>
    /// Created on first use and disposed in Dispose.
    /// </summary>
    Polychrome Bus { get { return lightingBus ?? (lightingBus = new Polychrome()); } }

    /// <summary>
    /// Dispatches on op. 1, 2, 9, 10, 12 and 13 are lighting; 3 and 4 are GPU fans; 5 reads fans; 6
    /// reads the CPU temperature; 7 and 8 set board channels; 11 enables a curve. Any other op
    /// throws.
    /// </summary>
    public string Execute(byte op, int a, int b, int value)
    {
        if (op == 13)
        {
            if ((a != 1 && a != 2) || !readyLights.Contains(a)) throw new IOException("Sessão musical indisponível.");
            // Packs b into the high 32 bits and value into the low 32 bits; b = 1 and value = 2
            // give 0x0000000100000002.
            Polychrome.SetHardwareColor(Color.Black, a == 2, true, 0, 2, ((long)b << 32) | (uint)value, Bus);
            return "OK";
        }
        if (op == 12)
        {
            // b carries the speed above its low byte and the effect in the low byte; b = 0x0305
            // gives speed 3 and effect 5.
            int speed = b >> 8; b &= 255;
            if (speed < 0 || speed > 4) throw new IOException("Velocidade inválida.");
            bool known = (a == 1 || a == 2) && (b == 2 || b == 3 || b == 5 || b == 7 || b == 8 || b == 16) && value >= 0 && value <= 0xFFFFFF;
            if (!known) throw new IOException("Efeito inválido.");
            // After an effect, op 13 is refused for this kind until a color request succeeds
            // again.
            readyLights.Remove(a);
            Polychrome.SetHardwareColor(Color.FromArgb(unchecked((int)0xFF000000) | value), a == 2, false, b, speed, null, Bus);
            return "OK";
        }
        if (op == 1 || op == 2 || op == 9 || op == 10)
        {
            // Ops 9 and 10 map to kinds 1 and 2 and need that kind already ready.
            bool music = op >= 9;
            int kind = music ? op - 8 : op;
            if (value < 0 || value > 0xFFFFFF || (music && !readyLights.Contains(kind))) throw new IOException("Sessão de iluminação inválida.");
            try
            {
                // Splits the 24-bit value into RGB; 0x336699 gives red 0x33, green 0x66, blue
                // 0x99.
                Polychrome.SetHardwareColor(Color.FromArgb(255, (value >> 16) & 255, (value >> 8) & 255, value & 255), kind == 2, music, 0, 2, null, Bus);
                readyLights.Add(kind);
            }
            catch { readyLights.Remove(kind); throw; }
            return "OK";
        }
        if (op == 3 || op == 4)
        {
            lock (gate)
            {
                // NVML is initialized once, on the first GPU request, and shut down in Dispose.
                if (!nvStarted) { Check(nvmlInit_v2()); nvStarted = true; }
                IntPtr gpu; Check(nvmlDeviceGetHandleByIndex_v2((uint)a, out gpu));
                uint n; Check(nvmlDeviceGetNumFans(gpu, out n));
                // Checked against the driver's fan count before the cast to uint, so negative
                // indexes are refused.
                if (b < 0 || b >= n) throw new IOException("Canal indisponível.");
                var key = Tuple.Create(gpu, (uint)b);
                if (op == 4) { Check(nvmlDeviceSetDefaultFanSpeed_v2(gpu, (uint)b)); manual.Remove(key); }
                else
                {
                    uint t; Check(nvmlDeviceGetTemperature(gpu, 0, out t));
                    // Refuses speeds outside 0–100 and any manual speed while the GPU reads 80 °C
                    // or more.
                    if (value < 0 || value > 100 || t >= 80) throw new IOException("Ajuste fora da faixa permitida ou GPU a 80 °C.");
                    Check(nvmlDeviceSetFanSpeed_v2(gpu, (uint)b, (uint)value));
                    manual.Add(key);
                }
                // Any manual change or reset ends a running curve for this GPU.
                gpuCurves.Remove(gpu);
                return "OK";
            }
        }
        lock (gate)
        {
            if (op == 5) return ReadFans();
            // "R" with the invariant culture gives a round-trippable string with a dot separator.
            if (op == 6) return CpuTemperature().ToString("R", CultureInfo.InvariantCulture);
            // Here a is the channel and value the duty; op 8 returns the channel to default. A
            // request for channel 7 stops the board curve.
            if (op == 7 || op == 8) { var result = BoardSpeed(a, value, op == 8); if (a == 7) boardCurve = false; return result; }
            // An index of -1 enables the board curve on channel 7; any other index selects a GPU.
            if (op == 11) return EnableCurve(a);
        }
        throw new IOException("Operação desconhecida.");
    }

    /// <summary>
    /// Maps 45 °C or less to 40 and 75 °C or more to 100, linearly between; 60 °C gives 40 + 60 ×
    /// 0.5 = 70.
    /// </summary>
    static int Duty(double temp)
    { return (int)Math.Round(40 + 60 * Math.Max(0, Math.Min(1, (temp - 45) / 30))); }

    // O software controla o ponto de ventilação; aumentos e o teto de 100 % entram imediatamente.
    static bool ChangeDuty(int before, int next)
    { return before < 0 || (next == 100 && before != 100) || next >= before + 2 || next <= before - 6; }

    bool boardCurve;

    /// <summary>
    /// Applies the first update right away, so an unusable sensor or control fails the request and
    /// undoes the curve.
    /// </summary>
    string EnableCurve(int index)
    {
        if (index == -1)
        {
            boardDuty = -1; boardCurve = true;
            try { UpdateCase(); }
            catch { RestoreCase(); throw; }
        }
        else
        {
            if (index < 0) throw new IOException("GPU inválida.");
            if (!nvStarted) { Check(nvmlInit_v2()); nvStarted = true; }
            IntPtr gpu; Check(nvmlDeviceGetHandleByIndex_v2((uint)index, out gpu));
            gpuCurves[gpu] = -1;
            try { UpdateGpu(gpu); }
            catch { RestoreGpuCurve(gpu); throw; }
        }
        return "OK";
    }

    /// <summary>
    /// Board curve step for channel 7, driven by the CPU temperature.
    /// </summary>
    void UpdateCase()
    {
        var chip = BoardChip();
        // Control and fan sensors use zero-based indexes, so Index 6 is channel 7.
        var control = chip.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Control && s.Index == 6);
        if (control == null || control.Control == null) throw new IOException("Canal 7 indisponível.");
        int next = Duty(CpuTemperature());
        // If channel 7's fan reports no rotation after a duty was applied, the curve forces 100.
        if (!Pulsing(chip, 7) && boardDuty > 0) next = 100;
        // Records the control so RestoreCase and Dispose can hand it back to default.
        if (ChangeDuty(boardDuty, next)) { boardManual[7] = control.Control; control.Control.SetSoftware(next); boardDuty = next; }
    }

    void UpdateGpu(IntPtr gpu)
    {
        uint temp; Check(nvmlDeviceGetTemperature(gpu, 0, out temp));
        // Readings of 0 or above 125 °C are treated as a missing sensor, which ends the curve.
        if (temp == 0 || temp > 125) throw new IOException("Sensor da GPU indisponível.");
        int next = Duty(temp);
        // With a previous 70, a new 71 is skipped but 72 applies; a drop applies only at 64 or
        // below.
        if (!ChangeDuty(gpuCurves[gpu], next)) return;
        uint count; Check(nvmlDeviceGetNumFans(gpu, out count));
        if (count == 0) throw new IOException("GPU sem canais.");
        // Every fan of the GPU gets the same duty, and each is added to manual so it can be
        // restored.
        for (uint i = 0; i < count; i++)
        {
            var key = Tuple.Create(gpu, i); Check(nvmlDeviceSetFanSpeed_v2(gpu, i, (uint)next)); manual.Add(key);
        }
        gpuCurves[gpu] = next;
    }

    void RestoreCase()
    {
        // Clears the curve state first, so even if SetDefault throws, the curve stays off.
        boardDuty = -1; boardCurve = false; IControl c;
        if (boardManual.TryGetValue(7, out c)) { c.SetDefault(); boardManual.Remove(7); }
    }

    void RestoreGpuCurve(IntPtr gpu)
    {
        gpuCurves.Remove(gpu);
        // Copies the matching entries because Restore removes them from manual.
        foreach (var f in manual.Where(f => f.Item1 == gpu).ToArray()) Restore(f);
    }

    void RefreshCurves()
    {
        // Failures during the timer tick end the curve instead of propagating; errors from the
        // reset are ignored.
        if (boardCurve)
            try { UpdateCase(); }
            catch { try { RestoreCase(); } catch { } }
        // Copies the keys because RestoreGpuCurve removes them.
        foreach (var gpu in gpuCurves.Keys.ToArray())
            try { UpdateGpu(gpu); }
            catch { RestoreGpuCurve(gpu); }
    }

    void OpenSensors()
    {
        // The motherboard view is opened once. If Open throws, it is closed and board stays null,
        // so the next call tries again.
        if (board != null) return;
        Computer c = new Computer { IsMotherboardEnabled = true };
        try { c.Open(); board = c; }
        catch { c.Close(); throw; }
    }

    float CpuTemperature()
    {
        // Uses its own CPU-only Computer, opened once the same way as the board view.
        if (cpuMonitor == null)
        {
            Computer c = new Computer { IsCpuEnabled = true };
            try { c.Open(); cpuMonitor = c; }
            catch { c.Close(); throw; }
        }
        foreach (var cpu in cpuMonitor.Hardware.Where(h => h.HardwareType == HardwareType.Cpu))
        {
            cpu.Update();
            // Sensor names are tried in this order, and the first reading strictly between 0 and
            // 125 is returned.
            foreach (string name in new[] { "Core (Tctl/Tdie)", "CPU Package", "Core (Tdie)", "Core Max", "Core Average" })
            {
                var s = cpu.Sensors.FirstOrDefault(x => x.SensorType == SensorType.Temperature && x.Name == name);
                if (s != null && s.Value.HasValue && s.Value.Value > 0 && s.Value.Value < 125) return s.Value.Value;
            }
        }
        throw new IOException("O driver não forneceu a temperatura da CPU. Execute o instalador do Pulse e confira o estado do PawnIO no arquivo Arquivos/Hardware-detectado.txt.");
    }

    IHardware BoardChip()
    {
        OpenSensors();
        // Accepts only one board model name and one chip name; anything else throws.
        var chip = board.Hardware.Where(m => m.Name.Equals("ASRock X570 Steel Legend", StringComparison.OrdinalIgnoreCase))
            .SelectMany(m => m.SubHardware).FirstOrDefault(c => c.Name == "Nuvoton " + "NCT6796D-R");
        if (chip == null) throw new IOException("Controlador de ventoinhas incompatível.");
        // Refreshes readings so the callers' checks see current values.
        chip.Update();
        return chip;
    }

    /// <summary>
    /// True when the fan sensor for the one-based channel reports more than 0 RPM; a missing value
    /// counts as 0.
    /// </summary>
    bool Pulsing(IHardware chip, int channel)
    { return chip.Sensors.Any(s => s.SensorType == SensorType.Fan && s.Index == channel - 1 && s.Value.GetValueOrDefault() > 0); }

    string BoardSpeed(int channel, int duty, bool automatic)
    {
        // Only channels 2 and 7 can be set.
        if (channel != 2 && channel != 7) throw new IOException("Canal inválido.");
        var chip = BoardChip();
        var s = chip.Sensors.FirstOrDefault(x => x.SensorType == SensorType.Control && x.Index == channel - 1);
        if (s == null || s.Control == null) throw new IOException("Controle indisponível.");
        if (automatic) { s.Control.SetDefault(); boardManual.Remove(channel); }
        else
        {
            // Channel 2 needs 70–100 % and a rotating fan, channel 7 needs 0–100 %, and both are
            // refused at a CPU temperature of 80 °C or more.
            if (duty < (channel == 2 ? 70 : 0) || duty > 100 || CpuTemperature() >= 80 || (channel == 2 && !Pulsing(chip, channel))) throw new IOException("Ajuste indisponível. Confira a faixa do canal, a temperatura da CPU e a rotação da bomba.");
            boardManual[channel] = s.Control; s.Control.SetSoftware(duty);
        }
        return "OK";
    }

    void CheckBoardSafety()
    {
        // Runs on each tick over a copy of the keys. Channel 7 is skipped while the curve owns it.
        // Any other entry goes back to default on 80 °C, on a fan that is not rotating, or on any
        // read error. The empty throw only routes those cases into the reset, and an entry is
        // removed only when SetDefault succeeds.
        foreach (int ch in boardManual.Keys.ToArray())
            if (ch == 7 && boardCurve) continue;
            else
                try { if (CpuTemperature() >= 80 || (ch != 7 && !Pulsing(BoardChip(), ch))) throw new IOException(); }
                catch { try { boardManual[ch].SetDefault(); boardManual.Remove(ch); } catch { } }
    }

    string ReadFans()
    {
        OpenSensors();
        var rows = new List<string>();
        foreach (var m in board.Hardware)
            foreach (var chip in m.SubHardware)
            {
                chip.Update();
                // On the supported board and chip, rows are named "Canal" plus the one-based index
                // instead of the sensor name.
                bool asrockChannels = m.Name.IndexOf("X570 Steel Legend", StringComparison.OrdinalIgnoreCase) >= 0
                    && chip.Name.IndexOf("NCT6796D", StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (var sensor in chip.Sensors.Where(s => s.SensorType == SensorType.Fan))
                {
                    string name = asrockChannels ? "Canal " + (sensor.Index + 1) : sensor.Name;
                    // Pairs each fan with the control sharing its index, for a row such as "Canal
                    // 2    1450 RPM · 80 %", with a dash for any missing value.
                    var control = chip.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Control && s.Index == sensor.Index);
                    rows.Add(name + "    " + (sensor.Value.HasValue ? Math.Round(sensor.Value.Value) + " RPM" : "— RPM") + " · " + (control != null && control.Value.HasValue ? Math.Round(control.Value.Value) + " %" : "— %"));
                }
            }
        return rows.Count > 0 ? string.Join(Environment.NewLine, rows) : "Nenhum tacômetro disponível.";
    }

    public void Dispose()
    {
        if (lightingBus != null) lightingBus.Dispose();
        // Ticks that run after this return early, because closed is set under the same lock.
        watchdog.Dispose();
        lock (gate)
        {
            closed = true;
            // Every board control is reset, and each failure is ignored so the remaining ones
            // still run.
            foreach (var c in boardManual.Values) { try { c.SetDefault(); } catch { } }
            foreach (var f in manual.ToArray()) Restore(f);
            // Runs only after all GPU fans have been handed back.
            if (nvStarted) nvmlShutdown();
        }
        // Closed outside the lock, after all controls are back to default.
        if (board != null) board.Close();
        if (cpuMonitor != null) cpuMonitor.Close();
    }
}
