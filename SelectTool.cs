/*
 * Lets the user mark a rectangular selection on an image by dragging, by typing into four number
 * boxes, or by moving an existing edge with shift held. The selection then feeds crop, copy, paste
 * and copy-to-new actions. StartDraw anchors a corner, ContinueDraw builds the rectangle from the
 * anchor and the pointer, and EndDraw stores it in the viewer and the text boxes. Annotate
 * re-reads the viewer's rectangle whenever the viewer or image changes, then dims everything
 * outside it. Width and height of -1 mean no selection.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace light
{
	internal class SelectTool : MouseTool
	{
	// atributes
	public delegate void SelectChangedHandler(ImageViewer viewer, SelectTool tool);
	public delegate void SelectPasteHandler(SelectTool tool);
	public delegate void SelectCopyToNewHandler(SelectTool tool);
	protected PointF oppospos_;		// position relative to already set corners; for shift-start dragging when
						// already in place
	protected RectangleF croprect_;
	/// <summary>
	/// Semi-transparent gray (alpha 160) drawn over the area outside the selection.
	/// </summary>
	protected SolidBrush fadebrush_;

	protected Label xlabel;
	protected Label ylabel;
	protected Label locationlabel;
	protected Label sizelabel;
	protected SmartTextBox locationx;
	protected SmartTextBox locationy;
	protected SmartTextBox sizewidth;
	protected SmartTextBox sizeheight;
	protected RadioGroup constraingroup;
	protected ImageViewer copyview;
	protected Button cropbutton;
	protected Button copybutton;
	protected Button pastebutton;
	protected Button copynewbutton;

	/// <summary>
	/// Viewer and layer last worked on; Annotate compares against them to notice a switch and
	/// reload the rectangle.
	/// </summary>
	protected ImageViewer lastview_;
	protected unsafe RawLayer* lastimage_;

	protected SelectChangedHandler changed_;
	protected SelectPasteHandler paste_;
	protected SelectCopyToNewHandler copytonew_;

	// methods
	protected void text_Activate(object sender, EventArgs e)	// return was pressed in on of the string boxes
	{
		// Acts only when all four boxes hold text and a viewer has been used. The adjusted
		// rectangle is written back, so the boxes show what was actually applied.
		if (locationx.Text.Length > 0 && locationy.Text.Length > 0
			&& sizewidth.Text.Length > 0 && sizeheight.Text.Length > 0
			&& lastview_ != null)
		{
			croprect_.X = locationx.getFloatValue();
			croprect_.Y = locationy.getFloatValue();
			croprect_.Width = sizewidth.getFloatValue();
			croprect_.Height = sizeheight.getFloatValue();

			croprect_ = lastview_.FixCropRect(croprect_);
			locationx.setFloatValue(croprect_.X);
			locationy.setFloatValue(croprect_.Y);
			sizewidth.setFloatValue(croprect_.Width);
			sizeheight.setFloatValue(croprect_.Height);

			lastview_.CroppingRectangle = croprect_;

			if (changed_ != null)
				changed_(lastview_, this);
		}
	}

	protected void cropbutton_Click(object sender, EventArgs e)	// user pressed the crop button
	{
		// After the crop the rectangle is read back from the viewer, so later actions use whatever
		// the viewer now holds.
		if (lastview_ != null && (croprect_.Width > 0 || croprect_.Height > 0))
		{
			lastview_.Apply(new CropTransform(croprect_), true);
			croprect_ = lastview_.CroppingRectangle;
		}
	}

	unsafe protected void copybutton_Click(object sender, EventArgs e)	// user pressed the copy button
	{
		if (lastview_ != null)
		{
			// Crops into a new layer without changing the viewer and shows it in the preview.
			RawLayer *result = lastview_.ApplyAndReturn(new CropTransform(croprect_));
			copyview.loadLayer(result, "selected");
		}
	}

	protected void pastebutton_Click(object sender, EventArgs e)	// user pressed the paste button
	{
		if (paste_ != null)
			paste_(this);
	}

	protected void copynewbutton_Click(object sender, EventArgs e)	// user pressed the copy-to-new button
	{
		if (copytonew_ != null)
			copytonew_(this);
	}

	unsafe public SelectTool(Control parent, string name, ImageDatabase imageData) : base(parent, name)
	{
		// If building the controls fails, the base is disposed before the exception is passed on.
		try {
			InitializeComponent(imageData);

			Color fadecolor = Color.FromArgb(160, 100, 100, 100);
			fadebrush_ = new SolidBrush(fadecolor);

			changed_ = null;
			paste_ = null;
			copytonew_ = null;

			lastview_ = null;
			lastimage_ = (RawLayer *) 0;
		}
		catch
		{
			base.Dispose(true);
			throw;
		}
	}

	/// <summary>
	/// The order of the constraint choices must match the ratios array in ContinueDraw, because the
	/// selected index picks the ratio. Each control is sized to its preferred size and placed in
	/// rows. The preview is made square and as tall as the span from the top row to the buttons.
	/// Minimum and maximum size are set equal, which fixes the form's size.
	/// </summary>
	public new void InitializeComponent(ImageDatabase imageData)
	{
	// create the dialog
  	SuspendLayout();

	xlabel = new Label();
	xlabel.Font = MyStyle.LabelFont;
	xlabel.Name = "xlabel";
	xlabel.TabIndex = 0;
	xlabel.Text = "X:";

	ylabel = new Label();
	ylabel.Font = MyStyle.LabelFont;
	ylabel.Name = "ylabel";
	ylabel.TabIndex = 0;
	ylabel.Text = "Y:";

	locationlabel = new Label();
	locationlabel.Font = MyStyle.LabelFont;
	locationlabel.Name = "locationlabel";
	locationlabel.TabIndex = 0;
	locationlabel.Text = "Location:";

	sizelabel = new Label();
	sizelabel.Font = MyStyle.LabelFont;
	sizelabel.Name = "sizelabel";
	sizelabel.TabIndex = 0;
	sizelabel.Text = "Size:";

	locationx = new SmartTextBox(SmartTextType.Number);
	locationx.Font = MyStyle.TextFont;
	locationx.MaxLength = 100;
	locationx.Name = "locationx";
	locationx.TabIndex = 1;
	locationx.Activate += new EventHandler(text_Activate);

	locationy = new SmartTextBox(SmartTextType.Number);
	locationy.Font = MyStyle.TextFont;
	locationy.MaxLength = 100;
	locationy.Name = "locationy";
	locationy.TabIndex = 2;
	locationy.Activate += new EventHandler(text_Activate);

	sizewidth = new SmartTextBox(SmartTextType.Number);
	sizewidth.Font = MyStyle.TextFont;
	sizewidth.MaxLength = 100;
	sizewidth.Name = "sizewidth";
	sizewidth.TabIndex = 3;
	sizewidth.Activate += new EventHandler(text_Activate);

	sizeheight = new SmartTextBox(SmartTextType.Number);
	sizeheight.Font = MyStyle.TextFont;
	sizeheight.MaxLength = 100;
	sizeheight.Name = "sizeheight";
	sizeheight.TabIndex = 4;
	sizeheight.Activate += new EventHandler(text_Activate);

	string[] constraintext = {"None", "Square", "2:1", "3:2", "3:1", "4:3", "5:3", "10:7", "7:5"};
	constraingroup = new RadioGroup();
	constraingroup.SuspendLayout();
	constraingroup.AutoSize = true;
	constraingroup.Name = "constraingroup";
	constraingroup.TabIndex = 5;
	constraingroup.TabStop = true;
	constraingroup.Text = "Constraint";
	constraingroup.RowCount = 3;
	constraingroup.Choices = constraintext;

	cropbutton = new Button();
	cropbutton.Font = MyStyle.BigButtonFont;
	cropbutton.Name = "cropbutton";
	cropbutton.TabIndex = 6;
	cropbutton.Text = "Crop";
	cropbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	cropbutton.Click += new EventHandler(cropbutton_Click);

	copybutton = new Button();
	copybutton.Font = MyStyle.BigButtonFont;
	copybutton.Name = "copybutton";
	copybutton.TabIndex = 7;
	copybutton.Text = "Copy";
	copybutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	copybutton.Click += new EventHandler(copybutton_Click);

	pastebutton = new Button();
	pastebutton.Font = MyStyle.BigButtonFont;
	pastebutton.Name = "pastebutton";
	pastebutton.TabIndex = 8;
	pastebutton.Text = "Paste";
	pastebutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	pastebutton.Click += new EventHandler(pastebutton_Click);

	copynewbutton = new Button();
	copynewbutton.Font = MyStyle.BigButtonFont;
	copynewbutton.Name = "copynewbutton";
	copynewbutton.TabIndex = 9;
	copynewbutton.Text = "Copy To New";
	copynewbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	copynewbutton.Click += new EventHandler(copynewbutton_Click);

	ImageViewer copyview = new ImageViewer(this, "copyview", imageData, true);
	this.copyview = copyview;
	copyview.ResizeMode = ResizeModeList.FreeScale;

	// add everything to the dialog
	this.Controls.Add(sizeheight);
	this.Controls.Add(sizewidth);
	this.Controls.Add(locationy);
	this.Controls.Add(locationx);
	this.Controls.Add(sizelabel);
	this.Controls.Add(locationlabel);
	this.Controls.Add(ylabel);
	this.Controls.Add(xlabel);

	this.Controls.Add(constraingroup);

	this.Controls.Add(cropbutton);
	this.Controls.Add(copybutton);
	this.Controls.Add(pastebutton);
	this.Controls.Add(copynewbutton);
	this.Controls.Add(copyview);


	this.Name = "ScalingTool";
	this.Text = "Scaling Tool";

	// measure all the controls

	Size pref;
	pref = sizeheight.GetPreferredSize(Size.Empty);
	sizeheight.Size = pref;
	pref = sizewidth.GetPreferredSize(Size.Empty);
	sizewidth.Size = pref;
	pref = locationy.GetPreferredSize(Size.Empty);
	locationy.Size = pref;
	pref = locationx.GetPreferredSize(Size.Empty);
	locationx.Size = pref;
	pref = sizelabel.GetPreferredSize(Size.Empty);
	sizelabel.Size = pref;
	pref = locationlabel.GetPreferredSize(Size.Empty);
	locationlabel.Size = pref;
	pref = ylabel.GetPreferredSize(Size.Empty);
	ylabel.Size = pref;
	pref = xlabel.GetPreferredSize(Size.Empty);
	xlabel.Size = pref;

	pref = cropbutton.GetPreferredSize(Size.Empty);
	cropbutton.Size = pref;
	pref = copybutton.GetPreferredSize(Size.Empty);
	copybutton.Size = pref;
	pref = pastebutton.GetPreferredSize(Size.Empty);
	pastebutton.Size = pref;
	pref = copynewbutton.GetPreferredSize(Size.Empty);
	copynewbutton.Size = pref;

	// layout all the controls

	sizelabel.Width = locationlabel.Width;
	xlabel.Width = 100;
	ylabel.Width = 100;
	locationx.Width = 100;
	locationy.Width = 100;
	sizewidth.Width = 100;
	sizeheight.Width = 100;

	xlabel.Location = new Point(locationlabel.Width + 16, 8);
	ylabel.Location = new Point(xlabel.Right + 8, xlabel.Top);
	locationlabel.Location = new Point(8, xlabel.Bottom + 8);
	locationx.Location = new Point(locationlabel.Right + 8, locationlabel.Top);
	locationy.Location = new Point(locationx.Right + 8, locationlabel.Top);
	sizelabel.Location = new Point(8, locationlabel.Bottom + 8);
	sizewidth.Location = new Point(sizelabel.Right + 8, sizelabel.Top);
	sizeheight.Location = new Point(sizewidth.Right + 8, sizelabel.Top);

	constraingroup.Location = new Point(8, sizeheight.Bottom + 8);
	constraingroup.Size = constraingroup.GetPreferredSize(new Size(300, 50));

	cropbutton.Location = new Point(8, constraingroup.Bottom + 8);
	copybutton.Location = new Point(cropbutton.Right + 8, cropbutton.Top);
	pastebutton.Location = new Point(copybutton.Right + 8, cropbutton.Top);
	copynewbutton.Location = new Point(pastebutton.Right + 8, cropbutton.Top);

	int size = pastebutton.Bottom - ylabel.Top;
	copyview.Size = new Size(size,size);
	copyview.Location = new Point(copynewbutton.Right + 8, 8);

	this.Size = new Size(copyview.Right + 8, pastebutton.Bottom + 8);
	MinimumSize = this.Size;
	this.MaximumSize = this.Size;

  	constraingroup.ResumeLayout();
  	this.ResumeLayout();
	}


	public override String GetFormTitle() { return "Selection Tool"; }
	public override Cursor GetCursor() { return Cursors.Cross; }
	public unsafe override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		if (image == (RawLayer *) 0)
			return 0;

		float left;
		float right;
		float top;
		float bottom;

		croprect_ = viewer.CroppingRectangle;
		lastview_ = viewer;
		lastimage_ = image;

		// get out the old stuff first
		if (Control.ModifierKeys == Keys.Shift && croprect_.Width > 0 && croprect_.Height > 0)
		{
			left = croprect_.X;
			top = croprect_.Y;
			right = croprect_.Width + left;
			bottom = croprect_.Height + top;

			if (where.X < (right + left) / 2)
				oppospos_.X = right;
			else
				oppospos_.X = left;
			if (where.Y < (bottom + top) / 2)
				oppospos_.Y = bottom;
			else
				oppospos_.Y = top;
		}
		else	// set all the stuff up to act as if there never was any crop setting performed before
		{
			oppospos_ = where;
			croprect_.X = 0;
			croprect_.Y = 0;
			croprect_.Width = -1;
			croprect_.Height = -1;

			locationx.Text = "";
			locationy.Text = "";
			sizewidth.Text = "";
			sizeheight.Text = "";
		}
		// The first point is handled at once; after a reset the displacement is zero, so the
		// rectangle stays at -1.
		ContinueDraw(where, button, image, viewer);

		return MOUSETOOL_REPAINT;	// works like paintbrush
	}

	public unsafe override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		if (image == (RawLayer *) 0)
			return 0;

		float dx = where.X - oppospos_.X;
		float dy = where.Y - oppospos_.Y;
		// Leaves croprect_ unchanged and reports no repaint.
		if (dx == 0 && dy == 0)		// no area yet
			return 0;

		// the constraint snaps the drag to the diagonal of its width:height ratio, either way up
		float[] ratios = {0, 1, 2, 3F / 2, 3, 4F / 3, 5F / 3, 10F / 7, 7F / 5};
		int constrain = constraingroup.SelectedIndex;
		// Index 0 is "None", so no snapping happens.
		if (constrain > 0)
			Module1.SnapToAxis(1 / ratios[constrain], &dx, &dy);

		// Min and absolute value allow dragging in any direction: anchor (50,50) and pointer
		// (20,80) give dx -30 and dy 30, so the rectangle is (20,50,30,30).
		croprect_ = viewer.FixCropRect(new RectangleF(Math.Min(oppospos_.X, oppospos_.X + dx),
			Math.Min(oppospos_.Y, oppospos_.Y + dy), Math.Abs(dx), Math.Abs(dy)));
		return MOUSETOOL_REPAINT;
	}

	public unsafe override int EndDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		viewer.CroppingRectangle = croprect_;

		// Both sides negative means no selection, so the boxes are cleared instead of showing -1.
		if (croprect_.Width < 0 && croprect_.Height < 0)
		{
			locationx.Text = "";
			locationy.Text = "";
			sizewidth.Text = "";
			sizeheight.Text = "";
		}
		else
		{
			locationx.setFloatValue(croprect_.X);
			locationy.setFloatValue(croprect_.Y);
			sizewidth.setFloatValue(croprect_.Width);
			sizeheight.setFloatValue(croprect_.Height);
		}
		return MOUSETOOL_RERENDER;
	}
	public unsafe override void Annotate(BufferedGraphics doublebuf, RawLayer* image, ImageViewer viewer, Rectangle clientrect, RectangleF imagerect)
	{
		int left;
		int right;
		int top;
		int bottom;
		int inbetween;
		PointF nw;
		PointF se;

		// update the given locations from the stored location (but only if these aren't our own endeavors)
		if (viewer != lastview_ || image != lastimage_)
		{
			croprect_ = viewer.CroppingRectangle;
			lastview_ = viewer;
			lastimage_ = image;

			if (croprect_.Width < 0 && croprect_.Height < 0)
			{
				locationx.Text = "";
				locationy.Text = "";
				sizewidth.Text = "";
				sizeheight.Text = "";
			}
			else
			{
				locationx.setFloatValue(croprect_.X);
				locationy.setFloatValue(croprect_.Y);
				sizewidth.setFloatValue(croprect_.Width);
				sizeheight.setFloatValue(croprect_.Height);
			}
		}

		// Corners are converted to client pixels and clamped to the view, so a selection partly
		// off screen still dims correctly.
		if (croprect_.Width >= 0 || croprect_.Height >= 0)
		{
			Size viewsize = viewer.Size;

			nw = new PointF(croprect_.Left, croprect_.Top);
			Point viewnw = viewer.LayerPointToClient(nw);

			left = viewnw.X;
			if (left < 0)
				left = 0;
			if (left > viewsize.Width)
				left = viewsize.Width;
			top = viewnw.Y;
			if (top < 0)
				top = 0;
			if (top > viewsize.Height)
				top = viewsize.Height;

			se = new PointF(croprect_.Right, croprect_.Bottom);
			Point viewse = viewer.LayerPointToClient(se);

			right = viewse.X;
			if (right < 0)
				right = 0;
			if (right > viewsize.Width)
				right = viewsize.Width;
			bottom = viewse.Y;
			if (bottom < 0)
				bottom = 0;
			if (bottom > viewsize.Height)
				bottom = viewsize.Height;

			// If the clamped selection lies wholly outside the view, the whole view is dimmed.
			// Otherwise four bands are drawn: full-height strips left and right, and strips above
			// and below spanning left to right. With width 400, left 100 and right 300, the strips
			// cover 0–100 and 300–400.
			if (left != viewsize.Width && right != 0 && top != viewsize.Height && bottom != 0)
			{
				doublebuf.Graphics.FillRectangle(fadebrush_, 0, 0, left, viewsize.Height);
				doublebuf.Graphics.FillRectangle(fadebrush_, right, 0, viewsize.Width - right, viewsize.Height);

				inbetween = right - left;
				doublebuf.Graphics.FillRectangle(fadebrush_, left, 0, inbetween, top);
				doublebuf.Graphics.FillRectangle(fadebrush_, left, bottom, inbetween, viewsize.Height - bottom);
			}
			else
				doublebuf.Graphics.FillRectangle(fadebrush_, 0, 0, viewsize.Width, viewsize.Height);
		}
	}

	/// <summary>
	/// Does the same as the copy button, but loads the cropped layer into the given viewer.
	/// </summary>
	unsafe public void LoadSelection(ImageViewer v)
	{
		if (lastview_ != null)
		{
			RawLayer* result = lastview_.ApplyAndReturn(new CropTransform(croprect_));
			v.loadLayer(result, "selected");
		}
	}

	/// <summary>
	/// Handlers start null, and each is called only if set.
	/// </summary>
	public SelectChangedHandler SelectChanged { get { return changed_; } set { changed_ = value; } }
	public SelectPasteHandler SelectPaste { get { return paste_; } set { paste_ = value; } }
	public SelectCopyToNewHandler SelectCopyToNew { get { return copytonew_; } set { copytonew_ = value; } }
	public ImageViewer SelectionViewer { get { return copyview; } }
	};
}
