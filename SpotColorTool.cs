/*
 * Recolours the image under a brush as the mouse drags. Each drawing step multiplies red, green
 * and blue by factors from three percent sliders, in the shape, edge and corner chosen in the
 * radio groups. StartDraw keeps one undo copy and a mask for the stroke, ContinueDraw draws, and
 * EndDraw frees the mask and drops the undo copy. Slider and group settings come from
 * SpotColorToolState when the tool is built and go back there when it closes.
 */
namespace light
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    class SpotColorTool : MouseTool
    {
        protected ValueControl sizescroll;
        protected ValueControl Rscroll;
        protected ValueControl Gscroll;
        protected ValueControl Bscroll;
        protected RadioGroup shapegroup;
        protected RadioGroup edgegroup;
        protected RadioGroup cornergroup;
        protected RadioGroup repetgroup;

        protected PointF start_;
        protected ulong lastDrawTime_;
        protected Random random_;
        protected unsafe float* done_;

        public SpotColorTool(Control parent, string name)
            : base(parent, name)
        {
            // If InitializeComponent throws, the finally block disposes the partly built control
            // and the exception still reaches the caller.
            bool constructed = false;
            try
            {
                InitializeComponent();
                constructed = true;
            }
            finally
            {
                if (constructed == false)
                    base.Dispose(true);
            }
        }

        public override string GetFormTitle()
        {
            return ("Spot Enhance Tool");
        }

        public override Cursor GetCursor()
        {
            return (Turds.instance_.Paint_cur);
        }

        unsafe public override bool NeedUndo(RawLayer* image)
        {
            return (true);
        }

        unsafe public override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            if (button != MouseButtons.Left)
                return 0;
            start_ = where;
            lastDrawTime_ = 0;
            clearUndo();
            keepUndo(image);
            // The mask made here is freed in EndDraw, so each StartDraw must be paired with an
            // EndDraw.
            DrawingTool.StartMask(ref done_, image);
            return ContinueDraw(where, button, image, viewer) | 6;
        }

        /*
         * Multiplies the red, green and blue of the pixels under the shape by
         * 1 + R, G, B percent, as far as the brush's edge weighs them.
         */
        unsafe public override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            // Nothing is drawn without the undo copy that StartDraw keeps.
            if (!canUndo(image))
                return 0;
            int shape = shapegroup.SelectedIndex;
            // Every shape except Spot calls keepUndo on each move. Spot instead draws only when
            // DrawingTool.NextDraw allows it for the chosen repetition and lastDrawTime_.
            if (shape != 0)
                keepUndo(image);
            else if (!DrawingTool.NextDraw(repetgroup.SelectedIndex, ref lastDrawTime_))
                return 0;
            if (random_ == null)
                random_ = new Random();

            float* factors = stackalloc float[3];
            // A slider at +20 gives factor 1.2 and one at -100 gives 0, so over the sliders' -100
            // to 100 range the factors run from 0 to 2.
            factors[0] = 1 + Rscroll.Value / 100;
            factors[1] = 1 + Gscroll.Value / 100;
            factors[2] = 1 + Bscroll.Value / 100;
            // The three floats on the stack are handed to RecolorDrawerDraw as the drawer.
            RecolorDrawer* drawer = (RecolorDrawer*)factors;
            // The mask is passed only for Spot with Once Only selected, or with no repetition
            // selected; every other case draws without it.
            DrawingTool.DrawShape(image, shape, edgegroup.SelectedIndex, cornergroup.SelectedIndex, sizescroll.Value, 1,
                                  start_, where, random_, shape == 0 && repetgroup.SelectedIndex <= 0 ? done_ : null,
                                  delegate(RawLayerPixel* pixel, float weight) { Module1.RecolorDrawerDraw(drawer, pixel, weight); });
            // Spot moves its start to the current point so the next step goes on from here; other
            // shapes keep the press point as start_.
            if (shape == 0)
                start_ = where;
            return 6;
        }

        unsafe public override int EndDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            Module1.free(done_);
            done_ = null;
            clearUndo();
            return 0;
        }

        protected void InitializeComponent()
        {
            this.sizescroll = new ValueControl();
            this.Rscroll = new ValueControl();
            this.Gscroll = new ValueControl();
            this.Bscroll = new ValueControl();
            this.shapegroup = new RadioGroup();
            this.edgegroup = new RadioGroup();
            this.cornergroup = new RadioGroup();
            this.repetgroup = new RadioGroup();
            this.SuspendLayout();

            RadioGroup[] groups = { shapegroup, edgegroup, cornergroup, repetgroup };
            string[] names = { "shapegroup", "edgegroup", "cornergroup", "repetgroup" };
            string[] texts = { "Shape", "Edge", "Corner", "Repetition" };
            string[][] choices = {
                new string[] { "Spot", "Line", "Rectangle", "Frame", "Disk", "Circle" },
                new string[] { "Hard", "Soft", "Gaussian", "Fuzzy" },
                new string[] { "Square", "Round", "Flare", "X Flare" },
                new string[] { "Once Only", "Slow", "Fast", "Maximum" } };
            int[] indexes = { SpotColorToolState.shapegroupindex_, SpotColorToolState.edgegroupindex_,
                              SpotColorToolState.cornergroupindex_, SpotColorToolState.repetgroupindex_ };
            int top = 8, right = 0;
            for (int i = 0; i < 4; i++)
            {
                RadioGroup g = groups[i];
                g.SuspendLayout();
                g.AutoSize = true;
                g.Name = names[i];
                g.TabIndex = i;
                g.TabStop = true;
                ((UserControl)g).Text = texts[i];
                g.RowCount = i == 0 ? 2 : 1;
                g.Choices = choices[i];
                g.SelectedIndex = indexes[i];
                this.Controls.Add(g);
                g.ResumeLayout(true);
                g.Location = new Point(8, top);
                g.Size = g.GetPreferredSize(new Size(600, 50));
                top = g.Bottom + 8;
                right = Math.Max(right, g.Right);
            }

            ValueControl[] scrolls = { sizescroll, Rscroll, Gscroll, Bscroll };
            string[] scrolltexts = { "Size:", "Red:", "Green:", "Blue:" };
            float[] values = { SpotColorToolState.sizescrollvalue_, SpotColorToolState.Rscrollvalue_,
                               SpotColorToolState.Gscrollvalue_, SpotColorToolState.Bscrollvalue_ };
            for (int i = 0; i < 4; i++)
            {
                ValueControl v = scrolls[i];
                v.Resolution = i == 0 ? 0.1f : 1f;
                v.Minimum = i == 0 ? 1f : -100f;
                v.Maximum = 100f;
                v.Name = scrolltexts[i];
                v.Text = scrolltexts[i];
                v.TabIndex = 4 + i;
                v.Accelerate = i == 0;
                v.Percent = i != 0;
                v.Value = values[i];
                this.Controls.Add(v);
                v.Location = new Point(8, top);
                v.Size = v.GetPreferredSize(new Size(600, 0));
                top = v.Bottom + 8;
                right = Math.Max(right, v.Right);
            }
            this.Closed += new FocusableControl.ClosedEventHandler(this.SpotColorTool_Closed);

            this.BackColor = SystemColors.Control;
            this.Name = "SpotColorTool";
            this.Size = new Size(right + 8, top);
            this.MinimumSize = this.Size;
            this.MaximumSize = this.Size;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Saves the current settings so the next tool of this kind opens with them.
        /// </summary>
        protected void SpotColorTool_Closed(FocusableControl c)
        {
            SpotColorToolState.sizescrollvalue_ = sizescroll.Value;
            SpotColorToolState.shapegroupindex_ = shapegroup.SelectedIndex;
            SpotColorToolState.edgegroupindex_ = edgegroup.SelectedIndex;
            SpotColorToolState.cornergroupindex_ = cornergroup.SelectedIndex;
            SpotColorToolState.repetgroupindex_ = repetgroup.SelectedIndex;
            SpotColorToolState.Rscrollvalue_ = Rscroll.Value;
            SpotColorToolState.Gscrollvalue_ = Gscroll.Value;
            SpotColorToolState.Bscrollvalue_ = Bscroll.Value;
        }
    }
}
