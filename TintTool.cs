/*
 * Lets the user preview and pick a colour shift. The selected method and slider value build a
 * per-pixel transform, pixfunc_, which perform applies to every pixel. UpdateGraph rebuilds
 * pixfunc_ and refreshes two pairs of views with this form as the transform. One pair shows the
 * image in originalview and the other a generated hue test pattern, so the effect on every hue is
 * visible. Changing the method first resets the slider's range and then updates once. OK and
 * Cancel set ok_ and close the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
    partial class TintTool : Form, ImageTransform
    {
        /// <summary>
        /// Public so the code that showed the form can read, after it closes, which button closed
        /// it.
        /// </summary>
        public bool ok_;

        private ImageViewer viewer_;
        private PixelTransform pixfunc_;
        /// <summary>
        /// True only for the first update that gets past stopupdate_; it is passed to both
        /// CopyAndApply calls.
        /// </summary>
        private bool firstupdate_;
        /// <summary>
        /// Set while the slider is reconfigured, so each property change does not rebuild pixfunc_
        /// and reprocess both previews.
        /// </summary>
        private bool stopupdate_;
        public static int MAX_VALUE = 65535;

        private System.Windows.Forms.Button okbutton;
        private System.Windows.Forms.Button cancelbutton;
        private ValueControl parameterscroll;
        private ImageViewer originalview;
        private ImageViewer resultview;
        private ImageViewer originalpattern;
        private ImageViewer resultpattern;
        private RadioGroup methodlist;

        public TintTool(ImageViewer v)
        {
            viewer_ = v;
            pixfunc_ = null;
            firstupdate_ = true;
            stopupdate_ = false;

            // If setup throws, the form is disposed before rethrowing; ok_ is set to false only
            // once setup has succeeded.
            try
            {
                InitializeComponent();
                UpdateGraph();
                ok_ = false;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        void Cleanup()
        {
        }

        /// <summary>
        /// Lays out the controls from each other's edges, centres the method list between the two
        /// views, and fixes the window to fit its contents. It then fills originalview from the
        /// caller's viewer through LimitSize(800) and loads a 300 by 200 test pattern into
        /// originalpattern, both of which UpdateGraph processes.
        /// </summary>
        unsafe void InitializeComponent()
        {
            methodlist = new RadioGroup();
            SuspendLayout();

            //
            // scroll bar for changing the parameters of the plot
            //
            parameterscroll = new ValueControl();
            parameterscroll.Accelerate = false;
            parameterscroll.Resolution = 5;
            parameterscroll.Minimum = -180;
            parameterscroll.Maximum = 180;
            parameterscroll.Value = 0;
            parameterscroll.Text = "Angle:";
            parameterscroll.Name = "parameterscroll";
            parameterscroll.Value = 0;
            parameterscroll.ValueChanged += new EventHandler(parameterscroll_ValueChanged);

            //
            // radio buttons to switch between different plot modes
            //
            methodlist.Text = "Method:";
            methodlist.Choices = new string[] {
                "Rotation",
                "Add Red",
                "Multiply Red",
                "Add Green",
                "Multiply Green",
                "Add Blue",
                "Multiply Blue" };
            methodlist.Name = "methodlist";
            methodlist.RowCount = 7;
            methodlist.SelectedChanged += new EventHandler(methodlist_SelectedChanged);

            //
            // ok and cancel button
            //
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

            //
            // image viewers for original and result images and test patterns
            //
            originalview = new ImageViewer(this, "original", null, true);
            originalview.Name = "originalview";
            originalview.ResizeMode = ResizeModeList.FreeScale;
            resultview = new ImageViewer(this, "result", null, true);
            resultview.Name = "resultview";
            resultview.ResizeMode = ResizeModeList.FreeScale;
            originalpattern = new ImageViewer(this, "originalpattern", null, true);
            originalpattern.Name = "originalpattern";
            originalpattern.ResizeMode = ResizeModeList.FreeScale;
            resultpattern = new ImageViewer(this, "resultpattern", null, true);
            resultpattern.Name = "resultpattern";
            resultpattern.ResizeMode = ResizeModeList.FreeScale;

            //
            // tool window
            //
            AutoScaleMode = AutoScaleMode.None;
            Controls.Add(resultview);
            Controls.Add(originalview);
            Controls.Add(originalpattern);
            Controls.Add(resultpattern);
            Controls.Add(cancelbutton);
            Controls.Add(okbutton);
            Controls.Add(parameterscroll);
            Controls.Add(methodlist);
            Name = "TintTool";
            Text = "Tint Tool";
            Icon = Turds.instance_.appicon_ico;
            SizeGripStyle = SizeGripStyle.Hide;

            // View in upper left corner
            originalview.Location = new Point(8, 8);
            originalview.Size = new Size(400, 400);
            // Test pattern underneath
            originalpattern.Location = new Point(originalview.Left, originalview.Bottom + 8);
            originalpattern.Size = new Size(300, 200);
            // View to the right
            resultview.Location = new Point(originalview.Right + 8, 8);
            resultview.Size = new Size(400, 400);
            // Test pattern underneath
            resultpattern.Location = new Point(resultview.Right - 300, resultview.Bottom + 8);
            resultpattern.Size = new Size(300, 200);
            // Radiogroup above test patterns, centered between views
            methodlist.Size = methodlist.GetPreferredSize(Size.Empty);
            methodlist.Location = new Point((resultview.Right - 8 - methodlist.Width) / 2 + 8, originalpattern.Top);
            // Control underneath radio group
            parameterscroll.Location = new Point(originalview.Left, methodlist.Bottom + 8);
            parameterscroll.Size = parameterscroll.GetPreferredSize(new Size(resultview.Right - originalview.Left, 0));
            // Ok and cancel buttons below that
            okbutton.Size = MyStyle.BigButtonSize;
            okbutton.Location = new Point(originalview.Left, parameterscroll.Bottom + 8);
            cancelbutton.Size = MyStyle.BigButtonSize;
            cancelbutton.Location = new Point(resultview.Right - MyStyle.BigButtonSize.Width, parameterscroll.Bottom + 8);
            // Dialog same size as contents
            ClientSize = new Size(cancelbutton.Right + 8, cancelbutton.Bottom + 8);
            MinimumSize = Size;
            MaximumSize = Size;

            ResumeLayout(false);
            PerformLayout();

            //
            // Initialization
            //
            originalview.CopyAndApply(viewer_, new LimitSize(800), true);
            originalpattern.loadLayer(GenerateTestPattern(300, 200), "Test pattern");
            UpdateGraph();
        }

        private void UpdateGraph()
        {
            if (!stopupdate_)
            {
                // Index 0 rotates by an angle. Odd indexes add to red, green or blue. Even indexes
                // from 2 multiply one of them and leave the other two at factor 1.
                switch (methodlist.SelectedIndex)
                {
                    case 0:
                        pixfunc_ = new ColorRotate(parameterscroll.Value);
                        break;
                    case 1:
                    case 3:
                    case 5:
                        {
                            // Converts the slider's fraction to channel units, truncating toward
                            // zero: 0.5 gives 32767 and -0.75 gives -49151.
                            int offset = (int)(parameterscroll.Value * MAX_VALUE);
                            switch (methodlist.SelectedIndex)
                            {
                                case 1:
                                    pixfunc_ = new ColorAdd(offset, 0, 0);
                                    break;
                                case 3:
                                    pixfunc_ = new ColorAdd(0, offset, 0);
                                    break;
                                case 5:
                                    pixfunc_ = new ColorAdd(0, 0, offset);
                                    break;
                            }
                        }
                        break;
                    case 2:
                    case 4:
                    case 6:
                        {
                            float slope = parameterscroll.Value;
                            switch (methodlist.SelectedIndex)
                            {
                                case 2:
                                    pixfunc_ = new ColorMult(slope, 1, 1);
                                    break;
                                case 4:
                                    pixfunc_ = new ColorMult(1, slope, 1);
                                    break;
                                case 6:
                                    pixfunc_ = new ColorMult(1, 1, slope);
                                    break;
                            }
                        }
                        break;
                }
                // Both pairs use this form's perform and so see the same pixfunc_. firstupdate_ is
                // cleared only after both calls, so both receive true on the first pass.
                resultview.CopyAndApply(originalview, this, firstupdate_);
                resultpattern.CopyAndApply(originalpattern, this, firstupdate_);
                firstupdate_ = false;
            }
        }

        public unsafe virtual RawLayer* perform(RawLayer* l)
        {
            // Assigns l into a newly allocated layer and changes only that layer's pixels, passing
            // each pixel as both source and destination of pixfunc_.
            RawLayer* r = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)))->op_assign(l);
            RawLayerPixel* p = r->target_;
            for (int n = r->width_ * r->height_; n > 0; n--, p++)
                pixfunc_.perform(p, p);
            return r;
        }

        // Hues from left to right, from white at the top through full colour to black at the bottom
        unsafe RawLayer* GenerateTestPattern(int w, int h)
        {
            RawLayer* l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            Module1.RawLayerResize(l, (uint)w, (uint)h);
            // Pixels are filled row by row, top to bottom and left to right, with p moving one
            // pixel per step.
            RawLayerPixel* p = l->target_;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++, p++)
                {
                    // t runs from 0 at the top row to 2 at the bottom. For h = 200, row 199 gives
                    // 2 * 199 / 199 = 2.
                    float t = 2F * y / (h - 1);
                    // Treats the pixel as an array of ushorts so its components can be set by
                    // index.
                    ushort* c = (ushort*)p;
                    for (int i = 0; i < 3; i++)
                    {
                        // Each of the first three components follows a cosine across the width,
                        // shifted by a third of a turn per component; at x = 0 they are 1, 0.25
                        // and 0.25.
                        double v = 0.5 + 0.5 * Math.Cos(2 * Math.PI * ((double)x / w - i / 3.0));
                        // In the upper half the value blends from 1 at t = 0 to the cosine value
                        // at t = 1; in the lower half it scales down to 0 at t = 2.
                        v = t < 1 ? 1 - t * (1 - v) : v * (2 - t);
                        c[i] = (ushort)(v * MAX_VALUE);
                    }
                    // The fourth component is set to MAX_VALUE on every pixel.
                    c[3] = (ushort)MAX_VALUE;
                }
            return l;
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

        /// <summary>
        /// Every slider move rebuilds pixfunc_ and reprocesses both previews.
        /// </summary>
        void parameterscroll_ValueChanged(object sender, EventArgs e)
        {
            UpdateGraph();
        }

        /// <summary>
        /// Gives each method its own slider range and start value: angle 0, offset 0 or factor 1.
        /// Updates are held off while the properties change, then one UpdateGraph runs with the
        /// final value.
        /// </summary>
        void methodlist_SelectedChanged(object sender, EventArgs e)
        {
            parameterscroll.SuspendLayout();
            stopupdate_ = true;
            switch (methodlist.SelectedIndex)
            {
                case 0:
                    parameterscroll.Accelerate = false;
                    parameterscroll.Resolution = 5;
                    parameterscroll.Minimum = -180;
                    parameterscroll.Maximum = 180;
                    parameterscroll.Value = 0;
                    parameterscroll.Text = "Angle:";
                    break;
                case 1:
                case 3:
                case 5:
                    parameterscroll.Accelerate = false;
                    parameterscroll.Resolution = 0.05f;
                    parameterscroll.Minimum = -0.75f;
                    parameterscroll.Maximum = 0.75f;
                    parameterscroll.Value = 0;
                    parameterscroll.Text = "Offset:";
                    break;
                case 2:
                case 4:
                case 6:
                    parameterscroll.Accelerate = true;
                    parameterscroll.Resolution = 0.01f;
                    parameterscroll.Minimum = 0.333f;
                    parameterscroll.Maximum = 3;
                    parameterscroll.Value = 1;
                    parameterscroll.Text = "Slope:";
                    break;
            }
            stopupdate_ = false;
            parameterscroll.ResumeLayout();
            UpdateGraph();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(disposing);
            }
            else
                base.Dispose(disposing);
        }
    }
}
