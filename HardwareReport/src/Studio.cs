/*
 * Builds a plain-text hardware report and writes it next to the executable. Main reads board and
 * CPU strings from the registry and checks for a sensor-access driver service. If the driver is
 * absent and the test flag is not set, it hash-checks and silently runs a bundled installer. It
 * then appends the WMI inventory from Inventory, which calls Section once per device class. Any
 * exception that escapes is printed to standard error and yields exit code 1, and in that case no
 * report file is written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

internal class Studio
{
    /// <summary>
    /// Writes an uppercase heading, then one indented line per WMI row. A failure anywhere in the
    /// query or in format is caught here, so one bad section cannot stop the report; rows already
    /// appended stay, followed by the error message.
    /// </summary>
    private static void Section(StringBuilder text, string title, string query, Func<ManagementObject,string> format)
    {
        text.AppendLine(title.ToUpperInvariant());
        try
        {
            using (var searcher = new ManagementObjectSearcher(query))
            using (var rows = searcher.Get())
            {
                int count = 0;
                foreach (ManagementObject row in rows)
                {
                    // Each row is disposed as soon as it is formatted.
                    using (row)
                    {
                        text.AppendLine("  " + format(row));
                        count++;
                    }
                }
                if (count == 0) text.AppendLine("  Nenhum registro informado pelo Windows.");
            }
        }
        catch (Exception ex) { text.AppendLine("  Consulta indisponível: " + ex.Message); }
        // A blank line always separates sections, including failed ones.
        text.AppendLine();
    }

    /// <summary>
    /// Convert.ToString turns a null property into an empty string, so missing and blank values
    /// both come out as a dash.
    /// </summary>
    private static string Field(ManagementObject row, string key)
    {
        string value = Convert.ToString(row[key]).Trim();
        return value.Length == 0 ? "—" : value;
    }

    private static string Inventory(bool detail=true)
    {
        var text = new StringBuilder();
        // Set by the baseboard lambda during the first Section call and read later. Because of
        // this, the connector block must stay after the board query. With several boards, the last
        // row wins.
        bool steel = false;
        Section(text, "Placa-mãe", "SELECT Manufacturer,Product FROM Win32_BaseBoard",
            r => { steel = string.Equals(Field(r,"Product"),"X570 Steel Legend",StringComparison.OrdinalIgnoreCase); return Field(r,"Manufacturer") + " " + Field(r,"Product"); });
        Section(text, "BIOS", "SELECT SMBIOSBIOSVersion FROM Win32_BIOS", r => Field(r, "SMBIOSBIOSVersion"));
        Section(text, "Processador", "SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor", r => Field(r,"Name")+" · "+Field(r,"NumberOfCores")+" núcleos / "+Field(r,"NumberOfLogicalProcessors")+" threads");
        // Capacity is in bytes and divided by 2^30, so 8589934592 gives 8 GiB. The quotient is
        // printed unformatted.
        Section(text, "Memória por módulo", "SELECT Manufacturer,PartNumber,DeviceLocator,BankLabel,Capacity,ConfiguredClockSpeed FROM Win32_PhysicalMemory",
            r => Field(r,"Manufacturer") + " · " + Field(r,"PartNumber") + " · " + (Convert.ToUInt64(r["Capacity"])/1073741824.0) + " GiB · " + Field(r,"ConfiguredClockSpeed") + " MT/s · " + Field(r,"BankLabel") + " / " + Field(r,"DeviceLocator"));
        Section(text, "Vídeo", "SELECT Name,DriverVersion FROM Win32_VideoController", r => Field(r,"Name") + " · driver " + Field(r,"DriverVersion"));
        // Decimal gigabytes with at most one fraction digit: 512110190592 bytes prints as 512.1,
        // with the separator of the current culture.
        Section(text, "Armazenamento", "SELECT Model,Size FROM Win32_DiskDrive", r => Field(r,"Model") + " · " + (Convert.ToUInt64(r["Size"])/1000000000.0).ToString("0.#") + " GB");
        // Fans, firmware connectors and the full Plug and Play list appear only in the detailed
        // report.
        if (detail)
        {
            Section(text, "Ventoinhas enumeradas", "SELECT Name FROM Win32_Fan", r => Field(r,"Name"));
            Section(text, "Conectores enumerados pelo firmware", "SELECT InternalReferenceDesignator,ExternalReferenceDesignator FROM Win32_PortConnector", r => Field(r,"InternalReferenceDesignator")+" / "+Field(r,"ExternalReferenceDesignator"));
            if (steel)
                text.AppendLine("CONECTORES PREVISTOS NO MANUAL ASROCK")
                    .AppendLine("  CPU_FAN1 · CPU_FAN2/WP · CHA_FAN1/WP a CHA_FAN4/WP")
                    .AppendLine("  ADDR_LED1 · iluminação endereçável de 5 V")
                    .AppendLine();
        }
        Section(text, "Áudio", "SELECT Name FROM Win32_SoundDevice", r => Field(r,"Name"));
        Section(text, "Rede", "SELECT Name FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True", r => Field(r,"Name"));
        if (detail)
            Section(text, "Dispositivos Plug and Play presentes", "SELECT Name,PNPClass FROM Win32_PnPEntity WHERE Present=True", r => Field(r,"PNPClass")+" · "+Field(r,"Name"));

        return text.ToString();
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Only the single argument "--teste" enables test mode, which reports the driver state
            // but never runs the installer.
            bool test = args.Length == 1 && args[0] == "--teste";
            string reportPath = Path.Combine(root, "Hardware-detectado.txt");
            // Registry.GetValue returns null for a missing key and the default for a missing
            // value. Convert.ToString turns both into a string.
            string board = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", ""));
            string cpu = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", ""));
            string dependency = "Sem dependência adicional identificada.";
            string vendor = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "VendorIdentifier", ""));
            if ((vendor == "GenuineIntel" || vendor == "AuthenticAMD" || string.Equals(board, "X570 Steel Legend", StringComparison.OrdinalIgnoreCase)))
            {
                // The driver counts as installed only when both its service entry and its library
                // file in Program Files exist.
                bool pawn = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\PawnIO", "ImagePath", null) != null
                    && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO\\PawnIOLib.dll"));
                dependency = pawn ? "PawnIO já instalado." : "PawnIO necessário para leitura de sensores.";
                if (!pawn && !test)
                {
                    string installer = Path.Combine(root, "PawnIO_setup.exe");
                    // The checked file stays open, shared for reading only, until the installer
                    // ends, so it cannot be written or replaced between the check and the start.
                    using (var sha = SHA256.Create())
                    using (var input = File.OpenRead(installer))
                    {
                        // BitConverter yields uppercase hex pairs joined by dashes. Stripping the
                        // dashes makes it comparable with the uppercase constant. A mismatch
                        // throws, so Main returns 1 without writing a report.
                        if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "") != "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032")
                            throw new InvalidDataException("Falha na verificação do instalador PawnIO.");
                        using (var process = Process.Start(new ProcessStartInfo(installer, "-install -silent") { UseShellExecute = false }))
                        {
                            // Blocks until the installer finishes, so the status reflects its real
                            // exit code.
                            process.WaitForExit();
                            // Exit code 0 means success and 3010 asks for a restart. Any other
                            // code is reported as a failure with the number included.
                            dependency = process.ExitCode == 0 ? "PawnIO instalado." : process.ExitCode == 3010 ? "Reinicie o Windows para ativar PawnIO." : "Falha ao instalar PawnIO. Código " + process.ExitCode;
                        }
                    }
                }
            }
            // The header lines come first and the inventory last. Inventory(true) always includes
            // the detailed sections.
            File.WriteAllText(reportPath, "PULSE 1993 · " + DateTime.Now + Environment.NewLine + board + Environment.NewLine + cpu + Environment.NewLine + dependency + Environment.NewLine + Inventory(true));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
