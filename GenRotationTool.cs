/*
 * A dialog that asks for an angle from -180 to 180 degrees, and a transform that builds a new
 * layer holding the image turned by that angle. OK and Cancel both close the form, and only OK
 * sets ok_, so the caller checks ok_ before calling perform. perform reads the angle from the
 * slider at the moment it is called, not when OK is pressed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
    /* Rotates the image by any angle (clockwise for positive angles) */
    class GenRotationTool : Form, ImageTransform
    {
        /// <summary>
        /// True only after OK; closing the form any other way leaves it false.
        /// </summary>
        public bool ok_;

        private ValueControl anglescroll;
        private System.Windows.Forms.Button okbutton;
        private System.Windows.Forms.Button cancelbutton;

        public GenRotationTool(ImageViewer v)
        {
            ok_ = false;
            SuspendLayout();

            anglescroll = new ValueControl();
            anglescroll.Resolution = 1;
            anglescroll.Minimum = -180;
            anglescroll.Maximum = 180;
            anglescroll.Value = 0;
            anglescroll.Text = "Angle:";
            anglescroll.Name = "anglescroll";

            okbutton = new System.Windows.Forms.Button();
            okbutton.Font = MyStyle.BigButtonFont;
            okbutton.Name = "okbutton";
            okbutton.Text = "OK";
            okbutton.BackColor = SystemColors.HotTrack;
            okbutton.ForeColor = SystemColors.HighlightText;
            okbutton.Click += new System.EventHandler(okbutton_Click);

            cancelbutton = new System.Windows.Forms.Button();
            cancelbutton.Font = MyStyle.BigButtonFont;
            cancelbutton.Name = "cancelbutton";
            cancelbutton.Text = "Cancel";
            cancelbutton.BackColor = SystemColors.HotTrack;
            cancelbutton.ForeColor = SystemColors.HighlightText;
            cancelbutton.Click += new System.EventHandler(cancelbutton_Click);

            AutoScaleMode = AutoScaleMode.None;
            Controls.Add(cancelbutton);
            Controls.Add(okbutton);
            Controls.Add(anglescroll);
            Name = "GenRotationTool";
            Text = "General Rotation";
            Icon = Turds.instance_.appicon_ico;
            SizeGripStyle = SizeGripStyle.Hide;

            anglescroll.Location = new Point(8, 8);
            anglescroll.Size = anglescroll.GetPreferredSize(new Size(400, 0));
            okbutton.Size = MyStyle.BigButtonSize;
            okbutton.Location = new Point(8, anglescroll.Bottom + 8);
            cancelbutton.Size = MyStyle.BigButtonSize;
            // Cancel is right-aligned with the slider's right edge, OK with its left.
            cancelbutton.Location = new Point(anglescroll.Right - MyStyle.BigButtonSize.Width, anglescroll.Bottom + 8);
            ClientSize = new Size(anglescroll.Right + 8, okbutton.Bottom + 8);
            // Minimum and maximum are pinned to the current size, so the dialog cannot be resized.
            MinimumSize = Size;
            MaximumSize = Size;
            ResumeLayout(false);
            PerformLayout();
        }

        // Each pixel of the bounding box takes the source pixel that turns onto its centre
        public unsafe RawLayer* perform(RawLayer* l)
        {
            double angle = anglescroll.Value * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
            int w = l->width_, h = l->height_;
            // The result is the rotated bounding box. At 90 degrees, w=100 and h=50 give nw=50 and
            // nh=100; at 0 degrees w and h are kept.
            int nw = (int)Math.Round(Math.Abs(w * cos) + Math.Abs(h * sin));
            int nh = (int)Math.Round(Math.Abs(w * sin) + Math.Abs(h * cos));
            PixelTargetRaw target = new PixelTargetRaw();
            Module1.RawTargetResize(&target, (uint)nw, (uint)nh);
            // RawTargetWritePixel takes no position, so each pass must write exactly one pixel in
            // row-major order. Points that map outside the source get all four channels zero.
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    // The centre of each result pixel is mapped back through the inverse turn
                    // about both images' centres. At 90 degrees with 100x50, result (0,0) has
                    // dx=-24.5 and dy=-49.5, so sx=floor(0.5)=0 and sy=floor(49.5)=49. The
                    // top-left thus takes the source's bottom-left, a clockwise turn. At 0
                    // degrees, sx=x and sy=y.
                    double dx = x + 0.5 - nw / 2.0, dy = y + 0.5 - nh / 2.0;
                    int sx = (int)Math.Floor(dx * cos + dy * sin + w / 2.0);
                    int sy = (int)Math.Floor(dy * cos - dx * sin + h / 2.0);
                    if (sx >= 0 && sy >= 0 && sx < w && sy < h)
                    {
                        ushort* c = (ushort*)(l->target_ + sy * w + sx);
                        Module1.RawTargetWritePixel(&target, c[0], c[1], c[2], c[3]);
                    }
                    else
                        Module1.RawTargetWritePixel(&target, 0, 0, 0, 0);
                }
            return Module1.RawTargetToNewLayer(&target, l);
        }

        void okbutton_Click(object sender, EventArgs e)
        {
            ok_ = true;
            Close();
        }

        void cancelbutton_Click(object sender, EventArgs e)
        {
            ok_ = false;
            Close();
        }
    }
}
