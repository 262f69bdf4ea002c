/*
 * Implements a paint-brush mouse tool. On a left-button press it creates a media object (oil,
 * watercolor or chalk, chosen by the media radio group), and the media fixes its pressure and
 * grain for the stroke. The mouse path is then drawn into a RawLayer as a chain of curved pieces.
 * ContinueDraw buffers points until the mouse has moved far enough, NextSegment joins successive
 * midpoints with Hermite curves, and DrawArc fills pixels within the brush radius with the media's
 * pressure, marking a per-stroke done_ map so no pixel is painted twice. StartDraw resets the
 * stroke flags and creates media_, so it must precede ContinueDraw and EndDraw; EndDraw frees the
 * map and the media.
 */
namespace light
{
	using System;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

    /// <summary>
    /// Watercolor media: pressure rises from the stroke edge toward the centre and, for any brush
    /// but the first, is multiplied by a random speckle texture sampled along three random
    /// directions.
    /// </summary>
    class PaintingWaterMedia : PaintingMedia, IDisposable
    {
        /// <summary>
        /// Side of the square speckle grid; GetSpeckle wraps indices with &amp; (SPECKLE_SIZE - 1),
        /// so this must stay a power of two.
        /// </summary>
        public static uint SPECKLE_SIZE = 64;
        public float pressure_;           /* maximum pressure */
        public float bead_;               /* size where a complete pressure is applied */
        /// <summary>
        /// Unmanaged grid allocated in the constructor and filled by StartDraw only when a textured
        /// brush is selected.
        /// </summary>
        unsafe public float* speckles_;    /* pressure at each point */
        /// <summary>
        /// Scale the rotated coordinates before grid lookup; smaller values stretch each grid cell
        /// over more pixels, giving a coarser texture.
        /// </summary>
        public float mx_, my_;             /* multipliers */
        public float v1x_, v1y_;           /* vectors used for speckles */
        public float v2x_, v2y_;           /* vectors used for speckles */
        public float v3x_, v3y_;           /* vectors used for speckles */
        unsafe public PaintingWaterMedia()
        {  
            // 64 * 64 * 4 = 16384 bytes; the values are undefined until StartDraw fills them.
            speckles_ = (float*)Module1.malloc(SPECKLE_SIZE * SPECKLE_SIZE * sizeof(float));
        }
        unsafe private void FREEOBJ()
        {
            Module1.free((void*)speckles_);
        }
        unsafe public virtual void StartDraw(PaintingTool tool)
        {
            // Maps the 1..100 pressure percentage onto 0..MAX_VALUE; for example 50 gives 50 *
            // 655.35 = 32767.5.
            pressure_ = tool.pressurescroll.Value * (PaintingTool.MAX_VALUE / 100.0f);
            /* Calculate the bead size - don't allow it to be too small */
            bead_ = tool.sizescroll.Value * 0.1f;
            // A size of 20 gives a bead of 2, which is raised to 4.
            if (bead_ < 4)
                bead_ = 4;

            // Brush index 0 skips the texture, and GetPressure tests the same index, so the
            // unfilled grid is never read in that case.
            if (tool.brushgroup.SelectedIndex != 0)
            {
                /*
                 * Determine the average speckle pressure
                 */
                double averagepressure;
                switch (tool.brushgroup.SelectedIndex)
                {
                case 1:
                    averagepressure = 0.25;
                    break;
                case 2:
                    averagepressure = 0.5;
                    break;
                default:
                    averagepressure = 0.75;
                    break;
                }

                // The Random lives on the tool and is created on first use, so later strokes
                // continue one sequence instead of reseeding.
                if (tool.random_ == null)
                {
                    tool.random_ = new Random();
                }
                Random random = tool.random_;

                /*
                 * Setup the speckles
                 */
                float* speckles = speckles_;
                uint p = 0;
                // Each speckle is (1 - a) + r * a with r in [0, 1), so it lies in [1 - a, 1): with
                // a = 0.25 between 0.75 and 1, with a = 0.75 between 0.25 and 1.
                for (; p < SPECKLE_SIZE * SPECKLE_SIZE; p++)
                {
                    double jitter = (1.0 - averagepressure);
                    *speckles++ = (float)((random.NextDouble() * averagepressure) + jitter);
                }

                /*
                 * Select a random direction vector for each scale
                 */
                float angle;
                float cos, sin;
                // random.Next() is non-negative, so this is a whole-degree angle from 0 to 359,
                // converted to radians.
                angle = (random.Next() % 360) * 0.017453289f;
                cos = (float)Math.Cos((double)angle); 
                sin = (float)Math.Sin((double)angle);
                v1x_ = cos;
                v1y_ = sin;

                angle = (random.Next() % 360) * 0.017453289f;
                cos = (float)Math.Cos((double)angle);
                sin = (float)Math.Sin((double)angle);
                v2x_ = cos;
                v2y_ = sin;

                angle = (random.Next() % 360) * 0.017453289f;
                cos = (float)Math.Cos((double)angle);
                sin = (float)Math.Sin((double)angle);
                v3x_ = cos;
                v3y_ = sin;

                /*
                 * Select multipliers based on fineness
                 */
                switch (tool.brushgroup.SelectedIndex)
                {
                // A larger multiplier makes the texture change faster across pixels: 0.3 gives a
                // new cell about every 3.3 pixels along x, 0.05 only every 20.
                case 1:
                    mx_ = 0.3f;
                    my_ = 0.8f;
                    break;
                case 2:
                    mx_ = 0.15f;
                    my_ = 0.4f;
                    break;
                default:
                    mx_ = 0.05f;
                    my_ = 0.2f;
                    break;
                }
            }
        }

        /// <summary>
        /// de is the distance inside the brush edge (DrawArc passes rr - edge). With bead 4: de = 0
        /// gives -0.8, e = 0.64, pressure 0.36; de = 3.2 gives 0 and full pressure; de = 4 gives
        /// 0.2, e = 0.04, 1 - 0.04 / 1.24 = 0.968. Far inside, the second branch tends to 1 - 1/6.
        /// </summary>
        unsafe public virtual uint GetPressure(PaintingTool tool, int x, int y, float dy, float de)
        {
            /*
             * Calculate the drop in pressure at the given point:
             *
             *      1 -   e
             *    1 - -------
             *         e * 6 + 1
             *
             */
            float realpressure;
            de = de / bead_ - 0.8f;
            float e = de * de;
            if (de <= 0)
                realpressure = 1 - e;
            else
                realpressure = 1 - (e / ((e * 6.0f) + 1));
            // Below zero only when de is more than 0.2 bead outside the edge, which gives a
            // pressure of zero.
            if (realpressure < 0)
                return 0;

            /*
             * Get a speckle-perturbed pressure
             */
            int intpressure;
            if (tool.brushgroup.SelectedIndex != 0)
            {
                float ny = y, nx = x;

                // Averaging three samples along different rotated axes hides the grid's rows; each
                // sample is below 1, so the texture only lowers pressure.
                realpressure *= (GetSpeckle(nx, ny, v1x_, v1y_) + GetSpeckle(nx, ny, v2x_, v2y_) + GetSpeckle(nx, ny, v3x_, v3y_)) * 0.33333f;
            }
            // Adding 0.5 rounds to the nearest integer before the clamp to 0..MAX_VALUE.
            intpressure = (int)(pressure_ * realpressure + 0.5f);

            if (intpressure < 0)
                intpressure = 0;
            else if (intpressure > PaintingTool.MAX_VALUE)
                intpressure = PaintingTool.MAX_VALUE;

            return (uint)intpressure;
        }
        /// <summary>
        /// Writes a unit vector at a random whole-degree angle through the two pointers, picking
        /// the angle the same way StartDraw does for each axis.
        /// </summary>
        unsafe public void RandomVec(Random random, float* vx, float* vy)
        {
            float angle = (random.Next() % 360) * 0.017453289f;
            *vx = (float)Math.Cos((double)angle);
            *vy = (float)Math.Sin((double)angle);
        }

        /// <summary>
        /// Rotates (x, y) by (vx, vy), scales by mx_ and my_, then bilinearly interpolates the four
        /// surrounding grid values. For example tmpx = 5.25 and tmpy = 63.5 use columns 5 and 6,
        /// rows 63 and 0 (wrapped), with weights 0.75/0.25 and 0.5/0.5.
        /// </summary>
        unsafe public float GetSpeckle(float x, float y, float vx, float vy)
        {
            float tmpx = mx_ * (x * vx - y * vy);
            float tmpy = my_ * (y * vx + x * vy);
            float f;

            double tmpxfloor = Math.Floor(tmpx);
            f = (float)tmpxfloor;
            // The mask also maps negative floors into range, for example -1 & 63 = 63, so the
            // texture tiles in every direction.
            int ix = ((int)tmpxfloor) & (int)(SPECKLE_SIZE - 1);
            int jx = (ix + 1) & (int)(SPECKLE_SIZE - 1);
            f = (float)tmpxfloor;
            tmpx -= f;
            double tmpyfloor = Math.Floor(tmpy);
            f = (float)tmpyfloor;
            int iy = ((int)tmpyfloor) & (int)(SPECKLE_SIZE - 1);
            int jy = (iy + 1) & (int)(SPECKLE_SIZE - 1);
            f = (float)tmpyfloor;
            tmpy -= f;

            // The four terms add up to the bilinear weights (1-fx)(1-fy), fx(1-fy), (1-fx)fy and
            // fx*fy, with fx and fy the fractional parts left in tmpx and tmpy.
            float uxuy = 1 - tmpx;
            float val = speckles_[SPECKLE_SIZE*iy+ix] * uxuy;

            float val2 = speckles_[SPECKLE_SIZE*iy+jx]; /* takes ux = tmpx */
            val2 =  (val2 * tmpx + val) * (1 - tmpy);

            float val3 = speckles_[SPECKLE_SIZE * jy + ix]; /* takes uy = tmpy */


            val3 = (val3 * uxuy * tmpy) + val2;

            return (speckles_[SPECKLE_SIZE * jy + jx] * tmpx * tmpy) + val3;
        }

        /// <summary>
        /// Frees the grid only on explicit disposal; with disposing false nothing is released here.
        /// </summary>
        protected unsafe virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Module1.free((void*)speckles_);
            }
        }

        /// <summary>
        /// PaintingTool calls this through IDisposable at the end of each stroke and before
        /// starting a new one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    partial class PaintingChalkMedia : PaintingMedia, IDisposable
    {
        /// <summary>
        /// Side of the paper grain grid; it must be a power of two for the wrap in GetPressure and
        /// a multiple of the largest grain block, which is 4.
        /// </summary>
        public static uint SPECKLE_SIZE = 128;
        public float pressure_;           /* maximum pressure */
        unsafe public float* speckles_;    /* pressure at each point */

        unsafe public PaintingChalkMedia()
        {
            speckles_ = (float*)Module1.malloc(SPECKLE_SIZE * SPECKLE_SIZE * sizeof(float));
        }
        unsafe private void FREEOBJ()
        {
            Module1.free((void*)speckles_);
        }
        unsafe public virtual void StartDraw(PaintingTool tool)
        {
            // Same 1..100 to 0..MAX_VALUE scaling as the watercolor media.
            pressure_ = tool.pressurescroll.Value * (PaintingTool.MAX_VALUE / 100.0f);
            int brush = tool.brushgroup.SelectedIndex;
            // With the first brush the grid stays unfilled and GetPressure returns the flat
            // pressure.
            if (brush == 0)
                return;

            /*
             * The grain of the paper: chalk only sticks to the raised specks, which cover
             * less and grow coarser from the fine to the ugly brush
             */
            if (tool.random_ == null)
            {
                tool.random_ = new Random();
            }
            Random random = tool.random_;
            // Brush 1 covers 75% of cells in 1x1 blocks, brush 2 covers 50% in 2x2 blocks, and
            // brush 3 covers 25% in 4x4 blocks.
            double cover = brush == 1 ? 0.75 : brush == 2 ? 0.5 : 0.25;
            uint grain = 1u << (brush - 1);
            for (uint y = 0; y < SPECKLE_SIZE; y += grain)
                for (uint x = 0; x < SPECKLE_SIZE; x += grain)
                {
                    // A covered block gets a factor in [0.5, 1); an uncovered one gets 0, so the
                    // paper shows through there.
                    float speck = random.NextDouble() < cover ? (float)(0.5 + random.NextDouble() * 0.5) : 0;
                    // Fills the grain-by-grain block at (x, y): i / grain is the row offset and i
                    // % grain the column, so with grain 2, i = 3 writes (x+1, y+1).
                    for (uint i = 0; i < grain * grain; i++)
                        speckles_[SPECKLE_SIZE * (y + i / grain) + x + i % grain] = speck;
                }
        }

        /// <summary>
        /// Chalk ignores dy and de, so pressure is even across the stroke width and varies only
        /// with the grain at the pixel's absolute position.
        /// </summary>
        unsafe public virtual uint GetPressure(PaintingTool tool, int x, int y, float dy, float de)
        {
            if (tool.brushgroup.SelectedIndex == 0)
                return (uint)(int)pressure_;

            // The grain repeats every 128 pixels; the mask also folds negative coordinates into
            // range.
            x &= (int)(SPECKLE_SIZE - 1);
            y &= (int)(SPECKLE_SIZE - 1);
            int intpressure = (int)((speckles_[SPECKLE_SIZE * y + x] * pressure_) + 0.5f);

            if (intpressure < 0)
                intpressure = 0;
            else if (intpressure > PaintingTool.MAX_VALUE)
                intpressure = PaintingTool.MAX_VALUE;

            return (uint)intpressure;
        }

        protected unsafe virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Module1.free((void*)speckles_);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    /// <summary>
    /// Static, so the values are shared by every PaintingTool: InitializeComponent reads them and
    /// PaintingTool_Closed writes them back; pressure and colors use the MouseToolState fields
    /// instead.
    /// </summary>
    class PaintingToolState: MouseToolState
    /* keeps track of various state for the paintingtool */
    {
        public static float sizescrollvalue_ = 5;
        public static int mediagroupindex_ = 0;
        public static int brushgroupindex_ = 0;
        public static int endgroupindex_ = 0;

        public PaintingToolState()
        {
        }
    }


    partial class PaintingTool : MouseTool
    {
        /// <summary>
        /// Media scale the pressure percentage onto 0..MAX_VALUE and clamp each result to it.
        /// </summary>
        public static int MAX_VALUE = 65535;

        public ValueControl sizescroll;
        public ValueControl pressurescroll;
        protected RadioGroup mediagroup;
        /// <summary>
        /// Public because the media classes read SelectedIndex in StartDraw and GetPressure.
        /// </summary>
        public RadioGroup brushgroup;
        protected RadioGroup endgroup;

        protected ColorControl normalcolor;
        protected ColorControl shiftcolor;

        /*
         * State variables
         */
        public Random random_;

        /// <summary>
        /// Press point; StraightenLine measures every later point from it.
        /// </summary>
        protected PointF firstDrawPoint_;
        protected PointF lastDrawPoint_;
        protected PointF nextDrawPoint_;
        /// <summary>
        /// Tell DrawArc to draw the chosen end on a piece; NextSegment never leaves both set for
        /// one piece.
        /// </summary>
        protected bool firstSeg_;
        protected bool lastSeg_;
        /// <summary>
        /// Where the previous piece ended and the chord direction it ended with; the next piece
        /// starts there with that tangent so the curves join smoothly.
        /// </summary>
        protected PointF lastMidPoint_;
        protected PointF lastVec_;
        /// <summary>
        /// One byte per image pixel, allocated by DrawArc on first use in a stroke and freed at the
        /// start and end of each stroke.
        /// </summary>
        protected unsafe sbyte* done_;      /* don't paint a pixel more than once per brushstroke */
        protected uint donesize_;               /* Allocated amount */
        protected PaintingMedia media_;
        
        /// <summary>
        /// If InitializeComponent throws, constructed stays false and the finally disposes the base
        /// control before the exception propagates.
        /// </summary>
        unsafe public PaintingTool(Control parent, string name)
            : base(parent, name)
        {
            bool constructed = false;
            try
            {
                InitializeComponent();
                this.done_ = null;
                this.donesize_ = 0;
                this.random_ = null;
                this.media_ = null;
                constructed = true;
            }
            finally
            {
                if (constructed == false)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Both fields are reset to null, so a call after EndDraw has already released them does
        /// nothing.
        /// </summary>
        unsafe private void FREEOBJ()
        {
            if (done_ != null)
            {
                Module1.free((void*)done_);
                done_ = null;
            }
            if (media_ != null)
            {
                IDisposable disposable = media_ as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                media_ = null;
            }
        }

        /*
         *
         * Called when the someone wants the title of this tool.
         *
         */
        public override string GetFormTitle()
        {
            return ("Painting Tool");
        }

        /*
         *
         * Called when the someone wants the cursor for this tool.
         *
         */
        public override Cursor GetCursor()
        {
            return (Turds.instance_.Paint_cur);
        }

        /*
         *
         * Called when a mousebutton is pressed to start a draw.
         * Return 0 if nothing changed, otherwise return a flag
         * indicating what was changed.  
         *
         */
        unsafe public override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            // Only the left button draws; other buttons report no change.
            if (button != MouseButtons.Left)
                return 0;

            // With Control, or Control and Shift, the press point is floored to whole pixels so
            // straightened lines start on a pixel corner.
            if (ModifierKeys == Keys.Control || ModifierKeys == (Keys.Control | Keys.Shift))
            {
                where.X = (float)Math.Floor(where.X);
                where.Y = (float)Math.Floor(where.Y);
            }
            // All three points begin at the press, so the first moves only fill the buffer.
            firstDrawPoint_ = where;
            lastDrawPoint_ = where;
            nextDrawPoint_ = where;
            firstSeg_ = true;
            lastSeg_ = false;
            // Releases anything left from a stroke that never reached EndDraw.
            if (done_ != null)
            {
                Module1.free((void*)done_);
                done_ = null;
            }
            if (media_ != null)
            {
                IDisposable disposable = media_ as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                media_ = null;
            }
            // An index outside 0..2 leaves media_ null, and StartDraw is skipped.
            switch(mediagroup.SelectedIndex)
            {
            case 0:
                media_ = new PaintingOilMedia();
                break;
            case 1:
                media_ = new PaintingWaterMedia();
                break;
            case 2:
                media_ = new PaintingChalkMedia();
                break;
            }
            if (media_ != null)
            {
                // The media fix their pressure, bead and texture here, so moving those controls
                // mid-stroke does not change them; DrawArc still reads the size on every piece.
                media_.StartDraw(this);
            }

            /* Always return changed because undo state changed */
            return 6;
        }

        /*
         *
         * Called when the mouse is moved during the draw.
         * Return 0 if nothing changed, otherwise return a flag
         * indicating what was changed.  
         *
         */
        unsafe public override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            if (button != MouseButtons.Left)
                return 0;

            // Straightening is measured from the press point, so the whole stroke stays on one
            // horizontal or vertical line.
            if (ModifierKeys == Keys.Control || ModifierKeys == (Keys.Control | Keys.Shift))
            {
                where = StraightenLine(where);
            }
            // The buffered point is replaced until it is far enough from the last drawn point; a
            // piece is drawn only when the mouse is also far enough from that buffered point. With
            // size 10 each step needs a squared distance above 175, about 13.2 pixels, so drawing
            // runs one buffered point behind the mouse.
            if (MovedEnough(lastDrawPoint_, nextDrawPoint_) == false)
            {
                nextDrawPoint_ = where;
                return 0;
            }
            else if (MovedEnough(nextDrawPoint_, where))
            {
                NextSegment(lastDrawPoint_, nextDrawPoint_, image);
                lastDrawPoint_ = nextDrawPoint_;
                nextDrawPoint_ = where;

                /* Always return changed because undo state changed */
                return 6;
            }

            return 0;
        }

        /*
         *
         * Called when a mouse button is released to end a draw.
         * Return 0 if nothing changed, otherwise return a flag
         * indicating what was changed.  
         *
         */
        unsafe public override int EndDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            // No button check here; the buffered nextDrawPoint_ is not used, and the final piece
            // runs from the last drawn point straight to the release point.
            if (ModifierKeys == Keys.Control || ModifierKeys == (Keys.Control | Keys.Shift))
            {
                where = StraightenLine(where);
            }
            // Makes NextSegment also draw the second half, which carries the end shape.
            lastSeg_ = true;
            NextSegment(lastDrawPoint_, where, image);

            if (done_ != null)
            {
                Module1.free((void*)done_);
                done_ = null;
            }
            if (media_ != null)
            {
                IDisposable disposable = media_ as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                media_ = null;
            }

            return 6;
        }

        /*
         *
         * Return true if a new 'undo' state is required after the
         * next operation.
         *
         */
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public override bool NeedUndo(RawLayer* image)
        {
            // Every operation asks for a new undo state.
            return (true);
        }

        /// <summary>
        /// Builds the controls, restores the remembered values, stacks the rows 8 pixels apart (the
        /// two color pickers side by side), and fixes the tool's size to its contents.
        /// </summary>
        protected void InitializeComponent()
        {
            this.sizescroll = new ValueControl();
            this.pressurescroll = new ValueControl();
            this.mediagroup = new RadioGroup();
            this.brushgroup = new RadioGroup();
            this.endgroup = new RadioGroup();
            this.normalcolor = new ColorControl();
            this.shiftcolor = new ColorControl();
            this.SuspendLayout();
            this.mediagroup.SuspendLayout();
            this.brushgroup.SuspendLayout();
            this.endgroup.SuspendLayout();

            /* normalcolor */
            this.normalcolor.Text = "Normal Color";
            this.normalcolor.TabIndex = 3;

            /* shiftcolor */
            this.shiftcolor.Text = "Shift Color";
            this.shiftcolor.TabIndex = 4;

            /* sizescroll */
            this.sizescroll.Resolution = 0.1f;
            this.sizescroll.Minimum = 1f;
            this.sizescroll.Maximum = 100f;
            this.sizescroll.Name = "sizescroll";
            this.sizescroll.Text = "Size:";
            this.sizescroll.TabIndex = 5;
            this.sizescroll.Accelerate = true;

            /* pressurescroll */
            this.pressurescroll.Resolution = 1f;
            this.pressurescroll.Minimum = 1f;
            this.pressurescroll.Maximum = 100f;
            this.pressurescroll.Name = "pressurescroll";
            this.pressurescroll.Text = "Pressure:";
            this.pressurescroll.TabIndex = 6;
            this.pressurescroll.Accelerate = true;
            this.pressurescroll.Percent = true;

            /* mediagroup */
            this.mediagroup.Name = "mediagroup";
            this.mediagroup.TabIndex = 0;
            this.mediagroup.TabStop = true;
            ((UserControl)this.mediagroup).Text = "Media";
            this.mediagroup.RowCount = 1;
            this.mediagroup.Choices = new string[] { "Oil", "Watercolor", "Chalk" };

            /* brushgroup */
            this.brushgroup.Name = "brushgroup";
            this.brushgroup.TabIndex = 1;
            this.brushgroup.TabStop = true;
            ((UserControl)this.brushgroup).Text = "Brush";
            this.brushgroup.RowCount = 1;
            this.brushgroup.Choices = new string[] { "Perfect", "Fine", "Coarse", "Ugly" };

            /* endgroup */
            this.endgroup.Name = "endgroup";
            this.endgroup.TabIndex = 2;
            this.endgroup.TabStop = true;
            ((UserControl)this.endgroup).Text = "End";
            this.endgroup.RowCount = 1;
            this.endgroup.Choices = new string[] { "Round", "Flat", "Arrow", "Wedge" };

            /* restore the remembered state */
            this.sizescroll.Value = PaintingToolState.sizescrollvalue_;
            this.pressurescroll.Value = MouseToolState.pressurescrollvalue_;
            this.mediagroup.SelectedIndex = PaintingToolState.mediagroupindex_;
            this.brushgroup.SelectedIndex = PaintingToolState.brushgroupindex_;
            this.endgroup.SelectedIndex = PaintingToolState.endgroupindex_;
            this.normalcolor.SelectedColor = MouseToolState.normalcolorcolor_;
            this.shiftcolor.SelectedColor = MouseToolState.shiftcolorcolor_;
            this.Closed += new FocusableControl.ClosedEventHandler(this.PaintingTool_Closed);

            /* PaintingTool */
            this.BackColor = SystemColors.Control;
            this.Controls.Add(this.mediagroup);
            this.Controls.Add(this.brushgroup);
            this.Controls.Add(this.endgroup);
            this.Controls.Add(this.pressurescroll);
            this.Controls.Add(this.sizescroll);
            this.Controls.Add(this.normalcolor);
            this.Controls.Add(this.shiftcolor);
            this.Name = "PaintingTool";

            /* layout */
            this.mediagroup.Location = new Point(8, 8);
            this.mediagroup.Size = this.mediagroup.GetPreferredSize(new Size(600, 50));
            this.mediagroup.ResumeLayout(true);

            this.brushgroup.Location = new Point(8, this.mediagroup.Bottom + 8);
            this.brushgroup.Size = this.brushgroup.GetPreferredSize(new Size(600, 50));
            this.brushgroup.ResumeLayout(true);

            this.endgroup.Location = new Point(8, this.brushgroup.Bottom + 8);
            this.endgroup.Size = this.endgroup.GetPreferredSize(new Size(600, 50));
            this.endgroup.ResumeLayout(true);

            this.normalcolor.Location = new Point(8, this.endgroup.Bottom + 8);
            this.normalcolor.Size = this.normalcolor.GetPreferredSize(Size.Empty);

            this.shiftcolor.Location = new Point(this.normalcolor.Right + 8, this.normalcolor.Top);
            this.shiftcolor.Size = this.shiftcolor.GetPreferredSize(Size.Empty);

            this.sizescroll.Location = new Point(8, this.normalcolor.Bottom + 8);
            this.sizescroll.Size = this.sizescroll.GetPreferredSize(new Size(600, 0));

            this.pressurescroll.Location = new Point(8, this.sizescroll.Bottom + 8);
            this.pressurescroll.Size = this.pressurescroll.GetPreferredSize(new Size(600, 0));

            int right = (this.shiftcolor.Right > this.pressurescroll.Right) ? this.shiftcolor.Right : this.pressurescroll.Right;
            this.Size = new Size(right + 8, this.pressurescroll.Bottom + 8);
            this.MinimumSize = this.Size;
            this.MaximumSize = this.Size;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /*
         *
         * Draws one piece of the stroke: a curve from p1 to p2 that leaves p1 along v1
         * and reaches p2 along v2, as wide as the size, with the chosen end on the first
         * and last pieces, painting each pixel once per stroke with the media's pressure.
         *
         */
        unsafe void DrawArc(PointF p1, PointF v1, PointF p2, PointF v2, RawLayer* image)
        {
            int width = image->width_;
            // The map lasts for the whole stroke, so where two pieces overlap a pixel keeps only
            // the first piece's pressure.
            if (done_ == null)
            {
                donesize_ = (uint)(width * image->height_);
                done_ = (sbyte*)Module1.malloc(donesize_);
                for (uint i = 0; i < donesize_; i++)
                    done_[i] = 0;
            }
            PixelDrawer drawer;
            // Shift is read for each piece, so pressing it mid-stroke switches color for the later
            // pieces.
            Module1.PixelDrawerInit(&drawer, (ModifierKeys & Keys.Shift) != 0 ? shiftcolor.SelectedColor : normalcolor.SelectedColor);
            // Radius is half the size, with a floor of 0.5.
            float r = Math.Max(sizescroll.Value / 2, 0.5f);
            int end = endgroup.SelectedIndex;

            /* the curve as a polyline: Hermite, its tangents as long as the chord */
            float cx = p2.X - p1.X, cy = p2.Y - p1.Y;
            float chord = (float)Math.Sqrt(cx * cx + cy * cy);
            float l1 = (float)Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y), l2 = (float)Math.Sqrt(v2.X * v2.X + v2.Y * v2.Y);
            // Tangents are scaled to the chord length; a zero direction falls back to the chord
            // itself.
            PointF m1 = l1 > 0 ? new PointF(v1.X * chord / l1, v1.Y * chord / l1) : new PointF(cx, cy);
            PointF m2 = l2 > 0 ? new PointF(v2.X * chord / l2, v2.Y * chord / l2) : new PointF(cx, cy);
            // About one sample every 2 pixels: a chord of 10 gives n = 6 and 7 points.
            int n = 1 + (int)(chord / 2);
            PointF[] pts = new PointF[n + 1];
            RectangleF box = new RectangleF(p1, SizeF.Empty);
            for (int i = 0; i <= n; i++)
            {
                float t = (float)i / n, t2 = t * t, t3 = t2 * t;
                // Cubic Hermite basis: t = 0 yields p1 and t = 1 yields p2.
                float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = 3 * t2 - 2 * t3, h11 = t3 - t2;
                pts[i] = new PointF(h00 * p1.X + h10 * m1.X + h01 * p2.X + h11 * m2.X,
                                    h00 * p1.Y + h10 * m1.Y + h01 * p2.Y + h11 * m2.Y);
                box = RectangleF.Union(box, new RectangleF(pts[i], SizeF.Empty));
            }
            // Curve bounds grown by the radius plus one pixel and clipped to the image, so only
            // nearby pixels are tested.
            int x1 = Math.Max(0, (int)(box.Left - r - 1)), y1 = Math.Max(0, (int)(box.Top - r - 1));
            int x2 = Math.Min(width - 1, (int)(box.Right + r + 1)), y2 = Math.Min(image->height_ - 1, (int)(box.Bottom + r + 1));

            for (int y = y1; y <= y2; y++)
                for (int x = x1; x <= x2; x++)
                {
                    int idx = y * width + x;
                    if (done_[idx] != 0)
                        continue;

                    /* the nearest piece of the polyline: distance, side, how far along, how far past an end */
                    float px = x + 0.5f, py = y + 0.5f;
                    float best = float.MaxValue, dy = 0, along = 0, past = 0;
                    bool atstart = false;
                    for (int i = 0; i < n; i++)
                    {
                        float sx = pts[i + 1].X - pts[i].X, sy = pts[i + 1].Y - pts[i].Y;
                        float len = (float)Math.Sqrt(sx * sx + sy * sy);
                        float ax = px - pts[i].X, ay = py - pts[i].Y;
                        // For a zero-length segment, -1 puts the point before the start on the
                        // stroke's first piece, otherwise 1 puts it past the end, so an end can
                        // still be drawn around an unmoved point.
                        float proj = len > 0 ? (ax * sx + ay * sy) / len : (i == 0 && firstSeg_ ? -1 : 1);
                        // Clamping the projection to [0, len] gives the nearest point on the
                        // segment rather than on its infinite line.
                        float t = Math.Min(Math.Max(len > 0 ? proj : 0, 0), len);
                        float qx = px - pts[i].X - (len > 0 ? sx * t / len : 0), qy = py - pts[i].Y - (len > 0 ? sy * t / len : 0);
                        float dist = (float)Math.Sqrt(qx * qx + qy * qy);
                        if (dist < best)
                        {
                            best = dist;
                            // The sign of the cross product records which side of the path the
                            // pixel lies on.
                            dy = (ax * sy - ay * sx) < 0 ? -dist : dist;
                            // Fraction of the way through this piece, from 0 to 1; the wedge end
                            // uses it.
                            along = (i + (len > 0 ? t / len : 0)) / n;
                            past = 0;
                            // Beyond the first or last point, past is the distance along the path
                            // direction, and dy becomes the sideways offset from the extended line
                            // by Pythagoras.
                            if (i == 0 && proj < 0)
                            {
                                past = len > 0 ? -proj : dist;
                                atstart = true;
                            }
                            else if (i == n - 1 && proj > len)
                            {
                                past = len > 0 ? proj - len : dist;
                                atstart = false;
                            }
                            if (past > 0)
                                dy = Math.Sign(dy) * (float)Math.Sqrt(Math.Max(0, dist * dist - past * past));
                        }
                    }

                    /* the width here, narrowing for a wedge end, and the end itself */
                    float rr = r;
                    // Wedge: on the first piece the width grows from 0.5 to r, and on the last
                    // piece it shrinks back to 0.5.
                    if (end == 3 && firstSeg_)
                        rr = Math.Max(r * along, 0.5f);
                    else if (end == 3 && lastSeg_)
                        rr = Math.Max(r * (1 - along), 0.5f);
                    float edge = Math.Abs(dy);
                    if (past > 0)
                    {
                        // Past an end, only the stroke's matching end piece draws, and only for
                        // Round (0) or Arrow (2); Flat and Wedge are cut square, and inner pieces
                        // leave the overlap to their neighbour.
                        if (!(atstart ? firstSeg_ : lastSeg_) || end == 1 || end == 3)
                            continue;
                        // Round uses straight distance, a half disc; Arrow uses past + |dy|, a
                        // point: with r = 5 and past 3, |dy| may reach 2.
                        edge = end == 0 ? (float)Math.Sqrt(past * past + dy * dy) : past + Math.Abs(dy);
                    }
                    if (edge > rr)
                        continue;

                    // Marked before drawing, and the pressure gets the side offset and the
                    // distance inside the edge.
                    done_[idx] = 1;
                    Module1.PixelDrawerDraw(&drawer, &image->target_[idx], media_.GetPressure(this, x, y, dy, rr - edge));
                }
        }

        /// <summary>
        /// Compares squared distance with 1.75 * d * d, where d is the size raised to at least 4:
        /// size 2 needs a squared distance above 28, about 5.3 pixels.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe protected bool MovedEnough(PointF last, PointF next)
        {
            float diameter;
            float dist;
            float dx = next.X - last.X;
            diameter = next.Y - last.Y;
            dist = diameter * diameter + dx * dx;
            diameter = sizescroll.Value;
            if (diameter < 4)
                diameter = 4;

            return (dist > (diameter * diameter * 1.75f));
        }

        unsafe protected void NextSegment(PointF startpoint, PointF endpoint, RawLayer* image)
        {
            /*
             * Figure out where the brush should be in the middle of these two
             * points and what the direction vector is.
             */
            PointF midpoint = new PointF((startpoint.X + endpoint.X) * 0.5f,
                                     (startpoint.Y + endpoint.Y) * 0.5f);
            PointF vec = new PointF(endpoint.X - startpoint.X, endpoint.Y - startpoint.Y);

            /*
             * Draw the first half, and the second half if this is the last segment,
             * forcing it even if there is no movement of the mouse.
             */
            bool islast = lastSeg_;
            lastSeg_ = false;
            if (firstSeg_)
            {
                DrawArc(startpoint, vec, midpoint, vec, image);
                firstSeg_ = false;
            }
            else
            {
                // From the previous midpoint to this one, with the previous and current chord
                // directions as tangents, so direction is continuous at each midpoint.
                DrawArc(lastMidPoint_, lastVec_, midpoint, vec, image);
            }

            lastSeg_ = islast;
            lastMidPoint_ = midpoint;
            lastVec_ = vec;
            if (islast)
            {
                DrawArc(midpoint, vec, endpoint, vec, image);
            }
        }
        /// <summary>
        /// Saves the control values so the next PaintingTool opens with them.
        /// </summary>
        unsafe protected void PaintingTool_Closed(FocusableControl c)
        {
            PaintingToolState.sizescrollvalue_ = sizescroll.Value;
            MouseToolState.pressurescrollvalue_ = pressurescroll.Value;
            PaintingToolState.mediagroupindex_ = mediagroup.SelectedIndex;
            PaintingToolState.brushgroupindex_ = brushgroup.SelectedIndex;
            PaintingToolState.endgroupindex_ = endgroup.SelectedIndex;
            MouseToolState.normalcolorcolor_ = normalcolor.SelectedColor;
            MouseToolState.shiftcolorcolor_ = shiftcolor.SelectedColor;
            return;
        }

        /* Constrain a line to horizontal or vertical, depending on which is
         * closest */
        unsafe protected PointF StraightenLine(PointF where)
        {
            // Four candidates sit at (0, ±y) and (±x, 0) from the press point; the mirrored ones
            // are never nearer, so the result is the offset kept on the nearer axis. For offset
            // (10, 3) the candidates cost 100 and 9, giving (first.X + 10, first.Y); on a tie the
            // strict < keeps the vertical one.
            int i;
            float x, y;
            PointF bestp;
            float distsq;
            float bestdistsq;

            x = where.X - firstDrawPoint_.X;
            y = where.Y - firstDrawPoint_.Y;

            bestp = new PointF(0, 0);
            bestdistsq = 1000000000;

            for (i = 0; i < 4; i++)
            {
                PointF tryp = new PointF();
                switch (i)
                {
                    case 0:
                        tryp.X = firstDrawPoint_.X;
                        tryp.Y = firstDrawPoint_.Y + y;
                        break;
                    case 1:
                        tryp.X = firstDrawPoint_.X;
                        tryp.Y = firstDrawPoint_.Y - y;
                        break;
                    case 2:
                        tryp.X = firstDrawPoint_.X + x;
                        tryp.Y = firstDrawPoint_.Y;
                        break;
                    case 3:
                        tryp.X = firstDrawPoint_.X - x;
                        tryp.Y = firstDrawPoint_.Y;
                        break;
                }
                float dx = where.X - tryp.X;
                float dy = where.Y - tryp.Y;
                distsq = dy * dy + dx * dx;
                if (distsq < bestdistsq)
                {
                    bestp = tryp;
                    bestdistsq = distsq;
                }
            }

            return bestp;
        }
        /// <summary>
        /// Releases the stroke buffers and media before the base control; the finally runs base
        /// disposal even if FREEOBJ throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    FREEOBJ();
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
    }
    /// <summary>
    /// Static starting values for another tool's controls: size 20, every radio index 0, and each
    /// of the three color scrolls 0.
    /// </summary>
    class SpotColorToolState: MouseToolState
    /* keeps track of various state for the spotcolortool */
    {
        public static float sizescrollvalue_ = 20.0f;
        public static int shapegroupindex_ = 0;
        public static int edgegroupindex_ = 0;
        public static int cornergroupindex_ = 0;
        public static int repetgroupindex_ = 0;
        public static float Rscrollvalue_ = 0.0f;
        public static float Gscrollvalue_ = 0.0f;
        public static float Bscrollvalue_ = 0.0f;

        public SpotColorToolState()
        {
        }
    }

}
