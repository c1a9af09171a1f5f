/*
 * Drives RGB lighting on three kinds of hardware: the motherboard and two memory modules over the
 * SMBus through the PawnIO driver library, and one graphics card over the NVIDIA driver's I2C
 * interface. SetHardwareColor is the entry point for the board and the memory. It takes a
 * system-wide mutex, opens or reuses a Polychrome, selects the SMBus port, writes, and then
 * restores the previous port. StrixLighting is used on its own: NativeEffect starts a stored
 * effect, and Apply switches the card to direct colours. With frame set, both classes skip
 * identity checks and write only bytes that changed since the last call.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Linq;
using Microsoft.Win32;

class Polychrome : IDisposable {
	/// <summary>
	/// Absolute path, so the driver library must be installed at exactly this location or the first
	/// P/Invoke call fails to load.
	/// </summary>
	private const string Api = @"C:\Program Files\PawnIO\PawnIOLib.dll";
	[DllImport(Api,EntryPoint="pawnio_open")] private static extern int pawnio_open(out IntPtr h);
	[DllImport(Api,EntryPoint="pawnio_close")] private static extern int pawnio_close(IntPtr h);
	[DllImport(Api,EntryPoint="pawnio_load")] private static extern int pawnio_load(IntPtr h,byte[] module,UIntPtr length);
	/// <summary>
	/// Input and output are arrays of 64-bit words; outputs gives the capacity of output, and
	/// actual is returned but never read by the callers.
	/// </summary>
	[DllImport(Api,EntryPoint="pawnio_execute")] private static extern int pawnio_execute(IntPtr h,string command,ulong[] input,UIntPtr inputs,[Out] ulong[] output,UIntPtr outputs,out UIntPtr actual);

	private void DirectByte(int addr,int reg,byte val,bool frame){
		// Packs module address and register into one cache key, e.g. addr 0x72 and reg 0x8100 give
		// 0x728100.
		int key=(addr<<16)|reg;byte current;
		// In frame mode a byte equal to the cached value is skipped; outside frame mode it is
		// always written and the cache is refreshed.
		if(frame && memoryBytes.TryGetValue(key,out current) && current==val) return;
		SetMemoryRegister(addr,reg,val);
		memoryBytes[key]=val;
	}

	/// <summary>
	/// boardPixels caches the ARGB last written to each of the 14 board LEDs, indexed by loop index
	/// and not by hardware pixel number.
	/// </summary>
	private IntPtr handle;private readonly int?[] boardPixels=new int?[14];private readonly System.Collections.Generic.Dictionary<int,byte> memoryBytes=new System.Collections.Generic.Dictionary<int,byte>();

	public Polychrome(){
		var model=Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS","BaseBoardProduct",""));
		// Refuses to run unless the registry baseboard product matches the single profile this
		// code supports.
		if(!string.Equals(model,"X570 Steel Legend",StringComparison.OrdinalIgnoreCase)) throw new Exception("Modelo sem perfil Polychrome.");
		Marshal.ThrowExceptionForHR(pawnio_open(out handle));
		try{
			using(var stream=typeof(Polychrome).Assembly.GetManifestResourceStream("PIIX4"))
			using(var reader=new BinaryReader(stream)){
				var module=reader.ReadBytes((int)stream.Length);
				Marshal.ThrowExceptionForHR(pawnio_load(handle,module,(UIntPtr)module.Length));
			}
		}catch{Dispose();throw;}
	}
	public void Dispose(){if(handle!=IntPtr.Zero){pawnio_close(handle);handle=IntPtr.Zero;}}
	private ulong[] Call(string op,ulong[] data,int size){
		var output=new ulong[size];UIntPtr actual;
		Marshal.ThrowExceptionForHR(pawnio_execute(handle,op,data,(UIntPtr)data.Length,output,(UIntPtr)size,out actual));
		return output;
	}
	/// <summary>
	/// Returns the port value the module reports; SetHardwareColor passes -1 first and keeps the
	/// result as the port to restore.
	/// </summary>
	public int Port(int port){return (int)Call("ioctl_piix4_port_sel",new ulong[]{(ulong)port},1)[0];}
	public byte[] Read(int reg){
		// The five output words give 40 bytes; byte 0 is the block length and the payload follows.
		var output=Call("ioctl_smbus_xfer",new ulong[]{106,1,(ulong)reg,5,0,0,0,0,0},5);
		var raw=new byte[40];Buffer.BlockCopy(output,0,raw,0,raw.Length);
		// More than 32 bytes would overrun the 40-byte buffer, so a larger length is rejected.
		if(raw[0]>32) throw new IOException("Resposta SMBus inválida.");
		var payload=new byte[raw[0]];Array.Copy(raw,1,payload,0,payload.Length);return payload;
	}
	private void WriteBlock(byte reg,params byte[] payload){
		// Payload is limited to 7 bytes, because the count byte and the data must fit in the
		// single 64-bit word sent below.
		var raw=new byte[8];raw[0]=(byte)payload.Length;payload.CopyTo(raw,1);
		Call("ioctl_smbus_xfer",new ulong[]{106,0,reg,5,BitConverter.ToUInt64(raw,0),0,0,0,0},5);
		Thread.Sleep(1);
	}
	private ulong Transfer(int addr,int reg,int rw,int type,int value){
		return Call("ioctl_smbus_xfer",new ulong[]{(uint)addr,(uint)rw,(uint)reg,(uint)type,(uint)value,0,0,0,0},5)[0];
	}
	private byte MemoryRegister(int addr,int reg){
		// Selects the 16-bit register by writing it byte-swapped to command 0, e.g. 0x8160 becomes
		// 0x6081; the read from 0x81 then returns that register.
		Transfer(addr,0,0,3,((reg&0xff)<<8)|(reg>>8));
		return (byte)Transfer(addr,0x81,1,2,0);
	}
	public string MemoryName(int addr){
		if(!HasMemoryLights(addr)) return "";
		// Reads 16 name bytes from 0x1000..0x100F, then appends the value at 0x1C02 after " / ".
		var raw=new byte[16];for(int i=0;i<16;i++) raw[i]=MemoryRegister(addr,0x1000+i);
		return Encoding.ASCII.GetString(raw).TrimEnd('\0')+" / "+MemoryRegister(addr,0x1c02);
	}
	public bool HasMemoryLights(int address){
		for(int i=0;i<16;i++){
			// Detection requires command 0xA0+i to read back i for all 16 values; the first
			// mismatch returns false.
			var data=Call("ioctl_smbus_xfer",new ulong[]{(ulong)address,1,(uint)(0xa0+i),2,0,0,0,0,0},5);
			if((byte)data[0]!=i) return false;
		}
		return true;
	}
	private void SetMemoryRegister(int addr,int reg,byte value){
		Transfer(addr,0,0,3,((reg&0xff)<<8)|(reg>>8));
		Transfer(addr,1,0,2,value);
	}
	private void PaintMemory(Color c,bool frame,int effect,int speed,long? bands){
		// Outside frame mode, both modules at 0x72 and 0x73 must report the expected name and
		// suffix before anything is written.
		if(!frame) foreach(var addr in new[]{0x72,0x73}) if(MemoryName(addr)!="AUDA0-E6K5-0101 / 8") throw new IOException("O par de módulos A-DATA não corresponde ao perfil validado.");
		foreach(var addr in new[]{0x72,0x73}) {
			if(effect!=0){
				// Colours are stored R, B, G at a stride of 3, eight LEDs from 0x8160. Effect 5
				// leaves the stored colours untouched.
				if(effect!=5) for(int i=0;i<8;i++){int reg=0x8160+3*i;SetMemoryRegister(addr,reg,c.R);SetMemoryRegister(addr,reg+1,c.B);SetMemoryRegister(addr,reg+2,c.G);}
				// Effect 16 is written to the device as 2; the read-back on the next line expects
				// the same mapped value.
				SetMemoryRegister(addr,0x8021,(byte)(effect==16?2:effect));SetMemoryRegister(addr,0x8022,(byte)speed);SetMemoryRegister(addr,0x8023,0);SetMemoryRegister(addr,0x8020,0);SetMemoryRegister(addr,0x80a0,1);
				if(MemoryRegister(addr,0x8021)!=(effect==16?2:effect)||MemoryRegister(addr,0x8020)!=0)throw new IOException("A RAM não confirmou o efeito.");
				continue;
			}
			// Register 0x8020 is set to 1 here for direct colours, while the effect path sets it
			// to 0.
			if(!frame){SetMemoryRegister(addr,0x8020,1);SetMemoryRegister(addr,0x80a0,1);}
			for(int i=0;i<8;i++){
				// With bands, each LED takes its own colour from the packed value, so c ends as
				// the last LED's colour.
				if(bands!=null)c=VuColors.Pixel(bands.Value,i,8);
				int reg=0x8100+3*i;DirectByte(addr,reg,c.R,frame);DirectByte(addr,reg+1,c.B,frame);DirectByte(addr,reg+2,c.G,frame);
			}
			// Read-back checks each LED against the colour written to it.
			if(!frame)for(int i=0;i<8;i++){if(bands!=null)c=VuColors.Pixel(bands.Value,i,8);int reg=0x8100+3*i;if(MemoryRegister(addr,reg)!=c.R||MemoryRegister(addr,reg+1)!=c.B||MemoryRegister(addr,reg+2)!=c.G)throw new IOException("A RAM retornou uma cor diferente no módulo "+addr.ToString("X2")+".");}
		}
	}

	// Cor manual da placa.
	public static void SetBoardColor(Color color){SetHardwareColor(color,false);}

	public static void SetHardwareColor(Color color,bool memory,bool frame=false,int effect=0,int speed=2,long? bands=null,Polychrome retained=null){
		using(var mutex=new Mutex(false,"Global\\Access_SMBUS.HTP.Method")){
			bool own=false;
			try{
				// An abandoned mutex still grants ownership, so a crashed previous holder does not
				// block the bus.
				try{own=mutex.WaitOne(2500);}catch(AbandonedMutexException){own=true;}
				if(!own)throw new IOException("Barramento ocupado.");
				// A caller-supplied instance is used but not disposed; only an instance created
				// here is closed.
				using(var opened=retained==null?new Polychrome():null){
					var hardware=retained??opened;
					int old=hardware.Port(-1);
					try{
						// The memory path returns inside the try, so the finally still restores
						// the old port.
						if(memory){hardware.Port(0);hardware.PaintMemory(color,frame,effect,speed,bands);return;}
						hardware.Port(1);
						if(!frame){
							var banner=hardware.Read(0x00);var id=hardware.Read(0x33);
							if(!banner.SequenceEqual(new byte[]{3,4})||!id.SequenceEqual(new byte[]{1,1,0,6,5,0x50}))throw new IOException("Perfil de iluminação diferente do validado para a X570 Steel Legend.");
						}
						if(!frame){
							// Maps effect to a mode byte: 5→30, 8→28, 7→29, 2 or 16→18, 3→19,
							// anything else→17.
							byte mode=effect==5?(byte)30:effect==8?(byte)28:effect==7?(byte)29:effect==2||effect==16?(byte)18:effect==3?(byte)19:(byte)17;
							hardware.WriteBlock(0x30,mode);
							if(effect!=0){
								// speed indexes a five-entry table, so it must be 0..4 or the
								// indexing throws.
								int[] codes=effect==5?new[]{2,5,8,13,18}:mode==18?new[]{2,4,6,8,10}:mode==19?new[]{5,40,77,120,160}:new[]{2,9,17,24,32};
								hardware.WriteBlock(mode,(byte)codes[speed]);
							}
						}
						// Effect 5 keeps whatever colours the board already holds.
						if(effect==5)return;
						for(int i=0;i<=13;i++){
							if(bands!=null)color=VuColors.Pixel(bands.Value,i,14);
							if(frame&&hardware.boardPixels[i]==color.ToArgb())continue;
							// Loop index 13 addresses hardware pixel 25; indices 0..12 map to
							// themselves.
							int pixel=i==13?25:i;
							// The mask sets bits 2..12, so pixels 2..12 receive G,R,B, while 0, 1
							// and 25 receive R,G,B.
							bool swapped=(0x1ffc&(1<<pixel))!=0;
							hardware.WriteBlock(0x31,(byte)pixel);
							hardware.WriteBlock(0x34,swapped?color.G:color.R,swapped?color.R:color.G,color.B);
							hardware.boardPixels[i]=color.ToArgb();
						}
					}finally{hardware.Port(old);}
				}
			}finally{if(own)mutex.ReleaseMutex();}
		}
	}
}

class StrixLighting {
	[StructLayout(LayoutKind.Sequential)] private struct Transfer {
		public uint version,mask;public byte ddc,address;public IntPtr reg;public uint regLength;
		public IntPtr data;public uint length,speed,freq;public byte port;public uint specified;
	}
	private delegate int Init();
	private delegate int Enumerate([Out] IntPtr[] handles,out int count);
	private delegate int Pci(IntPtr handle,out uint dev,out uint subsystem,out uint rev,out uint ext);
	private delegate int Io(IntPtr gpu,ref Transfer t,ref uint state);

	[DllImport("nvapi64.dll",EntryPoint="nvapi_QueryInterface")]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	private static extern IntPtr Query(uint id);
	/// <summary>
	/// Resolves a driver function by numeric id and wraps it in delegate type T; a zero pointer
	/// means the driver lacks it.
	/// </summary>
	private static T Api<T>(uint id) where T:class{
		var p=Query(id);
		if(p==IntPtr.Zero)throw new IOException("O driver NVIDIA não oferece esta interface.");
		return Marshal.GetDelegateForFunctionPointer(p,typeof(T)) as T;
	}
	private static void Check(int n){if(n!=0)throw new IOException("O driver de iluminação NVIDIA retornou "+n+".");}

	private IntPtr gpu;private Io read,write;
	/// <summary>
	/// validatedCount is the LED count from the last full check; 0 forces Apply to re-identify.
	/// </summary>
	private int validatedCount;
	/// <summary>
	/// Cache of the last byte written per register, used only in frame mode.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<int,byte> directBytes=new System.Collections.Generic.Dictionary<int,byte>();
	public StrixLighting(){
		Check(Api<Init>(0x0150e828)());
		// Room for 64 handles; count gives how many were filled.
		var found=new IntPtr[64];int count;
		Check(Api<Enumerate>(0xe5ac921f)(found,out count));
		var pci=Api<Pci>(0x2ddfb66e);
		for(int i=0;i<count;i++){
			uint dev,sub,rev,ext;
			// The first handle whose PCI device and subsystem ids both match is kept.
			if(pci(found[i],out dev,out sub,out rev,out ext)==0&&dev==0x248210deu&&sub==0x880e1043u){gpu=found[i];break;}
		}
		if(gpu==IntPtr.Zero)throw new IOException("A ROG Strix RTX 3070 Ti OC não foi localizada.");
		read=Api<Io>(0x4d7b0709);write=Api<Io>(0x283ac65a);
	}
	private byte Send(bool reading,byte reg,params byte[] data){
		var r=GCHandle.Alloc(new byte[]{reg},GCHandleType.Pinned);
		var d=GCHandle.Alloc(data,GCHandleType.Pinned);
		try{
			// version packs the struct size with 0x30000. The bus address is fixed at 0xCE on port
			// 1.
			var t=new Transfer{version=(uint)(Marshal.SizeOf(typeof(Transfer))|0x30000),address=0xce,
				reg=r.AddrOfPinnedObject(),regLength=1,data=d.AddrOfPinnedObject(),length=(uint)data.Length,
				speed=65535,port=1,specified=1};
			// Returns data[0], which after a read holds the byte received.
			uint state=0;Check((reading?read:write)(gpu,ref t,ref state));return data[0];
		}finally{d.Free();r.Free();}
	}
	/// <summary>
	/// Writes the register high byte then low byte to 0, then reads the value from 0x81.
	/// </summary>
	private byte Read(int reg){Send(false,0,(byte)(reg>>8),(byte)reg);return Send(true,0x81,0);}
	private void Set(int reg,byte val){Send(false,0,(byte)(reg>>8),(byte)reg);Send(false,1,val);}
	public string Identify(){
		for(int i=0;i<16;i++) if(Send(true,(byte)(0xa0+i),0)!=i) throw new IOException("Assinatura ENE ausente.");
		var raw=new byte[16];for(int i=0;i<16;i++) raw[i]=Read(0x1000+i);
		return Encoding.ASCII.GetString(raw).TrimEnd('\0');
	}
	public void NativeEffect(int mode,Color color,int speed){
		if(Identify()!="AUMA0-E6K5-0107")throw new IOException("Firmware incompatível.");
		// The LED count comes from 0x1C03 and must be 1..32.
		int count=Read(0x1c03);if(count<1||count>32)throw new IOException("Configuração de LEDs desconhecida.");
		if(mode!=5)for(int i=0;i<count;i++){int r=0x8160+3*i;Set(r,color.R);Set(r+1,color.B);Set(r+2,color.G);}
		Set(0x8021,(byte)mode);Set(0x8022,(byte)speed);Set(0x8023,0);Set(0x8020,0);Set(0x80a0,1);
		if(Read(0x8021)!=mode||Read(0x8020)!=0)throw new IOException("A GPU não confirmou o efeito.");
		// Resetting the count makes the next Apply revalidate and switch the card back to direct
		// mode.
		validatedCount=0;
	}
	private void Direct(int reg,byte val,bool frame){
		byte current;
		if(frame&&directBytes.TryGetValue(reg,out current)&&current==val) return;
		Set(reg,val);directBytes[reg]=val;
	}
	public int Apply(Color c,bool frame=false,long? bands=null) {
		int n=validatedCount;
		// A frame with a known count skips identification and mode setup and only writes changed
		// bytes.
		if(!frame||n==0){
			string name=Identify();if(name!="AUMA0-E6K5-0107") throw new IOException("Firmware sem perfil validado: "+name);
			n=Read(0x1c03);if(n<1||n>32)throw new IOException("Configuração de LEDs desconhecida.");
			Set(0x8020,1);Set(0x80a0,1);validatedCount=n;
		}
		for(int i=0;i<n;i++){
			if(bands!=null)c=VuColors.Pixel(bands.Value,i,n);
			// LED i occupies 0x8100+3i..+2 in R, B, G order, e.g. LED 2 at 0x8106..0x8108.
			int r=0x8100+3*i;Direct(r,c.R,frame);Direct(r+1,c.B,frame);Direct(r+2,c.G,frame);
		}
		// Only the first LED is read back, against the colour written to it.
		if(bands!=null)c=VuColors.Pixel(bands.Value,0,n);
		if(!frame && (Read(0x8100)!=c.R || Read(0x8101)!=c.B || Read(0x8102)!=c.G)) throw new IOException("A leitura de retorno divergiu da cor enviada.");
		// Returns the LED count used, which the caller can feed back as the pixel count for bands.
		return n;
	}
}
