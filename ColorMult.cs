/*
 * Scales each of a pixel's three 16-bit colour channels by its own float factor, truncates the
 * product toward zero and clamps it to 0..65535. The results go to the output pixel, and the word
 * at byte offset 6 is copied unchanged. The constructor sets the factors once, and every perform
 * call reads them.
 */
namespace light
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal class ColorMult : PixelTransform, IDisposable
    {
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public ColorMult(float multr, float multg, float multb)
        {
            this.multr_ = multr;
            this.multg_ = multg;
            this.multb_ = multb;
        }

        public virtual unsafe void perform(RawLayerPixel* inpixel, RawLayerPixel* outpixel)
        {
            int green = *(ushort*)((byte*)inpixel + 2);
            int blue = *(ushort*)((byte*)inpixel + 4);
            // Example: green 40000 with multg_ 1.5 gives 60000, and with 2.0 gives 80000, which
            // clamps to 65535. Any negative factor yields 0, because the product is either
            // negative and clamped or truncates to zero.
            int red = (int)(this.multr_ * *(ushort*)inpixel);
            if (red < 0)
            {
                red = 0;
            }
            else if (red > 65535)
            {
                red = 65535;
            }
            green = (int)(this.multg_ * green);
            if (green < 0)
            {
                green = 0;
            }
            else if (green > 65535)
            {
                green = 65535;
            }
            blue = (int)(this.multb_ * blue);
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

        public float multr_;

        public float multg_;

        public float multb_;
    }
}
