/*
 * Lets the user choose a print size and cropping, and lays the given components out on pages
 * whenever either changes. PlaceImages scales each image to the chosen size and asks
 * PrintLayoutPage for a spot on the current page. It then writes the page number and rectangle
 * into the component, so the caller's own array holds the result. The constructor runs it once, so
 * the components have places even if OK is pressed at once. Preview hands this dialog to
 * PrintPreviewDlg.
 */
namespace light
{
    using System;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Windows.Forms;

    internal class PrintLayoutDlg : Form
    {
        public PageSettings page_;

        /// <summary>
        /// Filled in place by PlaceImages; this is the same array the caller passed in.
        /// </summary>
        public PrintLayoutComponent[] comps_;

        public ComboBox size_;

        public CheckBox crop_;

        // Print sizes in inches, long side then short side; 0 fills the printable area.
        public static string[] sizenames_ = { "Full page", "8 x 10", "5 x 7", "4 x 6", "3.5 x 5", "2.5 x 3.5" };

        /// <summary>
        /// There are two entries per name in sizenames_: index SelectedIndex * 2 is the long side
        /// and the next one the short side.
        /// </summary>
        public static float[] sizes_ = { 0f, 0f, 10f, 8f, 7f, 5f, 6f, 4f, 5f, 3.5f, 3.5f, 2.5f };

        /// <summary>
        /// Gap passed to PrintLayoutPage, in the same hundredths of an inch as the areas, so 25 is
        /// a quarter inch.
        /// </summary>
        public static float MARGIN = 25f;

        public PrintLayoutDlg(PageSettings page, PrintLayoutComponent[] comps)
        {
            this.page_ = page;
            this.comps_ = comps;
            this.Text = "Print Layout";
            this.Icon = Turds.instance_.appicon_ico;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(260, 104);
            Label label = new Label();
            label.Text = "Print size (inches):";
            label.SetBounds(8, 11, 112, 20);
            this.size_ = new ComboBox();
            this.size_.DropDownStyle = ComboBoxStyle.DropDownList;
            this.size_.Items.AddRange(sizenames_);
            this.size_.SelectedIndex = 0;
            this.size_.SetBounds(124, 8, 128, 21);
            this.size_.SelectedIndexChanged += new EventHandler(this.Changed);
            this.crop_ = new CheckBox();
            this.crop_.Text = "Crop";
            this.crop_.SetBounds(8, 38, 200, 20);
            this.crop_.CheckedChanged += new EventHandler(this.Changed);
            Button preview = new Button();
            preview.Text = "Preview";
            preview.SetBounds(8, 72, 76, 24);
            preview.Click += new EventHandler(this.Preview_Click);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(92, 72, 76, 24);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(176, 72, 76, 24);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            this.Controls.AddRange(new Control[] { label, this.size_, this.crop_, preview, ok, cancel });
            // Must come after size_ and crop_ exist, since PlaceImages reads both.
            this.PlaceImages();
        }

        public bool Crop
        {
            get
            {
                return this.crop_.Checked;
            }
        }

        // Gives each component its page and rectangle, filling a page before starting the next.
        public void PlaceImages()
        {
            RectangleF area = this.page_.PrintableArea;
            if (area.Width <= 0f || area.Height <= 0f)
            {
                // Mono reports no printable area; its Bounds is the page inside its margins.
                area = this.page_.Bounds;
            }
            // For 5 x 7, SelectedIndex 2 gives n = 4, so longside is 700 and shortside 500
            // hundredths.
            int n = this.size_.SelectedIndex * 2;
            float longside = sizes_[n] * 100f;
            float shortside = sizes_[n + 1] * 100f;
            if (longside == 0f)
            {
                longside = Math.Max(area.Width, area.Height);
                shortside = Math.Min(area.Width, area.Height);
            }
            PrintLayoutPage page = new PrintLayoutPage(0);
            int pagenum = 0;
            for (int i = 0; i < this.comps_.Length; i++)
            {
                PrintLayoutComponent comp = this.comps_[i];
                Size sz = this.Crop ? comp.cropsize_ : comp.origsize_;
                // The image's long side is fitted to longside and its short side to shortside,
                // whichever is tighter. A 3000 x 2000 image at 5 x 7 gets min(700 / 3000, 500 /
                // 2000) = 0.233, so it becomes 700 x 467 and keeps its aspect.
                float scale = Math.Min(longside / Math.Max(sz.Width, sz.Height), shortside / Math.Min(sz.Width, sz.Height));
                PrintLayoutPage next = page.PlaceImage(sz.Width * scale, sz.Height * scale, page.numcorners_ == 0, area.Width, area.Height, MARGIN);
                // A null result means the image didn't fit on this page, so a new page is numbered
                // and the image is placed on it first.
                if (next == null)
                {
                    pagenum++;
                    next = new PrintLayoutPage(0).PlaceImage(sz.Width * scale, sz.Height * scale, true, area.Width, area.Height, MARGIN);
                }
                page = next;
                comp.destpage_ = pagenum;
                // The page gives positions inside the printable area; adding its X and Y makes
                // them page positions, truncated to whole hundredths.
                comp.destx_ = (int)(area.X + page.lastx_);
                comp.desty_ = (int)(area.Y + page.lasty_);
                comp.destwidth_ = (int)page.lastwidth_;
                comp.destheight_ = (int)page.lastheight_;
            }
        }

        public void Changed(object sender, EventArgs e)
        {
            this.PlaceImages();
        }

        public void Preview_Click(object sender, EventArgs e)
        {
            using (PrintPreviewDlg dlg = new PrintPreviewDlg(this))
            {
                dlg.ShowDialog(this);
            }
        }
    }
}
