/*
 * Drives RGB lighting on one motherboard model and a pair of memory modules over SMBus, through
 * the PawnIO library and an embedded PIIX4 module. SetHardwareColor is the entry point: it takes a
 * system-wide named mutex, then uses a retained instance or builds a temporary one. It saves the
 * current port, selects port 0 for memory or port 1 for the board, and restores the port
 * afterwards. Every SMBus transfer goes through Call. In frame mode, validation and read-back are
 * skipped, and per-instance caches drop writes of unchanged values, so only a retained instance
 * keeps those caches across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Drawing;

internal class Polychrome : IDisposable {
    #region Win32Bridge

    /// <summary>
    /// Absolute install path of the PawnIO library. All four imports below bind to it, so the class
    /// cannot load if the library is elsewhere.
    /// </summary>
    const string Api = @"C:\Program Files\PawnIO\PawnIOLib.dll";
    /// <summary>
    /// Driver handle from pawnio_open. It is zero after Dispose, which makes Dispose safe to call
    /// twice.
    /// </summary>
    IntPtr handle;

    [DllImport(Api, CallingConvention = CallingConvention.StdCall)] static extern int pawnio_open(out IntPtr h);
    [DllImport(Api, CallingConvention = CallingConvention.StdCall)] static extern int pawnio_close(IntPtr h);
    [DllImport(Api, CallingConvention = CallingConvention.StdCall)] static extern int pawnio_load(IntPtr h, byte[] module, UIntPtr length);
    [DllImport(Api, CallingConvention = CallingConvention.StdCall)] static extern int pawnio_execute(IntPtr h, [MarshalAs(UnmanagedType.LPStr)] string command, ulong[] input, UIntPtr inputs, [Out] ulong[] output, UIntPtr outputs, out UIntPtr actual);

    #endregion

    /// <summary>
    /// Last ARGB written to each of the 14 board LEDs, indexed by physical position. A null entry
    /// means the LED has not been written yet, so it never matches a colour.
    /// </summary>
    readonly int?[] boardPixels = new int?[14];
    /// <summary>
    /// Last byte written per memory register, keyed by (addr &lt;&lt; 16) | reg. For example,
    /// module 0x72 and register 0x8100 give key 0x728100.
    /// </summary>
    readonly Dictionary<int, byte> memoryBytes = new Dictionary<int, byte>();

    public Polychrome() {
        const string PackagedBoard = "X570 Steel Legend";
        // A missing registry value falls back to "" and fails the comparison, so only this exact
        // board name, ignoring case, gets past this check.
        if (!string.Equals(Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", "")), PackagedBoard, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Modelo sem perfil Polychrome.");
        // HRESULT results are turned into exceptions, so a failed open stops construction before
        // any module is loaded.
        Marshal.ThrowExceptionForHR(pawnio_open(out handle));
        try {
            using (Stream stream = typeof(Polychrome).Assembly.GetManifestResourceStream("PIIX4"))
            using (BinaryReader reader = new BinaryReader(stream)) {
                byte[] module = reader.ReadBytes((int)stream.Length);
                Marshal.ThrowExceptionForHR(pawnio_load(handle, module, (UIntPtr)module.Length));
            }
        } catch { Dispose(); throw; }
    }

    public void Dispose() { if (handle != IntPtr.Zero) { pawnio_close(handle); handle = IntPtr.Zero; } }
    /// <summary>
    /// Every driver command passes through here. The output array is sized by the caller, and any
    /// failing HRESULT is thrown.
    /// </summary>
    ulong[] Call(string op, ulong[] data, int size) { ulong[] output = new ulong[size]; UIntPtr actual; Marshal.ThrowExceptionForHR(pawnio_execute(handle, op, data, (UIntPtr)data.Length, output, (UIntPtr)size, out actual)); return output; }
    public int Port(int port) { return (int)Call("ioctl_piix4_port_sel", new ulong[] { (ulong)port }, 1)[0]; }
    /// <summary>
    /// Block read at fixed address 106, following Transfer's input layout of address, direction,
    /// register, type. The 40 output bytes are copied out little-endian. Byte 0 is the length, and
    /// anything above 32 is rejected. The data bytes that follow it are returned.
    /// </summary>
    public byte[] Read(int reg) { ulong[] input = new ulong[9]; input[0]=106; input[1]=1; input[2]=(ulong)reg; input[3]=5; ulong[] output = Call("ioctl_smbus_xfer", input, 5); byte[] raw = new byte[sizeof(ulong)*5]; Buffer.BlockCopy(output,0,raw,0,raw.Length); if (raw[0]>32) throw new IOException("Resposta SMBus inválida."); byte[] data = new byte[(int)raw[0]]; Array.Copy(raw,1,data,0,data.Length); return data; }
    /// <summary>
    /// Block write with direction 0 to the same address. The length and payload are packed into the
    /// 8 bytes of input[4], so only 7 payload bytes fit. Each write is followed by a 1 ms pause.
    /// </summary>
    void WriteBlock(byte reg, params byte[] payload) { ulong[] input=new ulong[9]; input[0]=106; input[2]=reg; input[3]=5; byte[] raw=new byte[8]; raw[0]=(byte)payload.Length; payload.CopyTo(raw,1); input[4]=BitConverter.ToUInt64(raw,0); Call("ioctl_smbus_xfer",input,5); Thread.Sleep(1);}
    ulong Transfer(int addr,int reg,int rw,int type,int value){ ulong[] input=new ulong[9]; input[0]=(uint)addr; input[1]=(uint)rw; input[2]=(uint)reg; input[3]=(uint)type; input[4]=(uint)value; return Call("ioctl_smbus_xfer",input,5)[0];}
    /// <summary>
    /// The 16-bit register is sent byte-swapped, then one byte is read back. For example, 0x8160 is
    /// sent as 0x6081.
    /// </summary>
    byte MemoryRegister(int addr,int reg){ Transfer(addr,0,0,3,((reg&0xff)<<8)|(reg>>8)); return (byte)Transfer(addr,0x81,1,2,0); }
    /// <summary>
    /// Returns "" when the module fails the probe. Otherwise it reads 16 ASCII bytes from 0x1000
    /// onward, trims trailing NULs, and appends " / " plus the byte at 0x1c02.
    /// </summary>
    public string MemoryName(int addr){ if (!HasMemoryLights(addr)) return ""; byte[] name=new byte[16]; for(int index=0;index<16;index++)name[index]=MemoryRegister(addr,0x1000+index); return Encoding.ASCII.GetString(name).TrimEnd((char)0)+" / "+MemoryRegister(addr,0x1c02); }
    /// <summary>
    /// Reads registers 0xa0 to 0xaf and requires each one to echo its own index, 0 to 15. The first
    /// mismatch returns false.
    /// </summary>
    public bool HasMemoryLights(int address){ for(int index=0;index<16;index++){ ulong[] input=new ulong[9]; input[0]=(ulong)address; input[1]=1; input[2]=(uint)(0xa0+index); input[3]=2; if((byte)Call("ioctl_smbus_xfer",input,5)[0] != index) return false;} return true;}
    /// <summary>
    /// PaintMemory writes both modules, 0x72 and 0x73. A nonzero effect sets a hardware effect, and
    /// effect 0 writes direct per-LED colours. Colour bytes are stored in R, B, G order.
    /// </summary>
    void SetMemoryRegister(int addr,int reg,byte value){Transfer(addr,0,0,3,((reg&0xff)<<8)|(reg>>8));Transfer(addr,1,0,2,value);}    void PaintMemory(Color c,bool frame,int effect,int speed,long? bands){
        if(!frame)foreach(int addr in new[]{0x72,0x73})if(MemoryName(addr)!="AUDA0-E6K5-0101 / 8")throw new IOException("O par de módulos A-DATA não corresponde ao perfil validado.");
        foreach(int addr in new[]{0x72,0x73}){
            if(effect!=0) {
                // Effect 5 leaves the static colour registers untouched.
                if(effect!=5)for(int led=0;led<8;led++){int reg=0x8160+led*3; SetMemoryRegister(addr,reg,c.R); SetMemoryRegister(addr,reg+1,c.B); SetMemoryRegister(addr,reg+2,c.G);}
                // Effect 16 is sent to the RAM as 2, and the read-back below expects that same
                // mapped value.
                SetMemoryRegister(addr,0x8021,(byte)(effect==16?2:effect));
                SetMemoryRegister(addr,0x8022,(byte)speed);
                SetMemoryRegister(addr,0x8023,0);
                SetMemoryRegister(addr,0x8020,0);
                SetMemoryRegister(addr,0x80a0,1);
                if(MemoryRegister(addr,0x8021)!=(effect==16?2:effect)||MemoryRegister(addr,0x8020)!=0)throw new IOException("A RAM não confirmou o efeito.");
            } else {
                // Direct-mode enable is written only outside frame mode, so frames write colours
                // alone.
                if(!frame){SetMemoryRegister(addr,0x8020,1);SetMemoryRegister(addr,0x80a0,1);}
                // With bands, each LED takes its own colour, and the check below compares each LED
                // with its own colour.
                for(int led=0;led<8;led++){if(bands.HasValue)c=VuColors.Pixel(bands.Value,led,8);int reg=0x8100+led*3;DirectByte(addr,reg,c.R,frame);DirectByte(addr,reg+1,c.B,frame);DirectByte(addr,reg+2,c.G,frame);}
                // The read-back recomputes each LED's colour the same way as the write loop, so
                // the two loops must stay in step.
                if(!frame){for(int led=0;led<8;led++){if(bands.HasValue)c=VuColors.Pixel(bands.Value,led,8);int reg=0x8100+led*3;if(MemoryRegister(addr,reg)!=c.R||MemoryRegister(addr,reg+1)!=c.B||MemoryRegister(addr,reg+2)!=c.G)throw new IOException("A RAM retornou uma cor diferente no módulo "+addr.ToString("X2")+".");}}
            }
        }
    }

    /// <summary>
    /// In frame mode, a byte equal to the cached value is skipped. The cache is updated after every
    /// write, including writes outside frame mode.
    /// </summary>
    void DirectByte(int addr,int reg,byte val,bool frame){int a=(addr<<16)|reg;byte old;if(frame&&memoryBytes.TryGetValue(a,out old)&&old==val)return;SetMemoryRegister(addr,reg,val);memoryBytes[a]=val;}
    public static void SetBoardColor(Color color) { SetHardwareColor(color,false); }
    public static void SetHardwareColor(Color color,bool memory,bool frame=false,int effect=0,int speed=2,long? bands=null,Polychrome retained=null) {
        using (Mutex smBusLock = new Mutex(false, "Global\\Access_SMBUS.HTP.Method")) {
            bool ownsLock=false;
            try {
            // An abandoned mutex is still acquired, so it counts as owned.
            try{ownsLock=smBusLock.WaitOne(2500);}catch(AbandonedMutexException){ownsLock=true;}
            if(!ownsLock)throw new IOException("Barramento ocupado.");
            // A temporary instance is created and disposed only when no retained one is passed in.
            using (Polychrome client=retained==null?new Polychrome():null) {
                Polychrome hardware=retained??client;
                // The value from Port(-1) is kept as previous and restored in the finally block,
                // even after the memory path returns early.
                int previous=hardware.Port(-1);
                try {
                    if (memory) { hardware.Port(0); hardware.PaintMemory(color,frame,effect,speed,bands); return; }
                    hardware.Port(1);
                    // Validate the board profile before writing.
                    if(!frame){byte[] ids=hardware.Read(0x00), configuration=hardware.Read(0x33);
                    if(!ids.SequenceEqual(new byte[]{0x03,0x04})||!configuration.SequenceEqual(new byte[]{1,1,0,6,5,0x50}))throw new IOException("Perfil de iluminação diferente do validado para a X570 Steel Legend.");}
                    // Maps effect to a board mode, with 17 as the default. For example, effect 3
                    // gives mode 19.
                    if(!frame){byte mode;switch(effect){case 2:case 16:mode=18;break;case 3:mode=19;break;case 7:mode=29;break;case 8:mode=28;break;case 5:mode=30;break;default:mode=17;break;}
                    hardware.WriteBlock(0x30,mode);
                    if(effect!=0){
                        // Speed indexes a five-entry table, so it must be 0 to 4. For example,
                        // mode 19 with speed 2 writes 77.
                        int[] values = effect==5 ? new[]{2,5,8,13,18} : (mode==18 ? new[]{2,4,6,8,10} : (mode==19 ? new[]{5,40,77,120,160} : new[]{2,9,17,24,32}));
                        hardware.WriteBlock(mode, (byte)values[speed]);
                    }}
                    // Effect 5 stops after setting the mode and writes no per-LED colours.
                    if(effect==5)return;
                    IEnumerable<byte> range=Enumerable.Range(0,14).Select(i=>(byte)i);
                    foreach(byte i in range){
                        if(bands!=null)color=VuColors.Pixel(bands.Value,i,14);
                        if(frame&&hardware.boardPixels[i]==color.ToArgb())continue;
                        // Physical LED 13 is addressed as 25.
                        int logicalLed = i==13 ? 25 : i;
                        // The mask sets bits 2 through 12, so logical LEDs 2 to 12 get red and
                        // green swapped, while 0, 1 and 25 do not.
                        bool swapped = (0x1ffc & (1 << logicalLed)) != 0;
                        hardware.WriteBlock(0x31, (byte)logicalLed);
                        hardware.WriteBlock(0x34, swapped ? color.G : color.R, swapped ? color.R : color.G, color.B);
                        hardware.boardPixels[i]=color.ToArgb();
                    }
                } finally { hardware.Port(previous); }
            }
            } finally { if (ownsLock) smBusLock.ReleaseMutex(); }
        }
    }
}
