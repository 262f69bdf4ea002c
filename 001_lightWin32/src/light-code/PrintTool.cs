using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Drawing;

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
                    Size sz = srcs_[i].GetImageSize(imageData_, false);
                    comps_[i].origsize_ = sz;
                    Size cs = srcs_[i].GetImageSize(imageData_, true);
                    comps_[i].cropsize_ = cs;
                }
                dlg = new PrintLayoutDlg(ps.DefaultPageSettings, comps_);
                if ((d = dlg.ShowDialog()) == DialogResult.OK) {
                    crop_ = dlg.Crop;
                    pagenum_ = 0;
                    doc_.PrintPage += new PrintPageEventHandler(doc_PrintPage);
                    doc_.Print();
                }
            }
        }

        #region IDisposable Members

        protected virtual void Dispose(bool a) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
