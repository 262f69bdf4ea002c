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
            int num2 = *(ushort*)((byte*)inpixel + 2);
            int num = *(ushort*)((byte*)inpixel + 4);
            int num3 = (int)(this.multr_ * *(ushort*)inpixel);
            if (num3 < 0)
            {
                num3 = 0;
            }
            else if (num3 > 65535)
            {
                num3 = 65535;
            }
            num2 = (int)(this.multg_ * num2);
            if (num2 < 0)
            {
                num2 = 0;
            }
            else if (num2 > 65535)
            {
                num2 = 65535;
            }
            num = (int)(this.multb_ * num);
            if (num < 0)
            {
                num = 0;
            }
            else if (num > 65535)
            {
                num = 65535;
            }
            *(short*)outpixel = (short)num3;
            *(short*)((byte*)outpixel + 2) = (short)num2;
            *(short*)((byte*)outpixel + 4) = (short)num;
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
