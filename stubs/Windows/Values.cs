// Stand-in for Windows.UI.Color and Windows.Storage.Streams.IBuffer from the Windows Runtime, and for
// System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions (AsBuffer, ToArray)
// of System.Runtime.WindowsRuntime.dll. Only the members Galvatia uses.
using System;
using Windows.Storage.Streams;

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }

        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    sealed class ArrayBuffer : IBuffer
    {
        public readonly byte[] Bytes;
        public ArrayBuffer(byte[] bytes) { Bytes = bytes; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>A buffer over the same array (no copy), as the real one does.</summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null) throw new ArgumentNullException("source");
            return new ArrayBuffer(source);
        }

        /// <summary>A new array with the buffer's bytes.</summary>
        public static byte[] ToArray(this IBuffer source)
        {
            if (source == null) throw new ArgumentNullException("source");
            var own = source as ArrayBuffer;
            if (own == null) throw new ArgumentException("Not a buffer of this assembly.", "source");
            return (byte[])own.Bytes.Clone();
        }
    }
}
