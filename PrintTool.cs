/*
 * Prints a set of PrintSource images. Print shows the printer dialog, then a layout dialog given
 * each source's original and cropped size. When both are accepted, it prints, and doc_PrintPage
 * draws the sources laid out on the current page. Print sets up crop_, comps_ and pagenum_, and
 * the page handler reads them and advances pagenum_ on each page.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace light {
    internal partial class PrintTool : IDisposable {

        private ImageDatabase imageData_;
        private PrintSource[] srcs_;
        private PrintLayoutComponent[] comps_;
        private PrintDocument doc_;
        bool crop_;
        int pagenum_;

        public PrintTool(ImageDatabase imageData, PrintSource[] srcs) {
            imageData_ = imageData;
            srcs_ = srcs;
        }

        private void Cleanup() { }

        public void Print() {
            int i;
            PrintDialog pd = new PrintDialog();
            pd.AllowPrintToFile = true;
            pd.AllowSelection = false;
            pd.AllowSomePages = false;
            PrintLayoutDlg dlg;
            PrintSource[] s;
            PrintDocument doc = new PrintDocument();
            doc_ = doc;
            pd.Document = doc;
            DialogResult d;
            if ((d = pd.ShowDialog()) == DialogResult.OK) {
                PrinterSettings ps = doc_.PrinterSettings;
                s = srcs_;
                comps_ = new PrintLayoutComponent[s.Length];
                for (i = 0; i < s.Length; ++i) {
                    comps_[i] = new PrintLayoutComponent();
                    // Both sizes are measured so the layout dialog can switch between cropped and
                    // uncropped placement.
                    comps_[i].origsize_ = srcs_[i].GetImageSize(imageData_, false);
                    comps_[i].cropsize_ = srcs_[i].GetImageSize(imageData_, true);
                }
                dlg = new PrintLayoutDlg(ps.DefaultPageSettings, comps_);
                if ((d = dlg.ShowDialog()) == DialogResult.OK) {
                    crop_ = dlg.Crop;
                    // Pages count from 0 because doc_PrintPage compares destpage_ against
                    // pagenum_.
                    pagenum_ = 0;
                    doc_.PrintPage += new PrintPageEventHandler(doc_PrintPage);
                    doc_.Print();
                }
                // The dialogs and the document are disposed whether or not printing went ahead.
                dlg.Dispose();
            }
            pd.Dispose();
            doc.Dispose();
        }

        // Prints the images laid out on page pagenum_, each turned as laid out.
        private unsafe void doc_PrintPage(object sender, PrintPageEventArgs e) {
            bool more = false;
            for (int i = 0; i < comps_.Length; ++i) {
                PrintLayoutComponent c = comps_[i];
                // A component placed on a later page means the document has more pages.
                if (c.destpage_ > pagenum_)
                    more = true;
                if (c.destpage_ != pagenum_)
                    continue;
                Size sz = crop_ ? c.cropsize_ : c.origsize_;
                // The image is turned when the destination box and the image differ in
                // orientation. A 600 × 400 box holding a 300 × 500 image gives true != false, so
                // it flips.
                bool flip = (c.destwidth_ > c.destheight_) != (sz.Width > sz.Height);
                PixelTarget24bppRGB target = new PixelTarget24bppRGB();
                // The background is white at the 16-bit channel maximum.
                target.backR = target.backG = target.backB = 65535;
                srcs_[i].RenderImage(imageData_, &target, flip, crop_);
                // A render that produced no pixels draws nothing, but the target is still released
                // below.
                if (target.width > 0 && target.height > 0) {
                    using (Bitmap bm = ImageViewer.TargetBitmap(&target)) {
                        // The page's Graphics starts at the printable area, so the layout's page
                        // coordinates are shifted back by the hard margins.
                        e.Graphics.DrawImage(bm, new Rectangle(c.destx_ - (int)e.PageSettings.HardMarginX, c.desty_ - (int)e.PageSettings.HardMarginY, c.destwidth_, c.destheight_));
                    }
                }
                Module1.Target24Release(&target);
            }
            ++pagenum_;
            // Printing stops after the page when no component lies on a later page.
            e.HasMorePages = more;
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
