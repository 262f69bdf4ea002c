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
                int j = layout.page_.PaperSize.Height;
                this.pageheight_ = j;
                if (this.pagewidth_ > j)
                {
                    this.scale_ = (float)200 / (float)this.pagewidth_;
                    this.pagewidth_ = 200;
                    this.pageheight_ = (int)(this.scale_ * (float)j);
                }
                else
                {
                    float a = (float)200 / (float)j;
                    this.scale_ = a;
                    this.pageheight_ = 200;
                    this.pagewidth_ = (int)((float)this.pagewidth_ * a);
                }
                RectangleF printable = layout.page_.PrintableArea;
                this.interiorrect_ = new Rectangle((int)(printable.X * this.scale_), (int)(printable.Y * this.scale_), (int)(printable.Width * this.scale_), (int)(printable.Height * this.scale_));
                PrintLayoutComponent[] comps = layout.comps_;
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
                int num;
                int num2;
                if (i < 5)
                {
                    num2 = i;
                    num = 1;
                }
                else
                {
                    num2 = 5;
                    num = (i + 4) / 5;
                }
                this.Text = "Print Layout Preview";
                this.Icon = Turds.instance_.appicon_ico;
                this.SizeGripStyle = SizeGripStyle.Hide;
                this.ClientSize = new Size((num2 + 1) * 8 + num2 * this.pagewidth_, (num + 1) * 8 + num * this.pageheight_);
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
            int numpages_ = this.numpages_;
            Point[] array = new Point[numpages_];
            int num = 8;
            int num2 = 8;
            for (int j = 0; j < numpages_; ++j)
            {
                array[j].X = num;
                array[j].Y = num2;
                num += this.pagewidth_ + 8;
                if (num + this.pagewidth_ + 8 > this.ClientSize.Width)
                {
                    num = 8;
                    num2 += this.pageheight_ + 8;
                    if (num2 > this.ClientSize.Height)
                    {
                        numpages_ = j + 1;
                        break;
                    }
                }
            }
            if (this.graph_ == null)
            {
                this.graph_ = this.CreateGraphics();
                this.interiorbrush_ = new SolidBrush(Color.White);
                this.marginbrush_ = new SolidBrush(Color.LightGray);
                this.imagebrush_ = new SolidBrush(Color.Blue);
            }
            for (int l = 0; l < numpages_; ++l)
            {
                Point point = array[l];
                Rectangle rectangle = new Rectangle(point.X, point.Y, this.pagewidth_, this.pageheight_);
                this.graph_.FillRectangle(this.marginbrush_, rectangle);
                Rectangle rectangle2 = new Rectangle(this.interiorrect_.X + point.X, this.interiorrect_.Y + point.Y, this.interiorrect_.Width, this.interiorrect_.Height);
                this.graph_.FillRectangle(this.interiorbrush_, rectangle2);
                PrintLayoutComponent[] comps_ = this.layout_.comps_;
                for (int m = 0; m < comps_.Length; m++)
                {
                    PrintLayoutComponent printLayoutComponent = comps_[m];
                    int destpage_ = printLayoutComponent.destpage_;
                    if (destpage_ < numpages_)
                    {
                        Point point2 = array[destpage_];
                        Rectangle rectangle3 = new Rectangle(point2.X + (int)(printLayoutComponent.destx_ * this.scale_), point2.Y + (int)(printLayoutComponent.desty_ * this.scale_), (int)(printLayoutComponent.destwidth_ * this.scale_), (int)(printLayoutComponent.destheight_ * this.scale_));
                        this.graph_.FillRectangle(this.imagebrush_, rectangle3);
                    }
                }
            }
        }

        public void PrintPreviewDlg_MouseDown(object sender, MouseEventArgs e)
        {
            base.Close();
        }

        protected override void OnSizeChanged(EventArgs levent)
        {
            this.DeleteGraphics();
            base.Invalidate();
            base.OnSizeChanged(levent);
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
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
