// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware), only the members
// that HardwareWorker/src/HardwareWorker.cs uses. It stands for the motherboard "ASRock X570 Steel Legend"
// with its Super I/O chip "Nuvoton NCT6796D-R" (7 fan tachometers and 7 PWM controls; channel N is
// sensor Index N-1, channel 2 is a pump) and for the CPU with its "Core (Tctl/Tdie)" temperature.
// State lives in files under $GALVATIA_STUBS (default /tmp/galvatia-stubs):
//   cpu-temperature  degrees Celsius as text, e.g. "80" (absent or unreadable: 48.0);
//   nct6796d.txt     one line per channel: "<channel> <software|firmware> <duty %|-> <min rpm> <max rpm>"
//                    (lines starting with '#' are comments; a missing line or field takes the defaults:
//                    firmware; rpm 0-1800 on channel 1, 1400-4800 on the pump channel 2, 0-2000 on
//                    channel 7, nothing connected (max 0) on channels 3-6). A run may write this file,
//                    e.g. "2 firmware - 0 0" for a stopped pump.
// RPM follows the effective duty: 0 % gives min rpm, 100 % gives max rpm (max 0 = nothing turning).
// In firmware mode the duty comes from the firmware: 100 % on the pump channel, otherwise a curve
// from 30 % at 40 °C or below to 100 % at 80 °C or above.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, SuperIO, Cpu }

    public enum SensorType { Temperature, Fan, Control }

    public interface IControl
    {
        void SetSoftware(float value);
        void SetDefault();
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        int Index { get; }
        string Name { get; }
        float? Value { get; }
        IControl Control { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public class Computer
    {
        readonly List<IHardware> hardware = new List<IHardware>();

        public bool IsMotherboardEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public IList<IHardware> Hardware { get { return hardware.AsReadOnly(); } }

        public void Open()
        {
            hardware.Clear();
            if (IsMotherboardEnabled) hardware.Add(new Board());
            if (IsCpuEnabled) hardware.Add(new Cpu());
        }

        public void Close() { hardware.Clear(); }
    }

    sealed class Sensor : ISensor
    {
        public SensorType SensorType { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public float? Value { get; set; }
        public IControl Control { get; set; }
    }

    sealed class Cpu : IHardware
    {
        readonly Sensor tctl = new Sensor { SensorType = SensorType.Temperature, Index = 0, Name = "Core (Tctl/Tdie)" };
        public Cpu() { Update(); }
        public HardwareType HardwareType { get { return HardwareType.Cpu; } }
        public string Name { get { return "AMD Ryzen 7 5800X"; } }
        public ISensor[] Sensors { get { return new ISensor[] { tctl }; } }
        public IHardware[] SubHardware { get { return new IHardware[0]; } }
        public void Update() { tctl.Value = State.CpuTemperature(); }
    }

    sealed class Board : IHardware
    {
        readonly IHardware[] chips = { new SuperIo() };
        public HardwareType HardwareType { get { return HardwareType.Motherboard; } }
        public string Name { get { return "ASRock X570 Steel Legend"; } }
        public ISensor[] Sensors { get { return new ISensor[0]; } }
        public IHardware[] SubHardware { get { return chips; } }
        public void Update() { }
    }

    sealed class SuperIo : IHardware
    {
        readonly Sensor[] fans = new Sensor[State.Channels], controls = new Sensor[State.Channels];

        public SuperIo()
        {
            for (int i = 0; i < State.Channels; i++)
            {
                fans[i] = new Sensor { SensorType = SensorType.Fan, Index = i, Name = i == 1 ? "Pump Fan" : "Fan #" + (i + 1) };
                controls[i] = new Sensor { SensorType = SensorType.Control, Index = i, Name = "Fan Control #" + (i + 1), Control = new Channel(this, i + 1) };
            }
            Update();
        }

        public HardwareType HardwareType { get { return HardwareType.SuperIO; } }
        public string Name { get { return "Nuvoton NCT6796D-R"; } }
        public ISensor[] Sensors { get { return fans.Concat(controls).ToArray<ISensor>(); } }
        public IHardware[] SubHardware { get { return new IHardware[0]; } }

        public void Update()
        {
            float temperature = State.CpuTemperature();
            foreach (State.Line line in State.ReadChip())
            {
                float duty = line.EffectiveDuty(temperature);
                controls[line.Channel - 1].Value = duty;
                fans[line.Channel - 1].Value = line.Rpm(duty);
            }
        }
    }

    sealed class Channel : IControl
    {
        readonly SuperIo chip; readonly int channel;
        public Channel(SuperIo chip, int channel) { this.chip = chip; this.channel = channel; }
        public void SetSoftware(float value) { State.WriteChannel(channel, true, Math.Max(0, Math.Min(100, value))); chip.Update(); }
        public void SetDefault() { State.WriteChannel(channel, false, null); chip.Update(); }
    }

    static class State
    {
        public const int Channels = 7;
        const int Pump = 2;
        static readonly object gate = new object();

        public sealed class Line
        {
            public int Channel; public bool Software; public float Duty; public int MinRpm, MaxRpm;
            public float EffectiveDuty(float cpu)
            {
                if (Software) return Duty;
                if (Channel == Pump) return 100;
                return (float)Math.Round(30 + 70 * Math.Max(0, Math.Min(1, (cpu - 40) / 40.0)));
            }
            public float Rpm(float duty) { return MaxRpm <= 0 ? 0 : (float)Math.Round(MinRpm + (MaxRpm - MinRpm) * duty / 100.0); }
            public override string ToString()
            {
                // A firmware row has no software duty: "-" (the firmware's duty is not stored).
                return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", Channel, Software ? "software" : "firmware",
                    Software ? Duty.ToString(CultureInfo.InvariantCulture) : "-", MinRpm, MaxRpm);
            }
        }

        static string Directory
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GALVATIA_STUBS");
                return string.IsNullOrEmpty(dir) ? "/tmp/galvatia-stubs" : dir;
            }
        }

        public static float CpuTemperature()
        {
            try
            {
                float t;
                if (float.TryParse(File.ReadAllText(Path.Combine(Directory, "cpu-temperature")).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out t)) return t;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return 48.0f;
        }

        static Line Default(int channel)
        {
            // Connected: channel 1 (CPU fan), 2 (AIO pump, always turning) and 7 (case fans).
            int min = channel == Pump ? 1400 : 0;
            int max = channel == 1 ? 1800 : channel == Pump ? 4800 : channel == 7 ? 2000 : 0;
            return new Line { Channel = channel, Software = false, Duty = 100, MinRpm = min, MaxRpm = max };
        }

        public static Line[] ReadChip()
        {
            Line[] lines = Enumerable.Range(1, Channels).Select(Default).ToArray();
            string[] text;
            try { text = File.ReadAllLines(Path.Combine(Directory, "nct6796d.txt")); }
            catch (IOException) { return lines; }
            catch (UnauthorizedAccessException) { return lines; }
            foreach (string raw in text)
            {
                string[] f = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int channel;
                if (f.Length < 2 || f[0].StartsWith("#") || !int.TryParse(f[0], out channel) || channel < 1 || channel > Channels) continue;
                Line line = lines[channel - 1];
                line.Software = f[1].Equals("software", StringComparison.OrdinalIgnoreCase);
                float duty; int rpm;
                if (f.Length > 2 && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out duty)) line.Duty = Math.Max(0, Math.Min(100, duty));
                if (f.Length > 3 && int.TryParse(f[3], out rpm)) line.MinRpm = rpm;
                if (f.Length > 4 && int.TryParse(f[4], out rpm)) line.MaxRpm = rpm;
            }
            return lines;
        }

        /// <summary>Sets one channel's mode (and duty when software) and rewrites the whole file.</summary>
        public static void WriteChannel(int channel, bool software, float? duty)
        {
            lock (gate)
            {
                Line[] lines = ReadChip();
                lines[channel - 1].Software = software;
                if (duty.HasValue) lines[channel - 1].Duty = duty.Value;
                var text = new StringBuilder("# channel mode duty% min-rpm max-rpm (Nuvoton NCT6796D-R stand-in)\n");
                foreach (Line line in lines) text.Append(line).Append('\n');
                System.IO.Directory.CreateDirectory(Directory);
                string path = Path.Combine(Directory, "nct6796d.txt"), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, text.ToString());
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
        }
    }
}
