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
            int num = *(ushort*)((byte*)inpixel + 2);
            int num3 = *(ushort*)((byte*)inpixel + 4);
            int num2 = *(ushort*)inpixel + this.addr_;
            if (num2 < 0)
            {
                num2 = 0;
            }
            else if (num2 > 65535)
            {
                num2 = 65535;
            }
            num = this.addg_ + num;
            if (num < 0)
            {
                num = 0;
            }
            else if (num > 65535)
            {
                num = 65535;
            }
            num3 = this.addb_ + num3;
            if (num3 < 0)
            {
                num3 = 0;
            }
            else if (num3 > 65535)
            {
                num3 = 65535;
            }
            *(short*)outpixel = (short)num2;
            *(short*)((byte*)outpixel + 2) = (short)num;
            *(short*)((byte*)outpixel + 4) = (short)num3;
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
