// Stand-in for WPF's System.Windows.Media.PixelFormat and PixelFormats (not on this platform): the bits per
// pixel of a tile layer's format; Gray8 and Gray16 only.
using System.Runtime.Serialization;

namespace System.Windows.Media
{
    [DataContract]
    public struct PixelFormat
    {
        [DataMember(Name = "BitsPerPixel")]
        private int bitsPerPixel;

        internal PixelFormat(int bitsPerPixel)
        {
            this.bitsPerPixel = bitsPerPixel;
        }

        public int BitsPerPixel => bitsPerPixel;
    }

    public static class PixelFormats
    {
        public static PixelFormat Gray8 { get; } = new PixelFormat(8);
        public static PixelFormat Gray16 { get; } = new PixelFormat(16);
    }
}
