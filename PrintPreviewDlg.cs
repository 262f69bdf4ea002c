/*
 * Shows a thumbnail of each page of a print layout: margins in light gray, the printable area in
 * white and each component as a blue rectangle. The constructor scales the paper so its longer
 * side is PREVIEW_SIZE pixels and counts pages from the components' destination pages. It then
 * sizes the window as a grid of up to five columns. Painting draws through a cached Graphics and
 * brushes, which DeleteGraphics releases on resize and on disposal. Any mouse click closes the
 * dialog.
 */
namespace light
{
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;
    using System.Windows.Forms;

    internal class PrintPreviewDlg : Form
    {
        public PrintLayoutDlg layout_;

        public int pagewidth_;

        public int pageheight_;

        public Rectangle interiorrect_;

        public float scale_;

        public int numpages_;

        public Graphics graph_;

        public SolidBrush interiorbrush_;

        public SolidBrush marginbrush_;

        public SolidBrush imagebrush_;

        public PrintPreviewDlg(PrintLayoutDlg layout)
        {
            // If any step below throws, the finally block disposes the half-built form before the
            // exception propagates.
            bool constructed = false;
            try
            {
                this.layout_ = layout;
                this.graph_ = null;
                this.interiorbrush_ = null;
                this.marginbrush_ = null;
                this.imagebrush_ = null;
                this.pagewidth_ = layout.page_.PaperSize.Width;
                int i;
                int paperheight = layout.page_.PaperSize.Height;
                this.pageheight_ = paperheight;
                // Example: 850 x 1100 paper is portrait, so scale_ is 200 / 1100, about 0.18. The
                // height becomes 200 and the width (int)(850 * 0.18...) = 154. Square paper takes
                // the else branch.
                if (this.pagewidth_ > paperheight)
                {
                    this.scale_ = (float)PREVIEW_SIZE / (float)this.pagewidth_;
                    this.pagewidth_ = PREVIEW_SIZE;
                    this.pageheight_ = (int)(this.scale_ * (float)paperheight);
                }
                else
                {
                    float scale = (float)PREVIEW_SIZE / (float)paperheight;
                    this.scale_ = scale;
                    this.pageheight_ = PREVIEW_SIZE;
                    this.pagewidth_ = (int)((float)this.pagewidth_ * scale);
                }
                RectangleF printable = layout.page_.PrintableArea;
                // The printable area uses the same scale and is truncated to whole pixels.
                this.interiorrect_ = new Rectangle((int)(printable.X * this.scale_), (int)(printable.Y * this.scale_), (int)(printable.Width * this.scale_), (int)(printable.Height * this.scale_));
                PrintLayoutComponent[] comps = layout.comps_;
                // The page count is one more than the highest destpage_, and it is 1 when there
                // are no components.
                this.numpages_ = 1;
                i = 1;
                for (int k = 0; k < comps.Length; ++k)
                {
                    int destpage = comps[k].destpage_;
                    if (destpage >= i)
                    {
                        i = (this.numpages_ = destpage + 1);
                    }
                }
                i = this.numpages_;
                int rows;
                int columns;
                // Example: 7 pages give 5 columns and (7 + 4) / 5 = 2 rows. Every gap and border
                // is 8 pixels, so with 154-pixel pages the client width is 6 * 8 + 5 * 154 = 818.
                if (i < 5)
                {
                    columns = i;
                    rows = 1;
                }
                else
                {
                    columns = 5;
                    rows = (i + 4) / 5;
                }
                this.Text = "Print Layout Preview";
                this.Icon = Turds.instance_.appicon_ico;
                this.SizeGripStyle = SizeGripStyle.Hide;
                this.ClientSize = new Size((columns + 1) * 8 + columns * this.pagewidth_, (rows + 1) * 8 + rows * this.pageheight_);
                this.Paint += new PaintEventHandler(this.PrintPreviewDlg_Paint);
                this.MouseDown += new MouseEventHandler(this.PrintPreviewDlg_MouseDown);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        private void Destroy()
        {
            this.DeleteGraphics();
        }

        public void DeleteGraphics()
        {
            if (this.graph_ != null)
            {
                this.graph_.Dispose();
                this.graph_ = null;
            }
            if (this.interiorbrush_ != null)
            {
                this.interiorbrush_.Dispose();
                this.interiorbrush_ = null;
            }
            if (this.marginbrush_ != null)
            {
                this.marginbrush_.Dispose();
                this.marginbrush_ = null;
            }
            if (this.imagebrush_ != null)
            {
                this.imagebrush_.Dispose();
                this.imagebrush_ = null;
            }
        }

        public void PrintPreviewDlg_Paint(object sender, PaintEventArgs e)
        {
            int numpages = this.numpages_;
            Point[] origins = new Point[numpages];
            int x = 8;
            int y = 8;
            // Origins are laid out row by row with 8-pixel gaps, wrapping when the next page would
            // pass the current client width. If a wrap moves below the client height, only the
            // pages laid out so far are drawn.
            for (int j = 0; j < numpages; ++j)
            {
                origins[j].X = x;
                origins[j].Y = y;
                x += this.pagewidth_ + 8;
                if (x + this.pagewidth_ + 8 > this.ClientSize.Width)
                {
                    x = 8;
                    y += this.pageheight_ + 8;
                    if (y > this.ClientSize.Height)
                    {
                        numpages = j + 1;
                        break;
                    }
                }
            }
            // The Graphics and brushes are created on the first paint after construction or a
            // resize, and reused until DeleteGraphics clears them.
            if (this.graph_ == null)
            {
                this.graph_ = this.CreateGraphics();
                this.interiorbrush_ = new SolidBrush(Color.White);
                this.marginbrush_ = new SolidBrush(Color.LightGray);
                this.imagebrush_ = new SolidBrush(Color.Blue);
            }
            for (int l = 0; l < numpages; ++l)
            {
                Point origin = origins[l];
                this.graph_.FillRectangle(this.marginbrush_, new Rectangle(origin.X, origin.Y, this.pagewidth_, this.pageheight_));
                this.graph_.FillRectangle(this.interiorbrush_, new Rectangle(this.interiorrect_.X + origin.X, this.interiorrect_.Y + origin.Y, this.interiorrect_.Width, this.interiorrect_.Height));
                PrintLayoutComponent[] comps = this.layout_.comps_;
                // Every component on a shown page is drawn on each pass of the outer loop. The
                // last pass draws them over all page backgrounds, so each page ends with its
                // components on top. Positions and sizes use the same scale_ as the page.
                for (int m = 0; m < comps.Length; m++)
                {
                    PrintLayoutComponent comp = comps[m];
                    int destpage = comp.destpage_;
                    if (destpage < numpages)
                    {
                        Point destorigin = origins[destpage];
                        this.graph_.FillRectangle(this.imagebrush_, new Rectangle(destorigin.X + (int)(comp.destx_ * this.scale_), destorigin.Y + (int)(comp.desty_ * this.scale_), (int)(comp.destwidth_ * this.scale_), (int)(comp.destheight_ * this.scale_)));
                    }
                }
            }
        }

        public void PrintPreviewDlg_MouseDown(object sender, MouseEventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// Dropping the cached Graphics makes the next paint create one for the new size, and
        /// Invalidate requests that paint.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            this.DeleteGraphics();
            base.Invalidate();
            base.OnSizeChanged(e);
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // When disposing, Destroy releases the Graphics and brushes, and base.Dispose(true)
            // still runs if that throws.
            if (disposing)
            {
                try
                {
                    this.Destroy();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        public static int PREVIEW_SIZE = 200;
    }
}
