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
