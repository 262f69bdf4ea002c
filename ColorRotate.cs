/*
 * Rotates colours around the red, green, blue cycle by blending each output channel from two input
 * channels with fixed weights. The constructor maps the angle to one of three 120-degree sectors,
 * which chooses the channel pairs. It also turns the position within the sector into two 14-bit
 * fixed-point weights that sum to 16384. perform applies those weights and copies the word at byte
 * offset 6 unchanged.
 */
namespace light
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal class ColorRotate : PixelTransform, IDisposable
    {
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe ColorRotate(float angle)
        {
            if (angle < 0f)
            {
                do
                {
                    angle += 360f;
                } while (angle < 0f);
            }
            if (angle >= 360f)
            {
                do
                {
                    angle -= 360f;
                } while (angle >= 360f);
            }
            // The angle is now in [0, 360): below 120 selects R_FROM_RG, below 240 selects
            // R_FROM_GB, and anything else selects R_FROM_BR.
            if (angle < 120f)
            {
                this.case_ = R_FROM_RG;
            }
            else if (angle < 240f)
            {
                this.case_ = R_FROM_GB;
            }
            else
            {
                this.case_ = R_FROM_BR;
            }
            if (angle >= 120f)
            {
                do
                {
                    angle -= 120f;
                } while (angle >= 120f);
            }
            // 0.008333334 is about 1/120, so f1 falls from 16384 at a sector's start toward 0 at
            // its end. Example: 30 degrees gives f1 about 12288 and f2_ 4096. 120 degrees gives
            // sector 1 with f1 16384, so red then comes wholly from green.
            int f1 = (int)((120f - angle) * 0.008333334f * 16384f);
            this.f1_ = f1;
            if (f1 < 0)
            {
                this.f1_ = 0;
            }
            if (this.f1_ > 16384)
            {
                this.f1_ = 16384;
            }
            this.f2_ = 16384 - this.f1_;
        }

        public virtual unsafe void perform(RawLayerPixel* inpixel, RawLayerPixel* outpixel)
        {
            int red = *(ushort*)inpixel;
            int green = *(ushort*)((byte*)inpixel + 2);
            int blue = *(ushort*)((byte*)inpixel + 4);
            int outred = 0;
            int outgreen = 0;
            int outblue = 0;
            // The case values equal R_FROM_RG, R_FROM_GB and R_FROM_BR. Because the weights sum to
            // 16384, the shift by FACT_SHIFT gives a weighted average within 0..65535, and the
            // largest possible sum, 16384 * 65535, fits in an int.
            switch (this.case_)
            {
            case 0:
                outred = (this.f2_ * green + this.f1_ * red) >> FACT_SHIFT;
                outgreen = (this.f2_ * blue + this.f1_ * green) >> FACT_SHIFT;
                outblue = (this.f2_ * red + this.f1_ * blue) >> FACT_SHIFT;
                break;
            case 1:
                outred = (this.f2_ * blue + this.f1_ * green) >> FACT_SHIFT;
                outgreen = (this.f2_ * red + this.f1_ * blue) >> FACT_SHIFT;
                outblue = (this.f2_ * green + this.f1_ * red) >> FACT_SHIFT;
                break;
            case 2:
                outred = (this.f2_ * red + this.f1_ * blue) >> FACT_SHIFT;
                outgreen = (this.f2_ * green + this.f1_ * red) >> FACT_SHIFT;
                outblue = (this.f2_ * blue + this.f1_ * green) >> FACT_SHIFT;
                break;
            }
            *(short*)outpixel = (short)outred;
            *(short*)((byte*)outpixel + 2) = (short)outgreen;
            *(short*)((byte*)outpixel + 4) = (short)outblue;
            *(ushort*)((byte*)outpixel + 6) = *(ushort*)((byte*)inpixel + 6);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public int case_;

        public static int R_FROM_RG = 0;

        public static int R_FROM_GB = 1;

        public static int R_FROM_BR = 2;

        public int f1_;

        public int f2_;

        public static int FACT_SHIFT = 14;
    }
}
