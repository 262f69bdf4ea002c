/*
 * Crops a raw layer to a stored rectangle: it fills a RawCropJob with the layer's size and source
 * and passes it to Module1.RawCrop, which fills a local PixelTargetRaw. A result narrower than one
 * pixel releases the target and yields null. Otherwise the target and the source layer go to
 * Module1.RawTargetToNewLayer, and its layer is returned.
 */
namespace light
{
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal partial class CropTransform : ImageTransform, IDisposable
    {
        public CropTransform(RectangleF croprect)
        {
            this.croprect_ = croprect;
        }

        public virtual unsafe RawLayer* perform(RawLayer* l)
        {
            PixelTargetRaw target = new PixelTargetRaw();
            // Math.Round here rounds halves to even, so an X of 2.5 becomes 2 and 3.5 becomes 4.
            RawCropJob job = new RawCropJob { target = &target, width = l->width_, height = l->height_, source = l->target_,
                              destx = (int)Math.Round(this.croprect_.X), desty = (int)Math.Round(this.croprect_.Y),
                              tw = (int)Math.Round(this.croprect_.Width), th = (int)Math.Round(this.croprect_.Height) };
            Module1.RawCrop(&job);
            if (target.width < 1)
            {
                Module1.RawTargetRelease(&target);
                return null;
            }
            return Module1.RawTargetToNewLayer(&target, l);
        }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected RectangleF croprect_;
    }
}
