/*
 * Lets the user place the four corners of a quadrangle on an image and straighten it into an
 * upright rectangular image. Annotate draws the corners and edges over the viewer and, the first
 * time it sees a viewer, places the corners at the image's thirds. StartDraw picks the nearest
 * corner and ContinueDraw drags it, while the radio group and the two text boxes select and edit
 * the current corner. These share corners_, curcorner_ and lastview_, report each change to
 * changed_, and ignore mouse input from any viewer except the one last annotated. perform
 * resamples the layer and keeps the previous corners for ExtraUndo.
 */
namespace light
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	
	class DeperspectTool : MouseTool, ImageTransform
	{
		protected static SolidBrush whitebrush_ = new SolidBrush(Color.White);
		protected static SolidBrush blackbrush_ = new SolidBrush(Color.Black);
		protected static SolidBrush greenbrush_ = new SolidBrush(Color.Lime);
		protected static Pen greypen_ = null;
		
		protected Label xlabel;
		protected Label ylabel;
		protected Label poslabel;
		protected Label sizelabel;
		protected SmartTextBox xpostext;
		protected SmartTextBox ypostext;
		protected SmartTextBox sizetext;
		protected RadioGroup cornergroup;
		protected Button performbutton;
		
		protected Graphics graph;
		
		protected ImageViewer lastview_;
		protected Size lastsize_;
		protected int curcorner_;
		/// <summary>
		/// Corners are stored in the order Top Left, Bottom Left, Top Right, Bottom Right, which
		/// matches cornergroup's choices. The array is set to null when the panel closes, and that
		/// stops annotating and mouse handling.
		/// </summary>
		protected PointF[] corners_;
		/// <summary>
		/// Holds the corners from before the last perform, which ExtraUndo restores. It is null
		/// until perform runs.
		/// </summary>
		protected PointF[] oldcorners_;
		
		public delegate void DeperspectChangedHandler(ImageViewer viewer, DeperspectTool tool);
		protected DeperspectChangedHandler changed_;
		
	// Constructors/destructors
	
	public DeperspectTool(Control parent, string name) : base(parent, name)
	{
		try {
			graph = null;
			lastview_ = null;
			curcorner_ = 0;
			corners_ = new PointF[4];
			oldcorners_ = null;
			changed_ = null;
			InitializeComponent();
		}
		
		catch {
			base.Dispose(true);
			throw;
		}
	}

	// Mine	

	public override string GetFormTitle()
	{
		return "De-perspective Tool";
	}
	
	public override Cursor GetCursor()
	{
		return Turds.instance_.Deperspect_cur;
	}
	
	public unsafe override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		if (corners_ != null && lastview_ == viewer) {
			float dx;
			float dy;
			float distance;
			int i;
			float newdistance;
			int corners;
			
			// Finds the corner nearest the click by squared distance, and a tie keeps the lower
			// index. With corners at (100,100), (100,200), (200,100), (200,200) and a click at
			// (190,110), the distances are 8200, 16200, 200 and 8200, so corner 2 wins.
			PointF sample = corners_[0];
			
			dx = where.X - sample.X;
			dy = where.Y - sample.Y;
			
			distance = dx * dx + dy * dy;
			
			curcorner_ = 0;
			corners = corners_.Length;
			for (i = 1; i < corners; i++) {
				sample = corners_[i];
				
				dx = where.X - sample.X;
				dy = where.Y - sample.Y;
				
				newdistance = dx * dx + dy * dy;
				
				if (newdistance < distance) {
					curcorner_ = i;
					distance = newdistance;
				}
			}
			
			// The chosen corner moves to the click at once, so a press with no drag still moves
			// it.
			corners_[curcorner_] = where;
			
			cornergroup.SelectedIndex = curcorner_;
			UpdateText();
			
			if (changed_ != null) {
				changed_(lastview_, this);
			}
			
			return MOUSETOOL_REPAINT;
		}
		
		return 0;
	}
	
	public unsafe override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		if (corners_ != null && lastview_ == viewer) {
			corners_[curcorner_] = where;
			
			UpdateText();
			
			if (changed_ != null) {
				changed_(lastview_, this);
			}
			
			return MOUSETOOL_REPAINT;
		}
		
		return 0;
	}
	
	public unsafe override int EndDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		return 0;
	}
	
	public unsafe override void Annotate(BufferedGraphics doublebuf, RawLayer* image, ImageViewer viewer, Rectangle clientrect, RectangleF imagerect)
	{
		if (corners_ != null) {
			Size imagesize = viewer.GetImageSize(false);
			
			// A new viewer gets fresh corners at one and two thirds of the image size. For
			// example, a 300 x 300 image gives (100,100), (100,200), (200,100), (200,200).
			if (lastview_ != viewer) {
				curcorner_ = 0;
				
				corners_[0] = new PointF((float)imagesize.Width * 0.33333334f, (float)imagesize.Height * 0.33333334f);
				corners_[1] = new PointF((float)imagesize.Width * 0.33333334f, (float)imagesize.Height * 2.0f * 0.33333334f);
				corners_[2] = new PointF((float)imagesize.Width * 2.0f * 0.33333334f, (float)imagesize.Height * 0.33333334f);
				corners_[3] = new PointF((float)imagesize.Width * 2.0f * 0.33333334f, (float)imagesize.Height * 2.0f * 0.33333334f);
				
				
				UpdateText();
			}

			lastview_ = viewer;
			lastsize_ = imagesize;
			
			// This is the image-to-client scale. Take an image rect starting at X 50 and 200 wide,
			// shown in 400 client pixels: the ratio is 2, so a corner at X 100 lands 100 pixels
			// right of the client's left edge.
			float widthratio = (float)clientrect.Width / imagerect.Width;
			float heightratio = (float)clientrect.Height / imagerect.Height;
			
			for (int i = 0; i < corners_.Length; i++) {
				PointF sample = corners_[i];
				
				int relx = (int)((sample.X - imagerect.X) * widthratio);
				int x = clientrect.X + relx;
				
				int rely = (int)((sample.Y - imagerect.Y) * heightratio);
				int y = clientrect.Y + rely;
		
				// Handles are drawn only for corners inside the visible image rect, and the
				// current corner gets a green centre. The edge lines below are drawn for every
				// corner.
				if (imagerect.Contains(sample)) {
					doublebuf.Graphics.FillEllipse(blackbrush_, x - 6, y - 6, 13, 13);
					
					if (i == curcorner_) {
						doublebuf.Graphics.FillEllipse(greenbrush_, x - 3, y - 3, 7, 7);
					} else {
						doublebuf.Graphics.FillEllipse(whitebrush_, x - 3, y - 3, 7, 7);
					}
				}
				
				int opposite;
				// Joins each corner to its neighbour along the outline (0 to 2, 2 to 3, 3 to 1, 1
				// to 0), so the four lines trace each edge of the quadrangle once.
				switch (i) {
					case 0: {
						opposite = 2;
						break;
					}
					
					case 1: {
						opposite = 0;
						break;
					}
					
					case 2: {
						opposite = 3;
						break;
					}
					
					case 3: {
						opposite = 1;
						break;
					}
					
					default: {
						opposite = 0;
						break;
					}
				}
				
				PointF sample2 = corners_[opposite];
				int relx2 = (int)((sample2.X - imagerect.X) * widthratio);
				int x2 = clientrect.X + relx2;
				
				int rely2 = (int)((sample2.Y - imagerect.Y) * heightratio);
				int y2 = clientrect.Y + rely2;
		
				// The pen is static and created on first use, and every instance then shares it.
				if (greypen_ == null) {
					greypen_ = new Pen(new SolidBrush(Color.DarkViolet), 2.0f);
					greypen_.DashStyle = DashStyle.Dash;
				}
				
				doublebuf.Graphics.DrawLine(greypen_, x, y, x2, y2);
			}
		}
	}
	
	public override void ExtraUndo()
	{
		// oldcorners_ is left in place, so repeated undos restore the same corners.
		if (oldcorners_ != null) {
			for (int i = 0; i < 4; i++) {
				corners_[i] = oldcorners_[i];
			}
			UpdateText();
			
			if (changed_ != null) {
				changed_(lastview_, this);
			}
		}
	}

////////////////////////////////////////////////////////////////////////////////
	// Parameters
	
	public DeperspectChangedHandler DeperspectPropertyChanged
	{
		get {
			return changed_;
		}
		
		set {
			changed_ = value;
		}
	}

////////////////////////////////////////////////////////////////////////////////
	//
	// Windows Form Designer generated code
	//
	protected void InitializeComponent()
	{
		xlabel = new Label();
		ylabel = new Label();
		poslabel = new Label();
		sizelabel = new Label();
		xpostext = new SmartTextBox(SmartTextType.Integer);
		ypostext = new SmartTextBox(SmartTextType.Integer);
		sizetext = new SmartTextBox(SmartTextType.Any);
		cornergroup = new RadioGroup();
		performbutton = new Button();
		SuspendLayout();

		xlabel.Font = MyStyle.LabelFont;
		xlabel.Name = "xlabel";
		xlabel.Text = "X";
		xlabel.TextAlign = ContentAlignment.BottomCenter;
		
		ylabel.Font = MyStyle.LabelFont;
		ylabel.Name = "ylabel";
		ylabel.Text = "Y";
		ylabel.TextAlign = ContentAlignment.BottomCenter;
		
		poslabel.Font = MyStyle.LabelFont;
		poslabel.Name = "poslabel";
		poslabel.Text = "Position";
		
		sizelabel.Font = MyStyle.LabelFont;
		sizelabel.Name = "sizelabel";
		sizelabel.Text = "Result Size";
		
		xpostext.Font = MyStyle.TextFont;
		xpostext.MaxLength = 100;
		xpostext.Name = "xpostext";
		xpostext.Precision = 5;
		xpostext.Activate += new EventHandler(xpostext_Activate);
		
		ypostext.Font = MyStyle.TextFont;
		ypostext.MaxLength = 100;
		ypostext.Name = "ypostext";
		ypostext.Precision = 5;
		ypostext.Activate += new EventHandler(ypostext_Activate);
		
		sizetext.Font = MyStyle.TextFont;
		sizetext.MaxLength = 10;
		sizetext.Name = "sizetext";
		sizetext.Text = "1000";
		
		cornergroup.Name = "cornergroup";
		cornergroup.Text = "Corner";
		cornergroup.RowCount = 2;
		cornergroup.Choices = new string[4] { "Top Left", "Bottom Left", "Top Right", "Bottom Right" };
		cornergroup.SelectedChanged += new EventHandler(cornergroup_Changed);
		
		performbutton.Font = MyStyle.BigButtonFont;
		performbutton.BackColor = SystemColors.HotTrack;
		performbutton.ForeColor = SystemColors.HighlightText;
		performbutton.Name = "performbutton";
		performbutton.Text = "Perform De-perspective";
		performbutton.Click += new EventHandler(performbutton_Click);
		
		Closed += new ClosedEventHandler(DeperspectTool_Closed);
		Resize += new EventHandler(DeperspectTool_Resize);
		Paint += new PaintEventHandler(DeperspectTool_Paint);
		BackColor = SystemColors.Control;
		
		Controls.Add(xlabel);
		Controls.Add(ylabel);
		Controls.Add(poslabel);
		Controls.Add(sizelabel);
		Controls.Add(xpostext);
		Controls.Add(ypostext);
		Controls.Add(sizetext);
		Controls.Add(cornergroup);
		Controls.Add(performbutton);
		Name = "DeperspectTool";
		
		xlabel.Size = xlabel.GetPreferredSize(new Size(0,0));
		ylabel.Size = ylabel.GetPreferredSize(new Size(0,0));
		poslabel.Size = poslabel.GetPreferredSize(new Size(0,0));
		sizelabel.Size = sizelabel.GetPreferredSize(new Size(0,0));
		xpostext.Size = xpostext.GetPreferredSize(new Size(0,0));
		ypostext.Size = ypostext.GetPreferredSize(new Size(0,0));
		sizetext.Size = sizetext.GetPreferredSize(new Size(0,0));
		cornergroup.Size = cornergroup.GetPreferredSize(new Size(0,0));
		performbutton.Size = performbutton.GetPreferredSize(new Size(0,0));
		
		xlabel.Width = 100;
		ylabel.Width = 100;
		xpostext.Width = 100;
		ypostext.Width = 100;
		
		poslabel.Height = xpostext.Height;
		sizelabel.Height = sizetext.Height;
		
		Point p = new Point(poslabel.Width + 8 + 8, 8);
		xlabel.Location = p;
		
		p = new Point(xlabel.Right + 8, xlabel.Top);
		ylabel.Location = p;
		
		p = new Point(8, xlabel.Bottom + 8);
		poslabel.Location = p;
		
		p = new Point(poslabel.Right + 8, poslabel.Top);
		xpostext.Location = p;
		
		p = new Point(xpostext.Right + 8, xpostext.Top);
		ypostext.Location = p;
		
		cornergroup.Width = ypostext.Right - poslabel.Left;
		
		p = new Point(8, xpostext.Bottom + 8);
		cornergroup.Location = p;
		
		p = new Point(8, cornergroup.Bottom + 8);
		sizelabel.Location = p;
		
		p = new Point(sizelabel.Right + 8, cornergroup.Bottom + 8);
		sizetext.Location = p;
		
		int width = cornergroup.Width - 8;
		sizetext.Width = width - sizelabel.Width;
		
		performbutton.Width = cornergroup.Width;
		
		p = new Point(8, sizelabel.Bottom + 8);
		performbutton.Location = p;
		
		Size s = new Size(performbutton.Right + 8, performbutton.Bottom + 8);
		
		Size = s;
		MinimumSize = Size;
		MaximumSize = Size;
		
		UpdateText();
		ResumeLayout(false);
		PerformLayout();
	}
	
	protected void DeperspectTool_Closed(FocusableControl c)
	{
		// corners_ is nulled before the listener is notified, so the listener sees the closed
		// state. lastview_ is cleared only afterwards, so the listener still receives the viewer.
		corners_ = null;
		
		if (changed_ != null) {
			changed_(lastview_, this);
		}
			
		lastview_ = null;
	}
	
	protected void DeperspectTool_Resize(object sender, EventArgs e)
	{
		if (graph != null) {
			graph.Dispose();
			graph = null;
		}
	}
	
	protected void DeperspectTool_Paint(object sender, PaintEventArgs e)
	{
		DoPaint();
	}
	
	protected void cornergroup_Changed(object sender, EventArgs e)
	{
		curcorner_ = cornergroup.SelectedIndex;
		UpdateText();
		
		if (changed_ != null) {
			changed_(lastview_, this);
		}
	}
	
	protected void performbutton_Click(object sender, EventArgs e)
	{
		ImageViewer viewer = lastview_;
		
		if (viewer != null) {
			viewer.Apply(this, true);
		}
	}
	
	
	protected void xpostext_Activate(object sender, EventArgs e)
	{
		if (corners_ != null) {
			int corner = curcorner_;
			// Accepts only corner indexes 0 to 3, because curcorner_ comes straight from
			// cornergroup.SelectedIndex.
			if (corner >= 0 && corner < 4) {
				corners_[curcorner_].X = xpostext.getFloatValue();
			}
		}
		
		// Writing the stored value back replaces the typed text with the value as setFloatValue
		// formats it.
		UpdateText();
		
		if (changed_ != null) {
			changed_(lastview_, this);
		}
	}
	
	protected void ypostext_Activate(object sender, EventArgs e)
	{
		if (corners_ != null) {
			int corner = curcorner_;
			if (corner >= 0 && corner < 4) {
				corners_[curcorner_].Y = ypostext.getFloatValue();
			}
		}
		
		UpdateText();
		
		if (changed_ != null) {
			changed_(lastview_, this);
		}
	}
		
	protected void UpdateText()
	{
		if (corners_ != null && curcorner_ >= 0 && curcorner_ < 4) {
			xpostext.setFloatValue(corners_[curcorner_].X);
			ypostext.setFloatValue(corners_[curcorner_].Y);
		} else {
			xpostext.Text = "";
			ypostext.Text = "";
		}
	}
	
	// Maps the quadrangle of the corners onto an upright result: "W x H", or
	// one number for the longer side with the quadrangle's mean side ratio.
	// The corners then move to the result's corners (undo takes them back).
	public unsafe virtual RawLayer* perform(RawLayer* l)
	{
		PointF tl = corners_[0], bl = corners_[1], tr = corners_[2], br = corners_[3];
		// Mean width and height of the quadrangle, each taken from its two opposite sides. They
		// are used only when the size text gives no height.
		float qw = (Distance(tl, tr) + Distance(bl, br)) * 0.5f;
		float qh = (Distance(tl, bl) + Distance(tr, br)) * 0.5f;
		string text = sizetext.Text;
		int pos = 0;
		int w = Module1.ParseNumber(text, &pos);
		// Skips any non-digit characters after the first number, such as an x or a space, before
		// the second number is read.
		while (pos < text.Length && (text[pos] < '0' || text[pos] > '9')) {
			pos++;
		}
		int h = Module1.ParseNumber(text, &pos);
		if (w <= 0) {
			w = 1000;
		}
		// h is worked out before w is rescaled, because both use the typed w. For 1000 with qw 400
		// and qh 200, h = 1000 * 200 / 400 + 0.5, which gives 500, and w stays 1000.
		if (h <= 0) {
			float longer = Math.Max(qw, qh);
			h = Math.Max(1, (int)(w * qh / longer + 0.5f));
			w = Math.Max(1, (int)(w * qw / longer + 0.5f));
		}
		
		// unit square to quadrangle (Heckbert): x = (a s + b t + c) / (g s + h t + 1)
		float dx1 = tr.X - br.X, dx2 = bl.X - br.X, dx3 = tl.X - tr.X + br.X - bl.X;
		float dy1 = tr.Y - br.Y, dy2 = bl.Y - br.Y, dy3 = tl.Y - tr.Y + br.Y - bl.Y;
		// A zero det leaves pg and ph at 0. They also come out as 0 for a parallelogram, where dx3
		// and dy3 are 0, and the mapping is then affine.
		float det = dx1 * dy2 - dx2 * dy1;
		float pg = 0.0f, ph = 0.0f;
		if (det != 0.0f) {
			pg = (dx3 * dy2 - dx2 * dy3) / det;
			ph = (dx1 * dy3 - dx3 * dy1) / det;
		}
		// These values send s 0, t 0 to tl; s 1, t 0 to tr; and s 0, t 1 to bl. For example, at s
		// 1, t 0 the x result (pa + tl.X) / (1 + pg) reduces to tr.X.
		float pa = tr.X - tl.X + pg * tr.X, pb = bl.X - tl.X + ph * bl.X;
		float pd = tr.Y - tl.Y + pg * tr.Y, pe = bl.Y - tl.Y + ph * bl.Y;
		
		PixelTargetRaw target = new PixelTargetRaw();
		Module1.RawTargetResize(&target, (uint)w, (uint)h);
		for (int v = 0; v < h; v++) {
			// Samples at pixel centres and takes the nearest source pixel by flooring, with no
			// interpolation.
			float t = (v + 0.5f) / h;
			for (int u = 0; u < w; u++) {
				float s = (u + 0.5f) / w;
				float z = pg * s + ph * t + 1.0f;
				int sx = (int)Math.Floor((pa * s + pb * t + tl.X) / z);
				int sy = (int)Math.Floor((pd * s + pe * t + tl.Y) / z);
				if (sx < 0 || sy < 0 || sx >= l->width_ || sy >= l->height_) {
					// Any point that falls outside the source layer becomes an all-zero pixel,
					// alpha included.
					Module1.RawTargetWritePixel(&target, 0, 0, 0, 0);
				} else {
					RawLayerPixel* p = l->target_ + (sy * l->width_ + sx);
					Module1.RawTargetWritePixel(&target, p->red_, p->green_, p->blue_, p->alpha_);
				}
			}
		}
		Module1.RawTargetMoveToLayer(&target, l);
		
		// The corners are cloned before being overwritten, so that ExtraUndo can bring back the
		// quadrangle the user drew.
		oldcorners_ = (PointF[])corners_.Clone();
		corners_[0] = new PointF(0.0f, 0.0f);
		corners_[1] = new PointF(0.0f, h);
		corners_[2] = new PointF(w, 0.0f);
		corners_[3] = new PointF(w, h);
		UpdateText();
		return l;
	}
	
	protected static float Distance(PointF a, PointF b)
	{
		return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
	}
	
////////////////////////////////////////////////////////////////////////////////
	// Helpers
	
	protected void DoPaint()
	{
		// Only creates the cached Graphics; the panel draws nothing itself.
		if (graph == null) {
			graph = CreateGraphics();
		}
	}
	
////////////////////////////////////////////////////////////////////////////////
	// Clean-up
	
	[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool disposing)
	{
		if (disposing) {
			try {
				if (graph != null) {
					graph.Dispose();
				}
			}
			finally {
				base.Dispose(true);
			}
		} else {
			base.Dispose(false);
		}
	}
	
	} // End of DeperspectTool class

} // End of 'light' namespace.
