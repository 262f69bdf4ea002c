/*
 * Shrinks or crops a raw layer to a size limit. LimitSize keeps the aspect ratio and hands the
 * work to the static Scale, which sets up a scaler over the whole source and renders it.
 * CenterCrop instead cuts a centred window no larger than maxsize_ on either side. Neither perform
 * returns l itself.
 */
using System;
using System.Runtime.InteropServices;

namespace light
{
  /* Scale down the image to have a maximum size given */
  class LimitSize : ImageTransform, IDisposable
  {
    protected int maxsize_;

    public LimitSize(int maxsize) :
      base()
    {
      maxsize_ = maxsize;
    }

    public unsafe virtual RawLayer *perform(RawLayer *l)
    {
      int w = l->width_, h = l->height_, longest = w > h ? w : h;
      // If the layer is already within the limit, a newly allocated layer assigned from l is
      // returned, so the caller gets a separate layer in both branches.
      if (longest <= maxsize_)
        return Module1.RawLayerInit((RawLayer *)Module1.@new((uint)sizeof(RawLayer)))->op_assign(l);
      // For example, 4000x3000 with maxsize_ 1000 has longest side 4000, giving 1000x750. The long
      // cast keeps w*maxsize_ from overflowing, and Max(1, ...) keeps a thin side from reaching 0.
      return Scale(l, Math.Max(1, (int)((long)w * maxsize_ / longest)), Math.Max(1, (int)((long)h * maxsize_ / longest)));
    }

    /* A new layer with l scaled to width x height */
    public unsafe static RawLayer *Scale(RawLayer *l, int width, int height)
    {
      PixelSourceScaleBase scaler;
      Module1.ScaleBaseInit(&scaler, (uint)l->width_, (uint)l->height_, l->target_, 0, 0, l->width_, l->height_,
                            (float)width / l->width_, (float)height / l->height_);
      scaler.viewx2 = scaler.viewx1 + width * scaler.viewincx;
      scaler.viewy2 = scaler.viewy1 + height * scaler.viewincy;
      RawScaleJob job;
      PixelTargetRaw target = new PixelTargetRaw();
      Module1.RawScaleRender(Module1.RawScaleInit(&job, &target, &scaler));
      return Module1.RawTargetToNewLayer(&target, l);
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


  class CenterCrop : ImageTransform, IDisposable
  {
    protected int maxsize_;

    public CenterCrop(int maxsize) :
      base()
    {
      maxsize_ = maxsize;
    }

    public unsafe virtual RawLayer *perform(RawLayer *l)
    {
      PixelTargetRaw target = new PixelTargetRaw();
      // Each side is capped on its own, so 800x600 with maxsize_ 500 becomes 500x500, while
      // 400x300 stays 400x300.
      RawCenterResizeJob job = new RawCenterResizeJob { target = &target, width = l->width_, height = l->height_, source = l->target_,
                        newwidth = Math.Min(l->width_, maxsize_), newheight = Math.Min(l->height_, maxsize_) };
      Module1.RawCenterResize(&job);
      return Module1.RawTargetToNewLayer(&target, l);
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
