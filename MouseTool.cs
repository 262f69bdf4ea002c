/*
 * Base class for tools that act on an ImageViewer's RawLayer. StartDraw, ContinueDraw and EndDraw
 * return a bit set of the MOUSETOOL_ flags, and the base versions return 0. The class keeps one
 * undo copy of a layer's pixels, tied to the layer's address, and frees it on disposal.
 * MouseToolState holds colors and a value shared by every tool through statics.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.ExceptionServices;

namespace light {
    class MouseToolState {
        /// <summary>
        /// These statics are shared by all tools; the defaults are black normally and white with
        /// Shift.
        /// </summary>
        public static Color normalcolorcolor_ = Color.Black;
        public static Color shiftcolorcolor_ = Color.White;
        public static float pressurescrollvalue_ = 100.0f;
    }

    #region MouseTool

    public abstract class MouseTool : FocusableControl {

        /// <summary>
        /// The flags are separate bits that combine with OR, so 3 asks for both a repaint and a
        /// rerender.
        /// </summary>
        public static int MOUSETOOL_REPAINT = 1;
        public static int MOUSETOOL_RERENDER = 2;
        public static int MOUSETOOL_MODIFY = 4;

        /// <summary>
        /// Records which layer undodata_ was copied from; it is only compared by address.
        /// </summary>
        private unsafe RawLayer* undoimage_;
        private unsafe RawLayerPixel* undodata_;
        private Rectangle undowhere_;

        private void Cleanup() {
            clearUndo();
        }

        public abstract Cursor GetCursor();

        public unsafe virtual int StartDraw(PointF where, MouseButtons button, RawLayer *image, ImageViewer viewer) {
            return 0;
        }

        public unsafe virtual int ContinueDraw(PointF where, MouseButtons button, RawLayer *image, ImageViewer viewer) {
            return 0;
        }

        public unsafe virtual int EndDraw(PointF where, MouseButtons button, RawLayer *image, ImageViewer viewer) {
            return 0;
        }

        public unsafe virtual void Annotate(BufferedGraphics doublebuf, RawLayer *image, 
            ImageViewer viewer, Rectangle clientrect, RectangleF imagerect) {
        }

        public unsafe virtual void PropertyChangeDraw(RawLayer* image, ImageViewer viewer) {
        }

        public unsafe virtual bool NeedUndo(RawLayer *image) {
            return false;
        }

        public virtual void ExtraUndo() {
        }

        public virtual void CurrentViewer(ImageViewer viewer) {
        }

        public unsafe MouseTool(Control parent, string name)
            : base(parent, name) {
            undoimage_ = null;
            undodata_ = null;
        }

        /// <summary>
        /// undoimage_ is left as it is; canUndo also requires undodata_, so a cleared buffer never
        /// matches.
        /// </summary>
        public unsafe void clearUndo() {
            RawLayerPixel *d = undodata_;
            if (d != null) {
                Module1.free(d);
                undodata_ = null;
            }
        }

        public unsafe bool canUndo(RawLayer *image) {
            return undodata_ != null && image == undoimage_;
        }

        // Keeps the image's pixels the first time a tool draws on it; each later
        // call puts them back, so the tool can draw its result afresh.
        protected unsafe void keepUndo(RawLayer *image) {
            // Each pixel takes 8 bytes, hence << 3. A 100 × 50 image needs 40000 bytes.
            uint bytes = (uint)(image->width_ * image->height_) << 3;
            // The size check catches a layer that was resized at the same address; it then gets a
            // fresh copy.
            if (canUndo(image) && undowhere_.Size == new Size(image->width_, image->height_)) {
                // Copies from undodata_ into the image, putting back the pixels from before the
                // first draw.
                Buffer.MemoryCopy(undodata_, image->target_, bytes, bytes);
                return;
            }
            clearUndo();
            undodata_ = (RawLayerPixel *)Module1.malloc(bytes);
            Buffer.MemoryCopy(image->target_, undodata_, bytes, bytes);
            undoimage_ = image;
            undowhere_ = new Rectangle(0, 0, image->width_, image->height_);
        }

        #region IDisposable Members

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing) {
            // The finally makes base.Dispose run even when freeing the undo copy throws.
            if (disposing) {
                try {
                    Cleanup();
                }
                finally {
                    base.Dispose(true);
                }
            }
            else {
                base.Dispose(false);
            }
        }

        #endregion
    }

    #endregion
}
