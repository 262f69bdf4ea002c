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
      UInt32 count = (UInt32)l->width * (UInt32)l->height;
      RawLayerPixel *c = l->c;
      for (UInt32 i = 0; i < count; i++, c++)
      {
        c->m =(UInt16)(0xffff - c->m);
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
