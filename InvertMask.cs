/*
 * Inverts the 16-bit alpha of every pixel in place and returns the same layer. For example, alpha
 * 0 becomes 65535 and 1000 becomes 64535.
 */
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
      RawLayerPixel *pixel = l->target_;
      for (UInt32 i = 0; i < count; i++, pixel++)
      {
        pixel->alpha_ =(UInt16)(0xffff - pixel->alpha_);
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
