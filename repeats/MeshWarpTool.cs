/*
 * Runs an interactive mesh warp: the user places paired source and destination points on one image
 * viewer, and the tool maps each output pixel back to a source position. Clicks and drags
 * (StartDraw, ContinueDraw, SetAnchor), the coordinate boxes and the buttons edit two parallel
 * point arrays. Point edits are followed by ComputeMesh and UpdateText, and button and text edits
 * also call the changed_ callback. ComputeMesh links the destination points into short segments
 * that neither cross nor meet at sharp angles, and Annotate draws them in Destination mode.
 * ReverseWarp blends per-segment similarity transforms by inverse-distance weights. Points belong
 * to the viewer in lastview_, and switching viewers or closing clears them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
	internal class MeshWarpTool : MouseTool, ImageTransform
	{
		/// <summary>
		/// If InitializeComponent throws, the base control is disposed before the exception is
		/// rethrown, so a half-built tool does not keep its resources.
		/// </summary>
		public MeshWarpTool(Control parent, string name) : base(parent, name)
		{
			try
			{
				graph = null;
				lastview_ = null;
				anchors_ = new PointF[0] {};
				dests_ = new PointF[0] {};
				changed_ = null;

				InitializeComponent();
			}
			catch
			{
				base.Dispose(true);
				throw;
			}
		}

		public override string GetFormTitle()
		{
			return "Mesh Warp Tool";
		}
		
		public override Cursor GetCursor()
		{
			return Turds.instance_.MeshWarp_cur;
		}

		public unsafe override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer) 
		{
			// A click on a viewer other than the owning one discards every point and mesh segment.
			// It then notifies changed_ with the previous viewer before lastview_ is replaced.
			if(lastview_ != viewer)
			{
				anchors_ = new PointF[0] {};
				dests_ = new PointF[0] {};
				mesh_ = new MeshLine[0] {};
				if(changed_ != null)
					changed_(lastview_, this);
			}
			lastview_ = viewer;

			where.X = Module1.floorf(where.X*4.0f) * 0.25f;
			where.Y = Module1.floorf(where.Y*4.0f) * 0.25f;
			// The click was snapped down to a quarter-pixel grid, e.g. an X of 10.37 becomes
			// floor(41.48)*0.25 = 10.25. The viewer's scale factors let SetAnchor measure its pick
			// radius in screen pixels rather than image units.
			SizeF scale = viewer.ScalingFactors;

			// SetAnchor either selects and moves the nearest point or appends a new pair, so the
			// mesh and text boxes must be rebuilt afterwards.
			SetAnchor(where, scale);
			ComputeMesh();
			UpdateText();

			return MOUSETOOL_REPAINT;
		}

		public unsafe override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
		{
			// Drags are ignored unless they are on the viewer that owns the points and a valid
			// point is selected.
			if(lastview_ != viewer)
				return 0;
			int cur = curanchor_;
			if(cur < 0 || cur >= anchors_.Length)
				return 0;

			where.X = Module1.floorf(where.X*4.0f) * 0.25f;
			where.Y = Module1.floorf(where.Y*4.0f) * 0.25f;
			// In Source mode (index 0) the drag moves the source and destination point together.
			// In Destination mode only the destination moves, which separates it from its source.
			int mode = modegroup.SelectedIndex;
			if(mode == 0)
				anchors_[curanchor_] = where;
			dests_[curanchor_] = where;
			
			ComputeMesh();
			UpdateText();

			return MOUSETOOL_REPAINT;
		}

		/// <summary>
		/// Draws the points from anchors_ in Source mode and from dests_ otherwise. Mesh lines are
		/// drawn only in Destination mode. Image coordinates map to client pixels as (p - imagerect
		/// origin) * clientsize / imagerect size.
		/// </summary>
		public unsafe override void Annotate(BufferedGraphics doublebuf, RawLayer* image, ImageViewer viewer, Rectangle clientrect, RectangleF imagerect)
		{
			if(anchors_.Length == 0)
				return;
			if(viewer != lastview_)
				return;

			int anchortype = modegroup.SelectedIndex;

			PointF[] anchors;
			if(anchortype == 0)
					anchors = anchors_;
			else
					anchors = dests_;

			float clientwid, clientht;

			clientwid	= (float)clientrect.Width;
			clientht	= (float)clientrect.Height;

			// Client pixels per image unit: a 400-pixel-wide client showing 200 image units gives
			// 2, so an image X of imagerect.X + 10 lands 20 pixels right of clientrect.X.
			float wid = clientwid / imagerect.Width;
			float ht = clientht / imagerect.Height;

			if(anchortype == 1)
			{
					foreach(MeshLine line in mesh_)
					{
							PointF startpt, endpt;
							startpt = anchors[line.start_];
							endpt = anchors[line.end_];
							// A segment is drawn when either endpoint is visible, so lines leaving
							// the view still show. A segment with both endpoints outside is
							// skipped even if it passes through the view.
							if(imagerect.Contains(startpt) || imagerect.Contains(endpt))
							{
								int startx, starty, endx, endy;
								startx = (int)((startpt.X - imagerect.X) * wid);
								starty = (int)((startpt.Y - imagerect.Y) * ht);
								endx = (int)((endpt.X - imagerect.X) * wid);
								endy = (int)((endpt.Y - imagerect.Y) * ht);
								doublebuf.Graphics.DrawLine(redpen_, 
									clientrect.X+startx, clientrect.Y+starty, 
									clientrect.X+endx, clientrect.Y+endy);
							}
					}
			}

			int i = 0;
			foreach(PointF pt in anchors)
			{
					// Each visible point is a 13-pixel disc, black for source and blue for
					// destination, with a 7-pixel centre that is lime for the selected point and
					// white otherwise. i counts every point, hidden ones too, so it stays aligned
					// with curanchor_.
					if(imagerect.Contains(pt))
					{
						int x, y;
						x = (int)((pt.X - imagerect.X) * wid);
						y = (int)((pt.Y - imagerect.Y) * ht);

						Brush brush = blackbrush_;
						if(anchortype != 0)
							brush = bluebrush_;

						doublebuf.Graphics.FillEllipse(brush, clientrect.X + x - 6, 
							clientrect.Y + y - 6, 13, 13 );
						if(i == curanchor_)
						{
						doublebuf.Graphics.FillEllipse(greenbrush_, clientrect.X + x - 3, 
							clientrect.Y + y - 3, 7, 7 );
						}
						else
						{
						doublebuf.Graphics.FillEllipse(whitebrush_, clientrect.X + x - 3, 
							clientrect.Y + y - 3, 7, 7 );
						}
					}

					i++;
			}
		}

		/// <summary>
		/// Holds a single handler; assigning replaces any previous one, and null disables
		/// notification.
		/// </summary>
		public MeshWarpChangedHandler MeshWarpPropertyChanged
		{
			get { return changed_; }
			set { changed_ = value; }
		}
		
		public delegate void MeshWarpChangedHandler(ImageViewer viewer, MeshWarpTool tool);
	
		/// <summary>
		/// Builds the panel by hand. Each control is first given its preferred size, with the X, Y
		/// and coordinate fields set to 100 pixels wide. Rows are then placed with 8-pixel gaps:
		/// the X/Y labels, the old position with Prev/Next, the new position with Delete, the mode
		/// group, three shape buttons of (group width - 16)/3 each, and the full-width warp button.
		/// Minimum and maximum size are pinned to the result. UpdateText then disables Prev, Next
		/// and Delete, since no points exist yet.
		/// </summary>
		protected void InitializeComponent()
		{
			this.xlabel = new System.Windows.Forms.Label();
			this.ylabel = new System.Windows.Forms.Label();
			this.oldlabel = new System.Windows.Forms.Label();
			this.newlabel = new System.Windows.Forms.Label();
			this.oldxtext = new light.SmartTextBox(SmartTextType.SingleFloat);
			this.oldytext = new light.SmartTextBox(SmartTextType.SingleFloat);
			this.newxtext = new light.SmartTextBox(SmartTextType.SingleFloat);
			this.newytext = new light.SmartTextBox(SmartTextType.SingleFloat);
			this.prevbutton = new System.Windows.Forms.Button();
			this.nextbutton = new System.Windows.Forms.Button();
			this.deletebutton = new System.Windows.Forms.Button();
			this.modegroup = new RadioGroup();
			this.resetbutton = new System.Windows.Forms.Button();
			this.rectangulatebutton = new System.Windows.Forms.Button();
			this.circulatebutton = new System.Windows.Forms.Button();
			this.warpbutton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// xlabel
			// 
			this.xlabel.Font = MyStyle.LabelFont;
			this.xlabel.Name = "xlabel";
			this.xlabel.Text = "X";
			this.xlabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
			// 
			// ylabel
			// 
			this.ylabel.Font = MyStyle.LabelFont;
			this.ylabel.Name = "ylabel";
			this.ylabel.Text = "Y";
			this.ylabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
			// 
			// oldlabel
			// 
			this.oldlabel.Font = MyStyle.LabelFont;
			this.oldlabel.Name = "oldlabel";
			this.oldlabel.Text = "Old Position";
			// 
			// newlabel
			// 
			this.newlabel.Font = MyStyle.LabelFont;
			this.newlabel.Name = "newlabel";
			this.newlabel.Text = "New Position";
			// 
			// oldxtext
			// 
			this.oldxtext.Font = MyStyle.TextFont;
			this.oldxtext.MaxLength = 100;
			this.oldxtext.Name = "oldxtext";
			this.oldxtext.Activate += new System.EventHandler(this.oldxtext_Activate);
			// 
			// oldytext
			// 
			this.oldytext.Font = MyStyle.TextFont;
			this.oldytext.MaxLength = 100;
			this.oldytext.Name = "oldytext";
			this.oldytext.Activate += new System.EventHandler(this.oldytext_Activate);
			// 
			// newxtext
			// 
			this.newxtext.Font = MyStyle.TextFont;
			this.newxtext.MaxLength = 100;
			this.newxtext.Name = "newxtext";
			this.newxtext.Activate += new System.EventHandler(this.newxtext_Activate);
			// 
			// newytext
			// 
			this.newytext.Font = MyStyle.TextFont;
			this.newytext.MaxLength = 100;
			this.newytext.Name = "newytext";
			this.newytext.Activate += new System.EventHandler(this.newytext_Activate);
			// 
			// prevbutton
			// 
			this.prevbutton.Font = MyStyle.SmallButtonFont;
			this.prevbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
			this.prevbutton.Name = "prevbutton";
			this.prevbutton.Text = "Prev";
			this.prevbutton.Click += new System.EventHandler(this.prevbutton_Click);
			// 
			// nextbutton
			// 
			this.nextbutton.Font = MyStyle.SmallButtonFont;
			this.nextbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
			this.nextbutton.Name = "nextbutton";
			this.nextbutton.Text = "Next";
			this.nextbutton.Click += new System.EventHandler(this.nextbutton_Click);
			// 
			// deletebutton
			// 
			this.deletebutton.Font = MyStyle.SmallButtonFont;
			this.deletebutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
			this.deletebutton.Name = "deletebutton";
			this.deletebutton.Text = "Delete";
			this.deletebutton.Click += new System.EventHandler(this.deletebutton_Click);
			// 
			// modegroup
			// 
			this.modegroup.Name = "modegroup";
			this.modegroup.Text = "Display Mode";
			this.modegroup.RowCount = 1;
			this.modegroup.Choices = new[] {"Source", "Destination"};
			this.modegroup.SelectedChanged += new System.EventHandler(this.modegroup_Changed);
			// 
			// resetbutton
			// 
			this.resetbutton.Font = MyStyle.SmallButtonFont;
			this.resetbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
			this.resetbutton.Name = "resetbutton";
			this.resetbutton.Text = "Reset";
			this.resetbutton.Enabled = false;
			this.resetbutton.Click += new System.EventHandler(this.resetbutton_Click);
			// 
			// rectangulatebutton
			// 
			this.rectangulatebutton.Font = MyStyle.SmallButtonFont;
			this.rectangulatebutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
			this.rectangulatebutton.Name = "rectangulatebutton";
			this.rectangulatebutton.Text = "Rectangulate";
			this.rectangulatebutton.Enabled = false;
			this.rectangulatebutton.Click += new System.EventHandler(this.rectangulatebutton_Click);
			// 
			// circulatebutton
			// 
			this.circulatebutton.Font = MyStyle.SmallButtonFont;
			this.circulatebutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
			this.circulatebutton.Name = "circulatebutton";
			this.circulatebutton.Text = "Circulate";
			this.circulatebutton.Enabled = false;
			this.circulatebutton.Click += new System.EventHandler(this.circulatebutton_Click);
			// 
			// warpbutton
			// 
			this.warpbutton.Font = MyStyle.BigButtonFont;
			this.warpbutton.BackColor = System.Drawing.SystemColors.HotTrack;
			this.warpbutton.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.warpbutton.Name = "warpbutton";
			this.warpbutton.Text = "Perform Warp";
			this.warpbutton.Click += new System.EventHandler(this.warpbutton_Click);
			// 
			// MeshWarpTool
			// 
			this.Closed += new FocusableControl.ClosedEventHandler(this.MeshWarpTool_Closed);
			this.Resize += new System.EventHandler(this.MeshWarpTool_Resize);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.MeshWarpTool_Paint);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.xlabel);
			this.Controls.Add(this.ylabel);
			this.Controls.Add(this.oldlabel);
			this.Controls.Add(this.newlabel);
			this.Controls.Add(this.oldxtext);
			this.Controls.Add(this.oldytext);
			this.Controls.Add(this.newxtext);
			this.Controls.Add(this.newytext);
			this.Controls.Add(this.prevbutton);
			this.Controls.Add(this.nextbutton);
			this.Controls.Add(this.deletebutton);
			this.Controls.Add(this.modegroup);
			this.Controls.Add(this.resetbutton);
			this.Controls.Add(this.rectangulatebutton);
			this.Controls.Add(this.circulatebutton);
			this.Controls.Add(this.warpbutton);
			this.Name = "MeshWarpTool";

			System.Drawing.Size xlab_siz = this.xlabel.GetPreferredSize(System.Drawing.Size.Empty);
			this.xlabel.Size = xlab_siz;
			System.Drawing.Size ylab_siz = this.ylabel.GetPreferredSize(System.Drawing.Size.Empty);
			this.ylabel.Size = ylab_siz;
			System.Drawing.Size olab_siz = this.oldlabel.GetPreferredSize(System.Drawing.Size.Empty);
			this.oldlabel.Size = olab_siz;
			System.Drawing.Size nlab_siz = this.newlabel.GetPreferredSize(System.Drawing.Size.Empty);
			this.newlabel.Size = nlab_siz;
			System.Drawing.Size oxtext_siz = this.oldxtext.GetPreferredSize(System.Drawing.Size.Empty);
			this.oldxtext.Size = oxtext_siz;
			System.Drawing.Size oytext_siz = this.oldytext.GetPreferredSize(System.Drawing.Size.Empty);
			this.oldytext.Size = oytext_siz;
			System.Drawing.Size nxtext_siz = this.newxtext.GetPreferredSize(System.Drawing.Size.Empty);
			this.newxtext.Size = nxtext_siz;
			System.Drawing.Size nytext_siz = this.newytext.GetPreferredSize(System.Drawing.Size.Empty);
			this.newytext.Size = nytext_siz;
			System.Drawing.Size prev_siz = this.prevbutton.GetPreferredSize(System.Drawing.Size.Empty);
			this.prevbutton.Size = prev_siz;
			System.Drawing.Size next_siz = this.nextbutton.GetPreferredSize(System.Drawing.Size.Empty);
			this.nextbutton.Size = next_siz;
			System.Drawing.Size delete_siz = this.deletebutton.GetPreferredSize(System.Drawing.Size.Empty);
			this.deletebutton.Size = delete_siz;
			System.Drawing.Size mode_siz = this.modegroup.GetPreferredSize(System.Drawing.Size.Empty);
			this.modegroup.Size = mode_siz;
			System.Drawing.Size reset_siz = this.resetbutton.GetPreferredSize(System.Drawing.Size.Empty);
			this.resetbutton.Size = reset_siz;
			System.Drawing.Size rect_siz = this.rectangulatebutton.GetPreferredSize(System.Drawing.Size.Empty);
			this.rectangulatebutton.Size = rect_siz;
			System.Drawing.Size circ_siz = this.circulatebutton.GetPreferredSize(System.Drawing.Size.Empty);
			this.circulatebutton.Size = circ_siz;
			System.Drawing.Size warp_siz = this.warpbutton.GetPreferredSize(System.Drawing.Size.Empty);
			this.warpbutton.Size = warp_siz;

			this.oldlabel.Width = this.newlabel.Width;
			this.xlabel.Width = 100;
			this.ylabel.Width = 100;
			this.oldxtext.Width = 100;
			this.oldytext.Width = 100;
			this.newxtext.Width = 100;
			this.newytext.Width = 100;
			this.prevbutton.Width = this.nextbutton.Width;
			this.prevbutton.Height = this.oldytext.Height;
			this.nextbutton.Height = this.oldytext.Height;
			this.deletebutton.Height = this.newytext.Height;
			this.oldlabel.Height = this.oldxtext.Height;
			this.newlabel.Height = this.newxtext.Height;
			
			{
				System.Drawing.Point pos = new System.Drawing.Point(this.oldlabel.Width + 16, 8);
				this.xlabel.Location = pos;
			}

			{	
				System.Drawing.Point pos = new System.Drawing.Point(this.xlabel.Right + 8, this.xlabel.Top);
				this.ylabel.Location = pos;
			}
			{	
				System.Drawing.Point pos = new System.Drawing.Point(8, this.xlabel.Bottom + 8);
				this.oldlabel.Location = pos;
			}
			{
				System.Drawing.Point pos = new System.Drawing.Point(this.oldlabel.Right + 8, this.oldlabel.Top);
				this.oldxtext.Location = pos;
			}
			{
				System.Drawing.Point pos = new System.Drawing.Point(this.oldxtext.Right + 8, this.oldxtext.Top);
				this.oldytext.Location = pos;
			}
			{
				System.Drawing.Point pos = new System.Drawing.Point(this.oldytext.Right + 8, this.oldytext.Top);
				this.nextbutton.Location = pos;
				System.Drawing.Point pos2 = new System.Drawing.Point(
					this.nextbutton.Left, ylabel.Bottom - prevbutton.Height);
				this.prevbutton.Location = pos2;
			}
			{	
				System.Drawing.Point pos = new System.Drawing.Point(8, this.oldxtext.Bottom + 8);
				this.newlabel.Location = pos;
			}
			{	
				System.Drawing.Point pos = new System.Drawing.Point(this.newlabel.Right + 8, this.newlabel.Top);
				this.newxtext.Location = pos;
			}
			{	
				System.Drawing.Point pos = new System.Drawing.Point(this.newxtext.Right + 8, this.newxtext.Top);
				this.newytext.Location = pos;
			}	
			{	
				System.Drawing.Point pos = new System.Drawing.Point(this.newytext.Right + 8, this.newytext.Top);
				this.deletebutton.Location = pos;
			}
			this.modegroup.Width = this.deletebutton.Right - this.newlabel.Left;
			{	
				System.Drawing.Point pos = new System.Drawing.Point(8, this.newlabel.Bottom + 8);
				this.modegroup.Location = pos;
			}
			this.resetbutton.Width = (this.modegroup.Width - 16)/3;
			{	
				System.Drawing.Point pos = new System.Drawing.Point(8, this.modegroup.Bottom + 8);
				this.resetbutton.Location = pos;
			}
			this.rectangulatebutton.Width = this.resetbutton.Width;
			{	
				System.Drawing.Point pos = new System.Drawing.Point(this.resetbutton.Right + 8, this.resetbutton.Top);
				this.rectangulatebutton.Location = pos;
			}	
			this.circulatebutton.Width = this.resetbutton.Width;
			{
				System.Drawing.Point pos = new System.Drawing.Point(
					this.rectangulatebutton.Right + 8, this.rectangulatebutton.Top);
				this.circulatebutton.Location = pos;
			}	
			this.warpbutton.Width = this.modegroup.Width;
			{	
				System.Drawing.Point pos = new System.Drawing.Point(8, this.circulatebutton.Bottom + 8);
				this.warpbutton.Location = pos;
			}
			
			{
				System.Drawing.Size disp_siz = new System.Drawing.Size(this.warpbutton.Right + 8, this.warpbutton.Bottom + 8);
				this.Size = disp_siz;
				this.MinimumSize = this.Size;
				this.MaximumSize = this.Size;
				UpdateText();
			}

			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Notifies changed_ while lastview_ still holds the viewer that showed the points, and
		/// only then clears lastview_.
		/// </summary>
		protected void MeshWarpTool_Closed(FocusableControl c)
		{
			anchors_ = new PointF[0] {};
			dests_ = new PointF[0] {};
			mesh_ = new MeshLine[0] {};
			if(changed_ != null)
				changed_(lastview_, this);
			lastview_ = null;
		}

		/// <summary>
		/// Drops the cached Graphics so that DoPaint creates a fresh one on the next paint.
		/// </summary>
		protected void MeshWarpTool_Resize(object sender, System.EventArgs e) 
		{ 
			if (graph != null) { graph.Dispose(); graph = null; }
		}


		protected void MeshWarpTool_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			DoPaint();
		}


		/// <summary>
		/// Steps the selection backwards with wrap-around. Adding len before the modulo keeps the
		/// result non-negative: for len 3 and current 0, (0+3-1)%3 = 2.
		/// </summary>
		protected void prevbutton_Click(object sender, System.EventArgs e)
		{
			int len = anchors_.Length;
			if(len != 0)
			{
				curanchor_ = (curanchor_ + len - 1)%len;
				UpdateText();

				if(changed_ != null)
					changed_(lastview_, this);
			}
		}

		/// <summary>
		/// Advances the selection, wrapping from the last point back to index 0.
		/// </summary>
		protected void nextbutton_Click(object sender, System.EventArgs e)
		{
			int len = anchors_.Length;
			if(len != 0)
			{
				curanchor_ = (curanchor_ + 1)%len;
				UpdateText();

				if(changed_ != null)
					changed_(lastview_, this);
			}
		}

		/// <summary>
		/// Removes the selected pair by moving the last pair into its slot and trimming both
		/// arrays, so order is not kept. newanchors and newdests are the live arrays, so the copy
		/// writes into anchors_ and dests_ before Array.Resize keeps the first len entries. E.g.
		/// deleting index 1 of 4 puts the old pair 3 at index 1. Deleting the final entry moves the
		/// selection back one, and deleting the only point leaves curanchor_ at 0 with empty
		/// arrays.
		/// </summary>
		protected void deletebutton_Click(object sender, System.EventArgs e)
		{
			var newanchors = this.anchors_;
			var newdests = this.dests_;
			int newlen = newanchors.Length;
			int curanchor = curanchor_;
			if(curanchor >= 0 && curanchor < newlen && lastview_ != null)
			{
				int len = newanchors.Length - 1;
				if(curanchor != len)
				{
					newanchors[curanchor] = newanchors[len];
					newdests[curanchor_] = newdests[len];
				}
				else if(curanchor > 0)
					--curanchor_;
				Array.Resize(ref anchors_, len);
				Array.Resize(ref dests_, len);
				ComputeMesh();
				UpdateText();

				if(changed_ != null)
					changed_(lastview_, this);
			}
		}

		/// <summary>
		/// Reset, Rectangulate and Circulate rewrite only destination points, and are enabled only
		/// in Destination mode (index 1).
		/// </summary>
		protected void modegroup_Changed(object sender, System.EventArgs e)
		{
			int index = modegroup.SelectedIndex;
			resetbutton.Enabled = (index == 1);
			rectangulatebutton.Enabled = (index == 1);
			circulatebutton.Enabled = (index == 1);

			if(changed_ != null)
				changed_(lastview_, this);
		}

		/// <summary>
		/// Copies every source point onto its destination, removing all displacement; with no
		/// points it does nothing.
		/// </summary>
		protected void resetbutton_Click(object sender, System.EventArgs e)
		{
		
			PointF[] anchors = anchors_;
			int destslen = anchors.Length;
			if(destslen != 0)
			{
				for(var i = 0; i < anchors.Length; ++i)
					dests_[i] = anchors[i];

				ComputeMesh();
				UpdateText();

				if(changed_ != null)
					changed_(lastview_, this);
			}
		}

		/// <summary>
		/// Snaps each destination point onto one edge of the points' bounding box. The box's two
		/// diagonals split it into four triangles, and the point's side of each diagonal picks
		/// which edge it moves to: it changes only X or only Y.
		/// </summary>
		protected void rectangulatebutton_Click(object sender, System.EventArgs e)
		{
			PointF[] dests = dests_;
			int destslen = dests.Length;
			if(destslen > 1)
			{
				float minx, maxx, miny, maxy;
				PointF pt1 = dests[0], pt2;
				minx = maxx = pt1.X;
				miny = maxy = pt1.Y;
				int i = 1;
				for(; i<destslen; i++)
				{
					pt2 = dests[i];
					if(pt2.X < minx)
						minx = pt2.X;
					if(pt2.X > maxx)
						maxx = pt2.X;
					if(pt2.Y < miny)
						miny = pt2.Y;
					if(pt2.Y > maxy)
						maxy = pt2.Y;
				}
				// Slope of the diagonal from (minx,miny) to (maxx,maxy); the second test uses the
				// anti-diagonal from (minx,maxy) to (maxx,miny). The condition maxx > minx skips
				// snapping when every point shares one X, where this slope divides by zero.
				float coeff = (maxy - miny)/(maxx - minx);
				for(i=0; i<destslen && maxx > minx; i++)
				{
					pt1 = dests[i];
					// For a 0..10 by 0..10 box (slope 1), point (2,5) passes 5 > 2 but fails 5 >
					// 8, so it moves to (0,5). Point (8,5) fails 5 > 8 and passes 5 > 2, so it
					// moves to (10,5).
					if(pt1.Y > (pt1.X - minx)*coeff + miny)
					{
						if(pt1.Y > maxy - (pt1.X - minx)*coeff)
							dests_[i].Y = maxy;
						else
							dests_[i].X = minx;
					}
					else
					{
						if(pt1.Y > maxy - (pt1.X - minx)*coeff)
							dests_[i].X = maxx;
						else
							dests_[i].Y = miny;
					}
				}

				ComputeMesh();
				UpdateText();

				if(changed_ != null)
					changed_(lastview_, this);
			}
		}

		/// <summary>
		/// Moves destination points onto a circle centred at their mean, with radius equal to their
		/// mean distance from that centre, and keeps each point's direction from the centre. E.g.
		/// (0,0), (4,0) and (2,6) have centre (2,2) and distances about 2.83, 2.83 and 4. That
		/// gives a radius of about 3.22, so (2,6) moves to about (2,5.22).
		/// </summary>
		protected void circulatebutton_Click(object sender, System.EventArgs e)
		{
			PointF[] dests = dests_;
			int destslen = dests.Length;
			if(destslen > 1)
			{
				float mx, my;
				PointF pt = dests[0];
				mx = pt.X;
				my = pt.Y;
				int i = 1;
				for(; i<destslen; ++i)
				{
					pt = dests[i];
					mx += pt.X;
					my += pt.Y;
				}
				float recip = 1.0f/destslen;
				mx = recip * mx;
				my = recip * my;

				pt = dests[0];
				float dx = pt.X - mx;
				float dy = pt.Y - my;
				float rad = Module1.sqrtf(dy*dy + dx*dx);
				for(i=1; i<destslen; ++i)
				{
					pt = dests[i];
					dx = pt.X - mx;
					dy = pt.Y - my;
					rad += Module1.sqrtf(dy*dy + dx*dx);
				}
				rad = recip * rad;
				
				for(i=0; i<destslen; ++i)
				{
					pt = dests[i];
					dx = pt.X - mx;
					dy = pt.Y - my;
					float hyp = Module1.sqrtf(dy*dy + dx*dx);
					// A point exactly at the centre has no direction, so it stays put instead of
					// dividing by zero.
					if(hyp == 0.0f)
						continue;
					recip = 1.0f/hyp;
					dests_[i].X = rad * dx * recip + mx;
					dests_[i].Y = rad * dy * recip + my;
				}

				ComputeMesh();
				UpdateText();

				if(changed_ != null)
					changed_(lastview_, this);
			}
		}

		/// <summary>
		/// Hands the warp to the owning viewer; it does nothing while there are no points or no
		/// owning viewer.
		/// </summary>
		protected void warpbutton_Click(object sender, System.EventArgs e)
		{
			if(anchors_.Length > 0 && lastview_ != null)
				lastview_.Apply(this, true);
		}
		
		/// <summary>
		/// Writes the typed value into the selected source X. The mesh is rebuilt and the handler
		/// notified even when no point is selected.
		/// </summary>
		protected void oldxtext_Activate(System.Object sender, System.EventArgs e)
		{
			int curanchor = curanchor_;
			if(curanchor >= 0 && curanchor < anchors_.Length)
				anchors_[curanchor_].X = oldxtext.getFloatValue();
			ComputeMesh();
			UpdateText();

			if(changed_ != null)
				changed_(lastview_, this);
		}

		protected void oldytext_Activate(System.Object sender, System.EventArgs e)
		{
			int curanchor = curanchor_;
			if(curanchor >= 0 && curanchor < anchors_.Length)
				anchors_[curanchor_].Y = oldytext.getFloatValue();
			ComputeMesh();
			UpdateText();

			if(changed_ != null)
				changed_(lastview_, this);
		}

		/// <summary>
		/// The bounds check uses anchors_ while the write goes to dests_; this relies on both
		/// arrays always having the same length.
		/// </summary>
		protected void newxtext_Activate(System.Object sender, System.EventArgs e)
		{
			int curanchor = curanchor_;
			if(curanchor >= 0 && curanchor < anchors_.Length)
				dests_[curanchor_].X = newxtext.getFloatValue();
			ComputeMesh();
			UpdateText();

			if(changed_ != null)
				changed_(lastview_, this);
		}

		protected void newytext_Activate(System.Object sender, System.EventArgs e)
		{
			int curanchor = curanchor_;
			if(curanchor >= 0 && curanchor < anchors_.Length)
				dests_[curanchor_].Y = newytext.getFloatValue();
			ComputeMesh();
			UpdateText();

			if(changed_ != null)
				changed_(lastview_, this);
		}

		/// <summary>
		/// Shows the selected pair in the four boxes, or blanks them when curanchor_ is out of
		/// range, e.g. after the last point is deleted. Prev, Next and Delete are enabled only
		/// while any point exists.
		/// </summary>
		protected void UpdateText()
		{
			int curanchor = curanchor_;
			if(curanchor >= 0 && curanchor < anchors_.Length)
			{
				oldxtext.setFloatValue(anchors_[curanchor].X);
				oldytext.setFloatValue(anchors_[curanchor_].Y);
				newxtext.setFloatValue(dests_[curanchor_].X);
				newytext.setFloatValue(dests_[curanchor_].Y);
			}
			else
			{
				this.oldxtext.Text = "";
				this.oldytext.Text = "";
				this.newxtext.Text = "";
				this.newytext.Text = "";
			}

			if(anchors_.Length > 0)
			{
				this.prevbutton.Enabled = true;
				this.nextbutton.Enabled = true;
				this.deletebutton.Enabled = true;
			}
			else
			{
				this.prevbutton.Enabled = false;
				this.nextbutton.Enabled = false;
				this.deletebutton.Enabled = false;
			}
		}

		/// <summary>
		/// With no points, the click becomes the first pair. Otherwise the point nearest by squared
		/// distance in the displayed array (source or destination by mode) is found. If its offset,
		/// scaled to screen pixels, is under 15 pixels (squared 225), it is selected and moved;
		/// otherwise a new pair is appended and selected. E.g. at scale 2, an offset of 5 image
		/// units is 10 screen pixels, and 100 &lt; 225, so it picks.
		/// </summary>
		protected void SetAnchor(PointF where, SizeF scale)
		{
			if(anchors_.Length == 0)
			{
				anchors_ = new PointF[1] { where };
				dests_ = new PointF[1] { where };
				curanchor_ = 0;
			}
			else
			{
				curanchor_ = 0;
				int mode = modegroup.SelectedIndex;
				PointF[] anchors;
				if(mode == 0)
					anchors = anchors_;
				else
					anchors = dests_;

				PointF pt = anchors[0];
				float dx = where.X - pt.X;
				float dy = where.Y - pt.Y;
				float mindist = dy*dy + dx*dx;
				int len = anchors.Length;
				for(int i = 1; i < len; ++i)
				{
					pt = anchors[i];
					dx = where.X - pt.X;
					dy = where.Y - pt.Y;
					float dist = dy*dy + dx*dx;
					if(dist < mindist)
					{
						curanchor_ = i;
						mindist = dist;
					}
				}

				pt = anchors[curanchor_];
				dx = scale.Width * (where.X - pt.X);
				dy = scale.Height * (where.Y - pt.Y);
				if(dy*dy + dx*dx < 225.0f)
				{
					if(mode == 0)
						anchors_[curanchor_] = where;
					dests_[curanchor_] = where;
				}
				else
				{
					Array.Resize(ref anchors_, len + 1);
					Array.Resize(ref dests_, len + 1);
					curanchor_ = len;
					anchors_[len] = where;
					dests_[len] = where;
				}
			}
		}

		/// <summary>
		/// One mesh segment between two dests_ indices, ordered by len2_ so sorting puts the
		/// shortest first. The float fields cache the segment's transforms that ReverseWarp reads,
		/// so PrepareForWarp must have filled them first.
		/// </summary>
		protected class MeshLine : IComparable<MeshLine>, IDisposable
		{
			public MeshLine(int start, int end, float len2)
			{
				start_ = start;
				end_ = end;
				len2_ = len2;
			}

			public MeshLine()
			{
				start_ = -1;
				end_ = -1;
				len2_ = 0.0f;
			}

			public virtual int CompareTo(Object o)
			{
				return CompareTo(o as MeshLine);
			}

			public virtual int CompareTo(MeshLine m)
			{
				float len2 = len2_, len2b = m.len2_;
				return (len2 < len2b) ? -1 : (len2 == len2b) ? 0 : 1;
			}

			/// <summary>
			/// Fits the rotation-plus-uniform-scale map from the destination segment to the source
			/// segment: srcX = A*x + B*y + OffsetX and srcY = -B*x + A*y + OffsetY. The offsets
			/// make deststart land on srcstart, and destend then lands on srcend. E.g. destination
			/// (0,0)-(1,0) and source (0,0)-(0,2) give A = 0 and B = -2, so (1,0) maps to (0,2).
			/// The destination endpoints must differ, because len2 is a divisor.
			/// </summary>
			public void PrepareForWarp(PointF srcstart, PointF srcend, 
					PointF deststart, PointF destend)
			{
					float xdiff = destend.X - deststart.X;
					float ydiff = destend.Y - deststart.Y;

					float xdiff2 = srcend.X - srcstart.X;
					float ydiff2 = srcend.Y - srcstart.Y;

					float len2 = ydiff*ydiff + xdiff*xdiff;
					float denomrecip = 1.0f/len2;

					LinearA = (ydiff2*ydiff + xdiff2*xdiff)*denomrecip;
					LinearB = (xdiff2*ydiff - ydiff2*xdiff)*denomrecip;

					OffsetX = srcstart.X - (deststart.X*LinearA + deststart.Y*LinearB);
					OffsetY = srcstart.Y - (deststart.Y*LinearA - deststart.X*LinearB); 

					float rad = Module1.sqrtf(len2);
					SegmentLength = rad;
					float recips = 1.0f/rad;

					UnitX = recips*xdiff;
					UnitY = recips*ydiff;

					// The unit direction and these offsets turn a point into its distance along
					// the destination segment from deststart and its signed perpendicular
					// distance, as used in ReverseWarp.
					InverseOffsetX = -(deststart.X*UnitX + deststart.Y*UnitY);
					InverseOffsetY = -(deststart.Y*UnitX - deststart.X*UnitY);
			}

			protected virtual void Dispose(bool disposing)
			{
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			public int start_;
			public int end_;
			public float len2_;

			public float LinearA;
			public float LinearB;
			public float OffsetX;
			public float OffsetY;

			public float SegmentLength;
			public float UnitX;
			public float UnitY;
			public float InverseOffsetX;
			public float InverseOffsetY;

		}

		/// <summary>
		/// Accepts a candidate against the first meshlen kept segments. It is refused if its
		/// endpoints coincide, if it shares an endpoint with a kept segment at a sharp angle, or if
		/// it comes near a kept segment it shares no endpoint with. Only the first matching
		/// shared-endpoint case is checked per kept segment.
		/// </summary>
		protected bool CanAdd(MeshLine[] mesh, int meshlen, MeshLine newline)
		{
			var dests = dests_;
			var start = dests[newline.start_];
			var end = dests[newline.end_];
			if(end == start)
					return false;
			PointF lineend, linestart;
			for(int i = 0; i < meshlen; ++i)
			{
				MeshLine line = mesh[i];
				dests = dests_;
				linestart = dests[line.start_];
				lineend = dests[line.end_];
				if(linestart == start) {
					if(SharpAngle(linestart, lineend, end))
							return false;
				}
				else if(lineend == start) {
					if(SharpAngle(lineend, linestart, end))
							return false;
				}
				else if(linestart == end) {
					if(SharpAngle(linestart, lineend, start))
							return false;
				}
				else if(lineend == end) {
					if(SharpAngle(lineend, linestart, start))
							return false;
				}
				else {
					if(LinesCross(linestart, lineend, start, end))
							return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True when the cosine of the angle at start exceeds 0.85, about 32 degrees or less. Rays
		/// (1,0) and (1,0.5) give dot 1 &gt; 1*1.118*0.85 = 0.95, so sharp; rays (1,0) and (1,1)
		/// give 1 &lt; 1.20, so not sharp.
		/// </summary>
		protected static bool SharpAngle(PointF start, PointF end1, PointF end2)
		{
			float dx1 = end1.X - start.X;
			float dy1 = end1.Y - start.Y;
			float dx2 = end2.X - start.X;
			float dy2 = end2.Y - start.Y;

			float mag = dx1*dx1 + dy1*dy1, mag2 = dx2*dx2 + dy2*dy2;
			float dot = dx1*dx2 + dy1*dy2;

			float len1 = Module1.sqrtf(mag), len2 = Module1.sqrtf(mag2);
			return dot > len2*len1*0.85f;
		}

		/// <summary>
		/// Each pass rotates and rescales so the first segment runs from (0,0) to (1,0); ux and uy
		/// are direction over length squared, not unit. It then checks the second segment's closest
		/// approach to (0,0), its closest approach to (1,0), and where it meets the X axis. Any of
		/// these within 0.05 units (squared 0.0025), a twentieth of the first segment's length,
		/// counts as crossing. The second pass swaps the segments, and a zero-length reference
		/// segment returns true.
		/// </summary>
		protected static bool LinesCross(PointF s1, PointF e1, PointF s2, PointF e2)
		{
			int times = 0;
			float xdiff1 = e1.X - s1.X;
			float ydiff1 = e1.Y - s1.Y;
			float len2 = ydiff1*ydiff1 + xdiff1*xdiff1;
			while(len2 != 0.0f)
			{
					float invlen2 = 1.0f/len2;
					float ux = invlen2*xdiff1;
					float uy = invlen2*ydiff1;
					float ox = -(ux*s1.X + uy*s1.Y);
					float oy = -(ux*s1.Y - uy*s1.X);
					float sx = ux*s2.X + uy*s2.Y + ox;
					float sy = ux*s2.Y - uy*s2.X + oy;
					float ex = ux*e2.X + uy*e2.Y + ox;
					float ey = ux*e2.Y - uy*e2.X + oy;
					float xdiff = ex - sx, ydiff = ey - sy;
					float ydot = sy*ydiff;
					float frac;
					{
						var numer = -(sx*xdiff + ydot);
						var denom = (ydiff*ydiff + xdiff*xdiff);
						frac = numer/denom;
					}
					if(frac < 0.0f)
						frac = 0.0f;
					else if(frac > 1.0f)
						frac = 1.0f;
					float ix = frac*xdiff + sx;
					float iy = frac*ydiff + sy;
					if(iy*iy + ix*ix < 0.0025000002f)
							return true;
					{
						var numer = -((sx - 1.0f)*xdiff + ydot);
						var denom = (ydiff*ydiff + xdiff*xdiff);
						frac = numer/denom;
					}
					if(frac < 0.0f)
						frac = 0.0f;
					else if(frac > 1.0f)
						frac = 1.0f;
					ix = frac*xdiff + sx;
					iy = frac*ydiff + sy;
					float ixminus1 = ix - 1.0f;
					if(ixminus1*ixminus1 + iy*iy < 0.0025000002f)
							return true;
					// Parameter where the second segment meets y = 0; for a horizontal segment it
					// instead takes the point with x = 0.
					if(ydiff != 0.0f)
							frac = -(sy/ydiff);
					else
							frac = -(sx/xdiff);
					if(frac < 0.0f)
						frac = 0.0f;
					else if(frac > 1.0f)
						frac = 1.0f;
					ix = frac*xdiff + sx;
					iy = frac*ydiff + sy;
					if(ix >= 0.0f && ix <= 1.0f && iy*iy < 0.0025000002f)
							return true;
					if(times == 1)
							return false;
					var pttemp = s1; s1 = s2; s2 = pttemp;
					pttemp = e1; e1 = e2; e2 = pttemp;
					++times;
					xdiff1 = e1.X - s1.X;
					ydiff1 = e1.Y - s1.Y;
					len2 = ydiff1*ydiff1 + xdiff1*xdiff1;
			}
			return true;
		}

		/// <summary>
		/// Replaces (*x,*y) with the source position for that pixel in quarter-pixel units, meaning
		/// times 4 and floored. With no mesh this is the pixel scaled by 4. Otherwise the pixel is
		/// sampled at +0.125 and mapped through the segment transforms.
		/// </summary>
		protected unsafe void ReverseWarp(int* x, int* y)
		{
			int meshlen = mesh_.Length;
			if(meshlen == 0)
			{
				*x = *x * 4;
				*y = *y * 4;
			}
			else
			{
				float xf = *x + 0.125f;
				float yf = *y + 0.125f;
				if(meshlen == 1)
				{
					var line = mesh_[0];
					*x = (int) Module1.floorf((line.LinearB*yf + line.LinearA*xf + line.OffsetX)*4.0f);
					*y = (int) Module1.floorf((-line.LinearB*xf + line.LinearA*yf + line.OffsetY)*4.0f);
				}
				else
				{
					// With several segments, each one proposes a source point weighted by seglen *
					// (1/d1² + 1/d2²), where d1 and d2 are the distances to its endpoints, and the
					// result is the weighted mean. E.g. a pixel on a length-4 segment, 1 from one
					// end and 3 from the other, gets weight 4*(1+1/9) ≈ 4.44.
					float sumx = 0.0f, sumy = 0.0f, sumw = 0.0f;
					for(int j = 0; j < meshlen; ++j)
					{
						var line = mesh_[j];
						var b = line.LinearB;
						var a = line.LinearA;
						float tx = line.OffsetX + (a*xf + b*yf);
						float ty = line.OffsetY + (-b*xf + a*yf);
						var ux = line.UnitX;
						var uy = line.UnitY;
						var dist = line.InverseOffsetX + (ux*xf + uy*yf);
						var ndy = line.InverseOffsetY + (-uy*xf + ux*yf);
						var seglen = line.SegmentLength;

						// A pixel exactly on an endpoint would make a weight infinite, so that
						// segment's transform is used alone.
						if( (ndy == 0.0f && (dist == 0.0f || dist == seglen)) )
						{
								*x = (int) Module1.floorf(tx*4.0f);
								*y = (int) Module1.floorf(ty*4.0f);
								return;
						}

						var enddist = dist - seglen;
						var ndy2 = ndy*ndy;
						var squared = dist*dist + ndy2;
						var squared2 = enddist*enddist + ndy2;
						var w = (1.0f/squared + 1.0f/squared2)*seglen;
						
						sumx += w * tx;
						sumy += w * ty;
						sumw += w;
					}
					float recip = 1.0f/sumw;
					*x = (int) Module1.floorf(sumx * 4.0f * recip);
					*y = (int) Module1.floorf(sumy * 4.0f * recip);
				}
			}
		}

		/// <summary>
		/// Rebuilds mesh_ from the destination points. Fewer than two points give no segments and
		/// two distinct points give one; otherwise every pair of distinct points is a candidate.
		/// </summary>
		protected void ComputeMesh()
		{
			int meshlen;
			MeshLine[] mesharr = null;
			var last = this.dests_.Length - 1;
			if(last <= 0)
			{
					mesh_ = new MeshLine[0] {};
					return;
			}
			else if(last == 1 && dests_[0] != dests_[1])
			{
					mesh_ = new MeshLine[1] { new MeshLine(0, 1, 0.0f) };
					return;
			}

			// Room for every pair, last*(last+1)/2: 4 points give last 3 and 6 pairs. Coincident
			// pairs are skipped, so fewer may be filled; two identical points reach here and yield
			// an empty mesh.
			meshlen = (last)*(last + 1)/2;

			mesharr = new MeshLine[meshlen];
			meshlen = 0;

			for(int i = 0; i <= last; ++i)
			{
					int j = i + 1;
					
					for(; j <= last; ++j)
					{
							var dests = dests_;
							PointF pt1 = dests[i], pt2 = dests[j];
							float xdiff = pt1.X - pt2.X, ydiff = pt1.Y - pt2.Y;
							if(xdiff != 0.0f || ydiff != 0.0f)
							{
								mesharr[meshlen] = new MeshLine(i, j, 
									ydiff * ydiff + xdiff * xdiff);
								++meshlen;
							}
					}
			}

			// Candidates are sorted shortest first. The shortest is always kept, and each later
			// one is kept only if CanAdd accepts it against those already kept. They are compacted
			// in place at destind, which never passes srcind.
			Array.Sort<MeshLine>(mesharr, 0, meshlen);
			
			int destind = Math.Min(meshlen, 1);
			int srcind = 1;

			for(; srcind<meshlen; ++srcind)
			{
					if(CanAdd(mesharr, destind, mesharr[srcind]))
					{
							mesharr[destind] = mesharr[srcind];
							++destind;
					}
			}

			if(mesharr.Length != destind)
					Array.Resize<MeshLine>(ref mesharr, destind);
			mesh_ = mesharr;
		}
		
		/// <summary>
		/// Only creates the cached Graphics on the first paint after construction or a resize;
		/// nothing is drawn.
		/// </summary>
		protected void DoPaint()
		{
			if(graph == null)
				graph = CreateGraphics();
		}

		/// <summary>
		/// Releases the cached Graphics only on explicit disposal, then lets the base class finish.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
					if(graph != null) graph.Dispose();
					base.Dispose (true);
			}
			else
					base.Dispose (false);
		}

		/// <summary>
		/// Segments between dests_ indices, rebuilt by ComputeMesh after point changes; Annotate
		/// draws them and ReverseWarp blends their transforms.
		/// </summary>
		protected MeshLine[] mesh_;

		/// <summary>
		/// Static, so every instance draws with these same brushes and pen.
		/// </summary>
		protected static SolidBrush whitebrush_ = new SolidBrush(Color.White);
		protected static SolidBrush blackbrush_ = new SolidBrush(Color.Black);
		protected static SolidBrush bluebrush_ = new SolidBrush(Color.Blue);
		protected static SolidBrush greenbrush_ = new SolidBrush(Color.Lime);
		protected static Pen redpen_ = new Pen(new SolidBrush(Color.Red), 2.0f);
		
		protected Label xlabel;
		protected Label ylabel;
		protected Label oldlabel;
		protected Label newlabel;
		protected SmartTextBox oldxtext;
		protected SmartTextBox oldytext;
		protected SmartTextBox newxtext;
		protected SmartTextBox newytext;
		protected Button prevbutton;
		protected Button nextbutton;
		protected Button deletebutton;
		protected RadioGroup modegroup;
		protected Button resetbutton;
		protected Button rectangulatebutton;
		protected Button circulatebutton;
		protected Button warpbutton;

		protected Graphics graph;
		/// <summary>
		/// Viewer the points belong to; null before the first click and after Closed.
		/// </summary>
		protected ImageViewer lastview_;
		/// <summary>
		/// Index of the selected pair in both arrays. It can be out of range after deleting the
		/// only point, so readers bounds-check it.
		/// </summary>
		protected int curanchor_;
		/// <summary>
		/// Source points, parallel to dests_: index i pairs anchors_[i] with dests_[i], and every
		/// method that resizes or resets one does the same to the other.
		/// </summary>
		protected PointF[] anchors_;
		protected PointF[] dests_;
		protected MeshWarpChangedHandler changed_;
	}
}
