/*
 * Runs a mouse tool whose panel shows an enlarged patch of the image around each click and sets
 * one of two colour controls to the mean colour under a round aperture. StartDraw builds the patch
 * bitmap with GenerateMagImage and draws it with DoPaint, Paint draws the same bitmap again, and
 * Resize drops the cached Graphics. The aperture and both colours come from static state when the
 * panel is built and go back to it when the panel closes, so the next instance starts from these
 * values.
 */
namespace light
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	
	partial class ColorSampleTool : MouseTool
	{
		protected Graphics graph;
		protected Bitmap magnifyimage;
		
		protected ColorControl normalcolor;
		protected ColorControl shiftcolor;
		protected ValueControl aperturescroll;
		
		/// <summary>
		/// Patch side in image pixels and zoom factor: 41 x 5 gives a 205-pixel square bitmap,
		/// drawn at y 8, so it ends 8 pixels above the controls placed at y 221.
		/// </summary>
		protected static int MAGNIFY_SIZE = 41;
		protected static int MAGNIFY_SCALE = 5;
		
		protected static int MAX_VALUE = 65535;
		protected static int HALF_VALUE = 32767;
		
	// Constructors/destructors
	
	public ColorSampleTool(Control parent, string name, ImageDatabase imageData) : base(parent, name)
	{
		// If building the controls throws, the base is disposed before rethrowing, so the
		// half-built panel keeps no resources.
		try {
			InitializeComponent(imageData);
			
			magnifyimage = null;
			graph = null;
		}
		
		catch {
			base.Dispose(true);
			throw;
		}
	}

	// Mine	

	public override string GetFormTitle()
	{
		return "Color Sample Tool";
	}
	
	public override Cursor GetCursor()
	{
		return Turds.instance_.ColorSample_cur;
	}
	
	public unsafe override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		GenerateMagImage(where, image);
		
		// Sampling happens only on press, because ContinueDraw and EndDraw return 0 without
		// sampling again while the mouse drags.
		DoPaint();
	
		return 0;
	}
	
	public unsafe override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		return 0;
	}
	
	public unsafe override int EndDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		return 0;
	}

////////////////////////////////////////////////////////////////////////////////
	//
	// Windows Form Designer generated code
	//
	protected void InitializeComponent(ImageDatabase imageData)
	{
		normalcolor = new ColorControl();
		shiftcolor = new ColorControl();
		aperturescroll = new ValueControl();
		SuspendLayout();

		normalcolor.Text = "Normal Color";
		shiftcolor.Text = "Shift Color";

		aperturescroll.Resolution = 1.0f;
		aperturescroll.Minimum = 1.0f;
		aperturescroll.Maximum = 10.0f;
		aperturescroll.Text = "Aperture:";
		aperturescroll.Accelerate = false;
		aperturescroll.Value = ColorSampleToolState.aperturescrollvalue_;
		
		normalcolor.SelectedColor = MouseToolState.normalcolorcolor_;
		shiftcolor.SelectedColor = MouseToolState.shiftcolorcolor_;
		
		Closed += new ClosedEventHandler(ColorSampleTool_Closed);
		Resize += new EventHandler(ColorSampleTool_Resize);
		Paint += new PaintEventHandler(ColorSampleTool_Paint);
		BackColor = SystemColors.Control;

		Controls.Add(normalcolor);
		Controls.Add(shiftcolor);
		Controls.Add(aperturescroll);
		Name = "ColorSampleTool";
		
		normalcolor.Size = normalcolor.GetPreferredSize(new Size(0,0));
		shiftcolor.Size = shiftcolor.GetPreferredSize(new Size(0,0));
		
		Point p = new Point(8, 221);
		normalcolor.Location = p;
		
		p = new Point(normalcolor.Right + 8, normalcolor.Top);
		shiftcolor.Location = p;
		
		Size s = new Size(shiftcolor.Right - normalcolor.Left, 0);
		aperturescroll.Size = aperturescroll.GetPreferredSize(s);
		
		p = new Point(8, normalcolor.Bottom + 8);
		aperturescroll.Location = p;

		
		
		s = new Size(aperturescroll.Right + 8, aperturescroll.Bottom + 8);
		
		Size = s;
		MinimumSize = Size;
		MaximumSize = Size;

		ResumeLayout(false);
		PerformLayout();
	}	
	
	protected void ColorSampleTool_Closed(FocusableControl c)
	{
		// Stored in statics so that a later instance's InitializeComponent starts with these
		// values.
		ColorSampleToolState.aperturescrollvalue_ = aperturescroll.Value;
		
		MouseToolState.normalcolorcolor_ = normalcolor.SelectedColor;
		MouseToolState.shiftcolorcolor_ = shiftcolor.SelectedColor;
	}
	
	protected void ColorSampleTool_Resize(object sender, EventArgs e)
	{
		if (graph != null) {
			graph.Dispose();
			graph = null;
		}
	}
	
	protected void ColorSampleTool_Paint(object sender, PaintEventArgs e)
	{
		DoPaint();
	}
		
////////////////////////////////////////////////////////////////////////////////
	// Helpers
	
	// The pixels around the sampled point, each MAGNIFY_SCALE wide, and the
	// colour averaged over the aperture taken as the normal (or with Shift, the
	// shift) colour, whose control shows its values.
	unsafe void GenerateMagImage(PointF where, RawLayer* image)
	{
		int cx = (int)Math.Floor(where.X), cy = (int)Math.Floor(where.Y), half = MAGNIFY_SIZE / 2;
		Bitmap bm = new Bitmap(MAGNIFY_SIZE * MAGNIFY_SCALE, MAGNIFY_SIZE * MAGNIFY_SCALE);
		Graphics g = Graphics.FromImage(bm);
		g.Clear(SystemColors.Control);
		// Aperture 1 gives radius 0, which is only the clicked pixel. The default 2 gives radius
		// 1, which is the clicked pixel and its four direct neighbours, since x*x + y*y <= 1.
		int rad = (int)aperturescroll.Value - 1;
		long r = 0, gr = 0, b = 0, n = 0;
		for (int y = -half; y <= half; y++) {
			for (int x = -half; x <= half; x++) {
				int px = cx + x, py = cy + y;
				// Patch pixels outside the layer are skipped, so they keep the control-coloured
				// background and add nothing to the average.
				if (px < 0 || py < 0 || px >= image->width_ || py >= image->height_) continue;
				RawLayerPixel* p = image->target_ + (py * image->width_ + px);
				// Each channel is shifted right by 8 before Color.FromArgb, which throws for any
				// result outside 0 to 255.
				using (SolidBrush brush = new SolidBrush(Color.FromArgb(p->red_ >> 8, p->green_ >> 8, p->blue_ >> 8)))
					g.FillRectangle(brush, (x + half) * MAGNIFY_SCALE, (y + half) * MAGNIFY_SCALE, MAGNIFY_SCALE, MAGNIFY_SCALE);
				if (x * x + y * y <= rad * rad) {
					r += p->red_; gr += p->green_; b += p->blue_; n++;
				}
			}
		}
		g.Dispose();
		if (magnifyimage != null) magnifyimage.Dispose();
		magnifyimage = bm;
		// If no in-bounds pixel lies within the aperture, the new patch is still kept but neither
		// colour control changes.
		if (n == 0) return;
		Color c = Color.FromArgb((int)(r / n) >> 8, (int)(gr / n) >> 8, (int)(b / n) >> 8);
		if ((Control.ModifierKeys & Keys.Shift) != 0) shiftcolor.SelectedColor = c;
		else normalcolor.SelectedColor = c;
	}
	
	protected void DoPaint()
	{
		if (magnifyimage != null) {
			if (graph == null) {
				graph = CreateGraphics();
			}
			
			// This works out to (aperturescroll width - 205) / 2 + 8. With Left 8 and Right 250 it
			// is (250 - 213) / 2 + 8 = 26, which roughly centres the patch over the scroll.
			int x = -MAGNIFY_SIZE * MAGNIFY_SCALE - aperturescroll.Left;
			x = (aperturescroll.Right + x)/2 + 8;
		
			graph.DrawImage(magnifyimage, x, 8, MAGNIFY_SIZE * MAGNIFY_SCALE, MAGNIFY_SIZE * MAGNIFY_SCALE);
		}		
	}
	
////////////////////////////////////////////////////////////////////////////////
	// Clean-up
	
	[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool disposing)
	{
		// The finally block makes sure the base is disposed even if freeing the Graphics or the
		// bitmap throws.
		if (disposing) {
			try {
				if (graph != null) graph.Dispose();
				if (magnifyimage != null) magnifyimage.Dispose();
			}
			finally {
				base.Dispose(true);
			}
		} else {
			base.Dispose(false);
		}
	}
	
	} // End of ColorSampleTool class

} // End of 'light' namespace.
