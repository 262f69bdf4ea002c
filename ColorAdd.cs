/*
 * Adds a fixed signed offset to each of a pixel's three 16-bit colour channels and clamps each sum
 * to 0..65535. The result goes to the output pixel, and the 16-bit word at byte offset 6 is copied
 * through unchanged. The constructor stores the three offsets in public fields, and perform reads
 * them on every call. After clamping, the (short) casts keep the low 16 bits, so 65535 is written
 * as the bit pattern 0xFFFF. Dispose does no work.
 */
namespace light
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal class ColorAdd : PixelTransform, IDisposable
    {
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public ColorAdd(int addr, int addg, int addb)
        {
            this.addr_ = addr;
            this.addg_ = addg;
            this.addb_ = addb;
        }

        public virtual unsafe void perform(RawLayerPixel* inpixel, RawLayerPixel* outpixel)
        {
            int green = *(ushort*)((byte*)inpixel + 2);
            int blue = *(ushort*)((byte*)inpixel + 4);
            // Channels are read as unsigned 16-bit values at byte offsets 0, 2 and 4. Example: red
            // 65000 with addr_ 1000 gives 66000, which clamps to 65535; red 300 with addr_ -500
            // gives -200, which clamps to 0.
            int red = *(ushort*)inpixel + this.addr_;
            if (red < 0)
            {
                red = 0;
            }
            else if (red > 65535)
            {
                red = 65535;
            }
            green = this.addg_ + green;
            if (green < 0)
            {
                green = 0;
            }
            else if (green > 65535)
            {
                green = 65535;
            }
            blue = this.addb_ + blue;
            if (blue < 0)
            {
                blue = 0;
            }
            else if (blue > 65535)
            {
                blue = 65535;
            }
            *(short*)outpixel = (short)red;
            *(short*)((byte*)outpixel + 2) = (short)green;
            *(short*)((byte*)outpixel + 4) = (short)blue;
            *(ushort*)((byte*)outpixel + 6) = *(ushort*)((byte*)inpixel + 6);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public int addr_;

        public int addg_;

        public int addb_;
    }
}
