/*
 * Packs rectangles onto a print page by keeping a staircase of corner points, sorted by X, that
 * traces the lower-right edge of the space already used. AddCorner and PlaceImage never change the
 * page they are called on. Each returns a new page with updated corners; PlaceImage's page also
 * records the last placement, and PlaceImage returns null when the image does not fit and force is
 * false.
 */
namespace light
{
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    internal class PrintLayoutPage : IDisposable
    {
        public int numcorners_;

        public PointF[] corners_;

        public float lastx_;

        public float lasty_;

        public float lastwidth_;

        public float lastheight_;

        public float lastdist_;

        public bool lastflip_;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public PrintLayoutPage(int maxcorners)
        {
            this.numcorners_ = 0;
            this.corners_ = new PointF[maxcorners];
            // With every last value at -1, no positive image size matches a previous placement on
            // a fresh page.
            this.lastdist_ = -1f;
            this.lastheight_ = -1f;
            this.lastwidth_ = -1f;
            this.lasty_ = -1f;
            this.lastx_ = -1f;
            this.lastflip_ = false;
        }

        public PrintLayoutPage AddCorner(float x, float y)
        {
            PrintLayoutPage printLayoutPage = new PrintLayoutPage(this.numcorners_ + 1);
            int i = 0;
            PointF[] corners = printLayoutPage.corners_;
            for (int j = 0; j < this.numcorners_; ++j)
            {
                PointF pointF = this.corners_[j];
                // Old corners whose X and Y are both no greater than the new one's are dropped.
                // Example: adding (60, 80) to [(50, 100), (70, 40)] keeps both, and the walk below
                // inserts it at index 1. Adding (80, 120) instead drops both.
                if (pointF.X > x || pointF.Y > y)
                {
                    corners[i] = pointF;
                    i++;
                }
            }
            int k = i;
            while (k > 0 && corners[k - 1].X >= x)
            {
                k--;
            }
            for (int l = i; l > k; l--)
            {
                corners[l] = corners[l - 1];
            }
            corners[k].X = x;
            corners[k].Y = y;
            i++;
            printLayoutPage.numcorners_ = i;
            return printLayoutPage;
        }

        public PrintLayoutPage PlaceImage(float imagewidth, float imageheight, [MarshalAs(UnmanagedType.U1)] bool force, float printwidth, float printheight, float margin)
        {
            bool flip = false;
            bool fixedorientation = false;
            // A landscape image compares its width with the last placement, and any other image
            // compares its height. A match fixes the orientation: unrotated if the dimension
            // matches as placed, rotated if it matches the other side.
            if (imagewidth > imageheight ? imagewidth == this.lastwidth_ : imageheight == this.lastheight_)
            {
                flip = false;
                fixedorientation = true;
            }
            else if (imagewidth > imageheight ? imagewidth == this.lastheight_ : imageheight == this.lastwidth_)
            {
                flip = true;
                fixedorientation = true;
            }
            float bestx = 0f;
            float besty = 0f;
            float bestdist = -1e+30f;
            // Pass 0 honours a fixed orientation. If its best slack is still negative, pass 1
            // tries both orientations; bestdist is kept, so only better candidates replace the
            // current best.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i <= this.numcorners_; i++)
                {
                    // Candidate i lies right of corner i-1 and below corner i, with 0 used at
                    // either end. With no corners, the only candidate is (0, 0).
                    float cornerx = (i == 0) ? 0f : this.corners_[i - 1].X + margin;
                    float cornery = (i == this.numcorners_) ? 0f : this.corners_[i].Y + margin;
                    if (!fixedorientation || !flip)
                    {
                        float a = printwidth - (cornerx + imagewidth);
                        float b = printheight - (cornery + imageheight);
                        // The score is the smaller of the leftover space to the right and below,
                        // and the largest score wins. Example: on an empty 100 x 150 page, an 80 x
                        // 60 image scores min(20, 90) = 20 unrotated and min(40, 70) = 40 rotated,
                        // so it is placed rotated at (0, 0) and adds corner (60, 80).
                        float dist = (a < b) ? a : b;
                        if (dist > bestdist)
                        {
                            bestx = cornerx;
                            besty = cornery;
                            bestdist = dist;
                            flip = false;
                        }
                    }
                    if (!fixedorientation || flip)
                    {
                        float a = printwidth - (cornerx + imageheight);
                        float b = printheight - (cornery + imagewidth);
                        float dist = (a < b) ? a : b;
                        if (dist > bestdist)
                        {
                            bestx = cornerx;
                            besty = cornery;
                            bestdist = dist;
                            flip = true;
                        }
                    }
                }
                if (bestdist >= 0f)
                {
                    break;
                }
                fixedorientation = false;
            }
            if (bestdist < 0f && !force)
            {
                return null;
            }
            // The placed image's lower-right point becomes a corner, and the last values record
            // the size as placed, with width and height swapped on the rotated path.
            if (!flip)
            {
                PrintLayoutPage printLayoutPage = this.AddCorner(bestx + imagewidth, besty + imageheight);
                printLayoutPage.lastx_ = bestx;
                printLayoutPage.lasty_ = besty;
                printLayoutPage.lastwidth_ = imagewidth;
                printLayoutPage.lastheight_ = imageheight;
                printLayoutPage.lastdist_ = bestdist;
                printLayoutPage.lastflip_ = false;
                return printLayoutPage;
            }
            PrintLayoutPage printLayoutPage2;
            printLayoutPage2 = this.AddCorner(bestx + imageheight, besty + imagewidth);
            printLayoutPage2.lastx_ = bestx;
            printLayoutPage2.lasty_ = besty;
            printLayoutPage2.lastwidth_ = imageheight;
            printLayoutPage2.lastheight_ = imagewidth;
            printLayoutPage2.lastdist_ = bestdist;
            printLayoutPage2.lastflip_ = true;
            return printLayoutPage2;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public PointF MaxCorner
        {
            get
            {
                // Starting at 0 makes an empty page report (0, 0).
                float x = 0f;
                float y = 0f;
                for (int i = 0; i < this.numcorners_; i++)
                {
                    PointF pointF = this.corners_[i];
                    if (pointF.X > x)
                    {
                        x = pointF.X;
                    }
                    if (pointF.Y > y)
                    {
                        y = pointF.Y;
                    }
                }
                return new PointF(x, y);
            }
        }
    }
}
