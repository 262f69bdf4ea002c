using System;
using System.Runtime.InteropServices;

namespace light
{
  /* Scale down the image to have a maximum size given */
  partial class LimitSize : ImageTransform, IDisposable
  {
    protected int maxsize_;

    public LimitSize(int maxsize) :
      base()
    {
      maxsize_ = maxsize;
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


  partial class CenterCrop : ImageTransform, IDisposable
  {
    protected int maxsize_;

    public CenterCrop(int maxsize) :
      base()
    {
      maxsize_ = maxsize;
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
