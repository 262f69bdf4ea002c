/*
 * Rotates or flips a raw layer by a fixed amount chosen at construction. perform fills one job
 * with the layer's size and pixels and dispatches it to the Module1 routine that matches method_.
 * It then passes the filled target back to the same layer and returns that pointer. Dispose has
 * nothing to release.
 */
using System;
using System.Runtime.InteropServices;

namespace light
{
  /* Equally though orientation changers */
  class ChangeOrientation : ImageTransform, IDisposable
  {
    protected ChangeOrientationMethod method_;

    public ChangeOrientation(ChangeOrientationMethod method) :
      base()
    {
      method_ = method;
    }

    public unsafe virtual RawLayer *perform(RawLayer *l)
    {
      PixelTargetRaw target = new PixelTargetRaw();
      RawRotateClockwiseJob job = new RawRotateClockwiseJob { target = &target, width = l->width_, height = l->height_, source = l->target_ };
      switch (method_)
      {
      case ChangeOrientationMethod.rotate90: Module1.RawRotateClockwise(&job); break;
      case ChangeOrientationMethod.rotate180: Module1.RawRotate180((RawRotate180Job *)&job); break;
      case ChangeOrientationMethod.rotate270: Module1.RawRotateCounterClockwise((RawRotateCounterClockwiseJob *)&job); break;
      case ChangeOrientationMethod.flipvertical: Module1.RawFlipVertical((RawFlipVerticalJob *)&job); break;
      // Every method value not matched above ends here, so it is handled as a mirror.
      default: Module1.RawMirror((RawMirrorJob *)&job); break;
      }
      Module1.RawTargetMoveToLayer(&target, l);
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
