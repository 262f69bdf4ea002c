/*
 * Lets the user preview and pick a saturation change. The chosen method and the parameterscroll
 * value build the curve func_, which methodgraph shows and perform applies to each pixel of the
 * image in originalview. Every control change goes through UpdateGraph, which rebuilds func_ and
 * asks resultview to refresh from originalview, passing this form as the transform. perform also
 * fills resultgraph with a histogram of the result's saturation. OK and Cancel set ok_ before
 * closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
    partial class SaturationTool : Form, ImageTransform
    {
        private static int MAX_VALUE = 65535;

        private ImageViewer viewer_;
        private GraphFunction func_;
        /// <summary>
        /// True until the first UpdateGraph pass that gets past stopupdate_, then cleared; it is
        /// passed as the last CopyAndApply argument.
        /// </summary>
        private bool firstupdate_;
        /// <summary>
        /// Public so code holding the form can read, after it closes, whether OK or Cancel closed
        /// it.
        /// </summary>
        public bool ok_;
        /// <summary>
        /// Set while methodlist_SelectedChanged resets the slider, so each intermediate slider
        /// change does not rebuild func_ and reprocess the image.
        /// </summary>
        private bool stopupdate_;

        private RadioGroup methodlist;
        private ValueControl parameterscroll;
        private System.Windows.Forms.Button okbutton;
        private System.Windows.Forms.Button cancelbutton;
        private System.Windows.Forms.CheckBox protectbutton;
        private Graph methodgraph;
        private Graph resultgraph;
        private ImageViewer originalview;
        private ImageViewer resultview;

        public SaturationTool(ImageViewer v)
        {
            viewer_ = v;
            func_ = null;
            firstupdate_ = true;
            ok_ = false;
            stopupdate_ = false;

            // If building the controls fails, the partly built form is disposed before the
            // exception is rethrown.
            try
            {
                InitializeComponent();
                UpdateGraph();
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
        /// Places each control from its neighbours' edges, sizes the client area to fit, and pins
        /// minimum and maximum size to fix the window. After layout it fills originalview from the
        /// caller's viewer through a LimitSize(800) transform, because UpdateGraph then reads
        /// originalview.
        /// </summary>
        void InitializeComponent()
        {
            methodlist = new RadioGroup();
            SuspendLayout();
            methodlist.SuspendLayout();

            //
            // radio buttons to switch between different plot modes
            //
            methodlist.Text = "Method:";
            methodlist.Choices = new string[] {
                "Multiplicative",
                "Exponential" };
            methodlist.SelectedIndex = 0;
            methodlist.Name = "methodlist";
            methodlist.RowCount = 2;
            methodlist.SelectedChanged += new EventHandler(methodlist_SelectedChanged);

            //
            // scroll bar for changing the parameters of the plot
            //
            parameterscroll = new ValueControl();
            parameterscroll.Accelerate = true;
            parameterscroll.Resolution = 0.02f;
            parameterscroll.Minimum = 0;
            parameterscroll.Maximum = 5;
            parameterscroll.Value = 1;
            parameterscroll.Text = "Slope:";
            parameterscroll.Name = "parameterscroll";
            parameterscroll.TabIndex = 2;
            parameterscroll.ValueChanged += new EventHandler(parameterscroll_ValueChanged);

            //
            // ok and cancel button
            //
            protectbutton = new System.Windows.Forms.CheckBox();
            protectbutton.AutoSize = true;
            protectbutton.CausesValidation = false;
            protectbutton.Checked = false;
            protectbutton.Name = "protectbutton";
            protectbutton.Text = "Protect Tint";
            protectbutton.Font = MyStyle.ListFont;
            protectbutton.BackColor = SystemColors.Info;
            protectbutton.Click += new System.EventHandler(protectbutton_Click);

            okbutton = new System.Windows.Forms.Button();
            okbutton.Font = MyStyle.BigButtonFont;
            okbutton.Name = "okbutton";
            okbutton.TabIndex = 3;
            okbutton.Text = "OK";
            okbutton.BackColor = SystemColors.HotTrack;
            okbutton.ForeColor = SystemColors.HighlightText;
            okbutton.Click += new System.EventHandler(okbutton_Click);

            cancelbutton = new System.Windows.Forms.Button();
            cancelbutton.Font = MyStyle.BigButtonFont;
            cancelbutton.Name = "cancelbutton";
            cancelbutton.TabIndex = 4;
            cancelbutton.Text = "Cancel";
            cancelbutton.BackColor = SystemColors.HotTrack;
            cancelbutton.ForeColor = SystemColors.HighlightText;
            cancelbutton.Click += new System.EventHandler(cancelbutton_Click);

            //
            // graphical plots of functions
            //
            methodgraph = new Graph();
            methodgraph.Name = "methodgraph";
            methodgraph.MinimumX = 0;
            methodgraph.MaximumX = 1;
            methodgraph.MinimumY = 0;
            methodgraph.MaximumY = 1;
            resultgraph = new Graph();
            resultgraph.Name = "resultgraph";
            resultgraph.MinimumX = 0;
            resultgraph.MaximumX = 1;
            resultgraph.MinimumY = 0;
            resultgraph.MaximumY = 1;

            //
            // image viewers for original and result images
            //
            originalview = new ImageViewer(this, "original", null, true);
            originalview.ResizeMode = ResizeModeList.FreeScale;
            originalview.Name = "originalview";
            resultview = new ImageViewer(this, "result", null, true);
            resultview.ResizeMode = ResizeModeList.FreeScale;
            resultview.Name = "resultview";

            //
            // tool window
            //
            AutoScaleMode = AutoScaleMode.None;
            Controls.Add(resultview);
            Controls.Add(originalview);
            Controls.Add(methodgraph);
            Controls.Add(resultgraph);
            Controls.Add(cancelbutton);
            Controls.Add(okbutton);
            Controls.Add(protectbutton);
            Controls.Add(parameterscroll);
            Controls.Add(methodlist);
            Name = "SaturationTool";
            Text = "Saturation Tool";
            Icon = Turds.instance_.appicon_ico;
            SizeGripStyle = SizeGripStyle.Hide;

            // Two views in upper left corner
            originalview.Location = new Point(8, 8);
            originalview.Size = new Size(400, 400);
            resultview.Location = new Point(originalview.Right + 8, 8);
            resultview.Size = new Size(400, 400);
            // 2 graphs below
            methodgraph.Location = new Point(8, originalview.Bottom + 8);
            methodgraph.Size = new Size(300, 300);
            resultgraph.Location = new Point(methodgraph.Right + 8, methodgraph.Top);
            resultgraph.Size = new Size(300, 300);
            // method list to right of graphs
            methodlist.Location = new Point(resultgraph.Right + 8, methodgraph.Top);
            methodlist.Size = methodlist.GetPreferredSize(Size.Empty);
            protectbutton.Location = new Point(methodlist.Left, methodlist.Bottom + 8);
            // slider below graphs
            parameterscroll.Location = new Point(originalview.Left, methodgraph.Bottom + 8);
            parameterscroll.Size = parameterscroll.GetPreferredSize(new Size(resultview.Right - originalview.Left, 0));
            // buttons below the slider
            okbutton.Location = new Point(originalview.Left, parameterscroll.Bottom + 8);
            okbutton.Size = MyStyle.BigButtonSize;
            cancelbutton.Location = new Point(parameterscroll.Right - MyStyle.BigButtonSize.Width, parameterscroll.Bottom + 8);
            cancelbutton.Size = MyStyle.BigButtonSize;
            // Dialog occupies only as much space as contains stuff
            ClientSize = new Size(parameterscroll.Right + 8, okbutton.Bottom + 8);
            MinimumSize = Size;
            MaximumSize = Size;
            methodlist.ResumeLayout(false);
            methodlist.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

            //
            // Initialization
            //
            originalview.CopyAndApply(viewer_, new LimitSize(800), true);
            UpdateGraph();
        }

        private void UpdateGraph()
        {
            if (!stopupdate_)
            {
                float p = parameterscroll.Value;
                switch (methodlist.SelectedIndex)
                {
                    case 0:
                        func_ = new MultiplicativeFunction(p, 0, 5);
                        break;
                    case 1:
                        // The exponential curve gets its value clamped to 0.25..4, so a value of
                        // 0.1 is used as 0.25.
                        if (p < 0.25f)
                            p = 0.25f;
                        else if (p > 4)
                            p = 4;
                        func_ = new ExponentialFunction(p);
                        break;
                }
                methodgraph.Function = func_;
                // Passes this form as the ImageTransform, and its perform reads func_ and the
                // Protect Tint box, so both must be current before this call.
                resultview.CopyAndApply(originalview, this, firstupdate_);
                firstupdate_ = false;
            }
        }

        // Moves each colour away from or towards its grey by the factor the graph gives its saturation
        public unsafe virtual RawLayer* perform(RawLayer* l)
        {
            RawLayer* r = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)))->op_assign(l);
            float[] spect = new float[256];
            // Largest sum of channel distances from the mean. For (65535,0,0) the mean is 21845
            // and the distances sum to 43690+21845+21845 = 87380, which is 4/3 of 65535, so sat
            // lies between 0 and 1.
            const float fullsat = 4F / 3F * 65535F;
            RawLayerPixel* p = r->target_;
            for (int n = r->width_ * r->height_; n > 0; n--, p++)
            {
                int mean = (p->red_ + p->green_ + p->blue_) / 3;
                int dr = p->red_ - mean, dg = p->green_ - mean, db = p->blue_ - mean;
                float sat = (Math.Abs(dr) + Math.Abs(dg) + Math.Abs(db)) / fullsat;
                // Scaling all three distances by k scales their sum by k, so the new saturation
                // becomes f(sat). A grey pixel (sat 0) keeps k = 1, which avoids dividing by zero.
                float k = sat > 0 ? func_.f(sat) / sat : 1;
                // With Protect Tint on, k shrinks until no channel leaves 0..MAX_VALUE, so the
                // distances keep their ratio and no clamp changes the hue. For example, mean 30000
                // and dr 20000 cap k at 35535/20000 ≈ 1.78.
                if (protectbutton.Checked)
                {
                    foreach (int d in new int[] { dr, dg, db })
                    {
                        if (d > 0) k = Math.Min(k, (float)(MAX_VALUE - mean) / d);
                        else if (d < 0) k = Math.Min(k, (float)mean / -d);
                    }
                }
                // Adding 0.5 rounds to nearest before the cast; the clamp to 0..MAX_VALUE matters
                // when protection is off.
                p->red_ = (ushort)Math.Min(Math.Max(mean + dr * k + 0.5f, 0), MAX_VALUE);
                p->green_ = (ushort)Math.Min(Math.Max(mean + dg * k + 0.5f, 0), MAX_VALUE);
                p->blue_ = (ushort)Math.Min(Math.Max(mean + db * k + 0.5f, 0), MAX_VALUE);
                // Non-negative PixelSaturation results go into 256 bins on the same fullsat scale,
                // and values past the top land in bin 255.
                int v = Module1.PixelSaturation(p);
                if (v >= 0) spect[Math.Min((int)(v / fullsat * 255), 255)] += 1;
            }
            BrightnessTool.ShowSpectrum(resultgraph, spect);
            return r;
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
        /// perform reads the box's state directly, so a click only needs to rerun the update.
        /// </summary>
        void protectbutton_Click(object sender, EventArgs e)
        {
            UpdateGraph();
        }

        void parameterscroll_ValueChanged(object sender, EventArgs e)
        {
            UpdateGraph();
        }

        /// <summary>
        /// Resets the slider to the selected method's range and start value with updates held off,
        /// so exactly one UpdateGraph runs, with the final settings.
        /// </summary>
        void methodlist_SelectedChanged(object sender, EventArgs e)
        {
            parameterscroll.SuspendLayout();
            stopupdate_ = true;
            switch (methodlist.SelectedIndex)
            {
                case 0:
                    parameterscroll.Accelerate = true;
                    parameterscroll.Resolution = 0.02f;
                    parameterscroll.Minimum = 0;
                    parameterscroll.Maximum = 5;
                    parameterscroll.Value = 1;
                    parameterscroll.Text = "Slope:";
                    break;
                case 1:
                    parameterscroll.Accelerate = true;
                    parameterscroll.Resolution = 0.02f;
                    parameterscroll.Minimum = 0.28f;
                    parameterscroll.Maximum = 3.7f;
                    parameterscroll.Value = 1;
                    parameterscroll.Text = "Slope:";
                    break;
            }
            parameterscroll.ResumeLayout();
            stopupdate_ = false;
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
