using System;
using System.Runtime.InteropServices;

namespace light
{
  /* Invert Mask */
  class InvertMask : ImageTransform, IDisposable
  {
    public InvertMask()
    {}

    public unsafe virtual RawLayer *perform(RawLayer *l)
    {
      UInt32 count = (UInt32)l->width_ * (UInt32)l->height_;
      RawLayerPixel *c = l->target_;
      for (UInt32 i = 0; i < count; i++, c++)
      {
        c->alpha_ =(UInt16)(0xffff - c->alpha_);
      }

      return l;
    }

    //--- Disposing stuff ---

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
    {
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
