using System;

namespace light
{
    public interface ImageViewerTransform
    {
        void perform(ImageViewer viewer);
    };

    internal class ChangeOrientation : ImageTransform, IDisposable
    {
        protected ChangeOrientationMethod method_;
        public ChangeOrientation(ChangeOrientationMethod method)
        { method_ = method; }

        private void release()
        {
        }

        /// <summary>
        /// Virtual so a derived transform can free its own resources; disposing is true only when
        /// called from Dispose() here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // release runs only on the explicit Dispose path, not when disposing is false.
            if (disposing) release();
        }

        public void Dispose()
        {
            // Cleanup runs first, then finalization is suppressed so cleanup code does not run a
            // second time.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    internal class LimitSize : ImageTransform, IDisposable
    {
        /// <summary>
        /// Stored as given with no range check, so zero or negative values pass through.
        /// </summary>
        protected int maxsize_;
        public LimitSize(int maxsize)
        { maxsize_ = maxsize; }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    internal class CenterCrop : ImageTransform, IDisposable
    {
        protected int maxsize_;
        public CenterCrop(int maxsize)
        { maxsize_ = maxsize; }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            System.GC.SuppressFinalize(this);
        }
    }

    internal class InvertMask : ImageTransform, IDisposable
    {
        public InvertMask()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
