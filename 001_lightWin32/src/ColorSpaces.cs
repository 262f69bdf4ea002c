using System;
using System.Runtime.InteropServices;

namespace light
{
  /* Equally though orientation changers */
  partial class ChangeOrientation : ImageTransform, IDisposable
  {
    protected ChangeOrientationMethod method_;

    public ChangeOrientation(ChangeOrientationMethod method) :
      base()
    {
      method_ = method;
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
