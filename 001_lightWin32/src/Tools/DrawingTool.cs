using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.ExceptionServices;

namespace light
{
	internal class DrawingToolState : MouseToolState
	{
		public DrawingToolState()
		{
		}

		public static float sizescrollvalue_ = (float) (20.0);
		public static int shapegroupindex_ = 0;
		public static int edgegroupindex_ = 0;
		public static int cornergroupindex_ = 0;
		public static int repetgroupindex_ = 0;
	}

	internal unsafe class DrawingTool : MouseTool
	{
		public DrawingTool(Control parent, string name) : base(parent, name)
		{
			bool constructed = (bool) (false);
			try
			{
				InitializeComponent();
				lastDrawTime_ = (ulong) (0L);
				random_ = (System.Random) (null);
				constructed = (bool) (true);
			}
			finally
			{
				if (!constructed) base.Dispose(true);
			}
		}

		public override string GetFormTitle()
		{
			return ("Drawing Tool");
		}

		public override Cursor GetCursor()
		{
			return (Turds.instance_.Pencil_cur);
		}

		public override int EndDraw(PointF where, MouseButtons button, RawLayer* image,
		                            ImageViewer viewer)
		{
			clearUndo();
			return ((int) (0));
		}

		public override bool NeedUndo(RawLayer* image)
		{
			return ((bool) (true));
		}

		protected void InitializeComponent()
		{
			this.sizescroll = new light.ValueControl();
			this.pressurescroll = new light.ValueControl();
			this.shapegroup = new light.RadioGroup();
			this.edgegroup = new light.RadioGroup();
			this.cornergroup = new light.RadioGroup();
			this.repetgroup = new light.RadioGroup();
			this.normalcolor = new light.ColorControl();
			this.shiftcolor = new light.ColorControl();
			this.SuspendLayout();
			this.shapegroup.SuspendLayout();
			this.edgegroup.SuspendLayout();
			this.cornergroup.SuspendLayout();
			this.repetgroup.SuspendLayout();
			// 
			// normalcolor
			// 
			this.normalcolor.Text = ("Normal Color");
			this.normalcolor.TabIndex = 4;
			this.normalcolor.TabStop = (bool) (true);
			// 
			// shiftcolor
			// 
			this.shiftcolor.Text = ("Shift Color");
			this.shiftcolor.TabIndex = 5;
			this.shiftcolor.TabStop = (bool) (true);
			// 
			// sizescroll
			// 
			this.sizescroll.Resolution = (float) (0.10000000000000001);
			this.sizescroll.Minimum = (float) (1.0);
			this.sizescroll.Maximum = (float) (100.0);
			this.sizescroll.Name = "sizescroll";
			this.sizescroll.Text = ("Size:");
			this.sizescroll.TabIndex = 6;
			this.sizescroll.Accelerate = (bool) (true);
			// 
			// pressurescroll
			// 
			this.pressurescroll.Resolution = (float) (1.0);
			this.pressurescroll.Minimum = (float) (1.0);
			this.pressurescroll.Maximum = (float) (100.0);
			this.pressurescroll.Name = "pressurescroll";
			this.pressurescroll.Text = ("Pressure:");
			this.pressurescroll.TabIndex = 7;
			this.pressurescroll.Accelerate = (bool) (true);
			this.pressurescroll.Percent = (bool) (true);
			// 
			// shapegroup
			// 
			((UserControl) (this.shapegroup)).AutoSize = (bool) (true);
			this.shapegroup.Name = "shapegroup";
			this.shapegroup.TabIndex = 0;
			this.shapegroup.TabStop = (bool) (true);
			((UserControl) (this.shapegroup)).Text = ("Shape");
			this.shapegroup.RowCount = 2;
			this.shapegroup.Choices = new string[] {"Spot", "Line", "Rectangle", "Frame", "Disk", "Circle"};
			// 
			// edgegroup
			// 
			((UserControl) (this.edgegroup)).AutoSize = (bool) (true);
			this.edgegroup.Name = "edgegroup";
			this.edgegroup.TabIndex = 1;
			this.edgegroup.TabStop = (bool) (true);
			((UserControl) (this.edgegroup)).Text = ("Edge");
			this.edgegroup.RowCount = 1;
			this.edgegroup.Choices = new string[] {"Hard", "Soft", "Gaussian", "Fuzzy"};
			// 
			// cornergroup
			// 
			((UserControl) (this.cornergroup)).AutoSize = (bool) (true);
			this.cornergroup.Name = "cornergroup";
			this.cornergroup.TabIndex = 2;
			this.cornergroup.TabStop = (bool) (true);
			((UserControl) (this.cornergroup)).Text = ("Corner");
			this.cornergroup.RowCount = 1;
			this.cornergroup.Choices = new string[] {"Square", "Round", "Flare", "X Flare"};
			// 
			// repetgroup
			// 
			((UserControl) (this.repetgroup)).AutoSize = (bool) (true);
			this.repetgroup.Name = "repetgroup";
			this.repetgroup.TabIndex = 3;
			this.repetgroup.TabStop = (bool) (true);
			((UserControl) (this.repetgroup)).Text = ("Repetition");
			this.repetgroup.RowCount = 1;
			this.repetgroup.Choices = new string[] {"Once Only", "Slow", "Fast", "Maximum"};
			this.sizescroll.Value = DrawingToolState.sizescrollvalue_;
			this.pressurescroll.Value = MouseToolState.pressurescrollvalue_;
			this.shapegroup.SelectedIndex = DrawingToolState.shapegroupindex_;
			this.edgegroup.SelectedIndex = DrawingToolState.edgegroupindex_;
			this.cornergroup.SelectedIndex = DrawingToolState.cornergroupindex_;
			this.repetgroup.SelectedIndex = DrawingToolState.repetgroupindex_;
			this.normalcolor.SelectedColor = MouseToolState.normalcolorcolor_;
			this.shiftcolor.SelectedColor = MouseToolState.shiftcolorcolor_;
			this.Closed += new ClosedEventHandler(this.DrawingTool_Closed);
			System.Drawing.Color backColor = System.Drawing.SystemColors.Control;
			this.BackColor = ((System.Drawing.Color) (backColor));
			this.Controls.Add(((Control) (this.shapegroup)));
			this.Controls.Add(((Control) (this.edgegroup)));
			this.Controls.Add(((Control) (this.cornergroup)));
			this.Controls.Add(((Control) (this.repetgroup)));
			this.Controls.Add(((Control) (this.pressurescroll)));
			this.Controls.Add(((Control) (this.sizescroll)));
			this.Controls.Add(((Control) (this.normalcolor)));
			this.Controls.Add(((Control) (this.shiftcolor)));
			this.Name = ("DrawingTool");
			this.shapegroup.ResumeLayout((bool) (true));
			System.Drawing.Point shapeLocation = new System.Drawing.Point((int) (8), (int) (8));
			this.shapegroup.Location = ((System.Drawing.Point) (shapeLocation));
			System.Drawing.Size shapeProposed = new System.Drawing.Size((int) (600), (int) (50));
			System.Drawing.Size shapeSize = this.shapegroup.GetPreferredSize(((System.Drawing.Size) (shapeProposed)));
			this.shapegroup.Size = ((System.Drawing.Size) (shapeSize));
			this.edgegroup.ResumeLayout((bool) (true));
			System.Drawing.Point edgeLocation =
				new System.Drawing.Point((int) (8), (int) ((((int) (this.shapegroup.Bottom)) + (int) (8))));
			this.edgegroup.Location = ((System.Drawing.Point) (edgeLocation));
			System.Drawing.Size edgeProposed = new System.Drawing.Size((int) (600), (int) (50));
			System.Drawing.Size edgeSize = this.edgegroup.GetPreferredSize(((System.Drawing.Size) (edgeProposed)));
			this.edgegroup.Size = ((System.Drawing.Size) (edgeSize));
			this.cornergroup.ResumeLayout((bool) (true));
			System.Drawing.Point cornerLocation =
				new System.Drawing.Point((int) (8), (int) ((((int) (this.edgegroup.Bottom)) + (int) (8))));
			this.cornergroup.Location = ((System.Drawing.Point) (cornerLocation));
			System.Drawing.Size cornerProposed = new System.Drawing.Size((int) (600), (int) (50));
			System.Drawing.Size cornerSize = this.cornergroup.GetPreferredSize(((System.Drawing.Size) (cornerProposed)));
			this.cornergroup.Size = ((System.Drawing.Size) (cornerSize));
			this.repetgroup.ResumeLayout((bool) (true));
			System.Drawing.Point repetLocation =
				new System.Drawing.Point((int) (8), (int) ((((int) (this.cornergroup.Bottom)) + (int) (8))));
			this.repetgroup.Location = ((System.Drawing.Point) (repetLocation));
			System.Drawing.Size repetProposed = new System.Drawing.Size((int) (600), (int) (50));
			System.Drawing.Size repetSize = this.repetgroup.GetPreferredSize(((System.Drawing.Size) (repetProposed)));
			this.repetgroup.Size = ((System.Drawing.Size) (repetSize));
			System.Drawing.Point normalLocation =
				new System.Drawing.Point((int) (8), (int) ((((int) (this.repetgroup.Bottom)) + (int) (8))));
			this.normalcolor.Location = ((System.Drawing.Point) (normalLocation));
			System.Drawing.Size normalProposed = new System.Drawing.Size((int) (0), (int) (0));
			System.Drawing.Size normalSize = this.normalcolor.GetPreferredSize(((System.Drawing.Size) (normalProposed)));
			this.normalcolor.Size = ((System.Drawing.Size) (normalSize));
			System.Drawing.Point shiftLocation =
				new System.Drawing.Point((int) ((((int) (this.normalcolor.Right)) + (int) (8))), (int) (((int) (this.normalcolor.Top))));
			this.shiftcolor.Location = ((System.Drawing.Point) (shiftLocation));
			System.Drawing.Size shiftProposed = new System.Drawing.Size((int) (0), (int) (0));
			System.Drawing.Size shiftSize = this.shiftcolor.GetPreferredSize(((System.Drawing.Size) (shiftProposed)));
			this.shiftcolor.Size = ((System.Drawing.Size) (shiftSize));
			System.Drawing.Point sizeLocation =
				new System.Drawing.Point((int) (8), (int) ((((int) (this.normalcolor.Bottom)) + (int) (8))));
			this.sizescroll.Location = ((System.Drawing.Point) (sizeLocation));
			System.Drawing.Size sizeProposed = new System.Drawing.Size((int) (600), (int) (0));
			System.Drawing.Size sizeSize = this.sizescroll.GetPreferredSize(((System.Drawing.Size) (sizeProposed)));
			this.sizescroll.Size = ((System.Drawing.Size) (sizeSize));
			System.Drawing.Point pressureLocation =
				new System.Drawing.Point((int) (8), (int) ((((int) (this.sizescroll.Bottom)) + (int) (8))));
			this.pressurescroll.Location = ((System.Drawing.Point) (pressureLocation));
			System.Drawing.Size pressureProposed = new System.Drawing.Size((int) (600), (int) (0));
			System.Drawing.Size pressureSize = this.pressurescroll.GetPreferredSize(((System.Drawing.Size) (pressureProposed)));
			this.pressurescroll.Size = ((System.Drawing.Size) (pressureSize));
			int right;
			if (((Control) (this.shiftcolor)).Right > ((Control) (this.pressurescroll)).Right)
			{
				right = (int) (((Control) (this.shiftcolor)).Right);
			}
			else
			{
				right = (int) (((Control) (this.pressurescroll)).Right);
			}

			System.Drawing.Size toolSize =
				new System.Drawing.Size((int) ((((int) (right)) + (int) (8))), (int) ((((int) (this.pressurescroll.Bottom)) + (int) (8))));
			this.Size = ((System.Drawing.Size) (toolSize));
			System.Drawing.Size minimumSize = this.Size;
			this.MinimumSize = ((System.Drawing.Size) (minimumSize));
			System.Drawing.Size maximumSize = this.Size;
			this.MaximumSize = ((System.Drawing.Size) (maximumSize));
			this.ResumeLayout((bool) (false));
			this.PerformLayout();
		}

		protected void DrawingTool_Closed(FocusableControl c)
		{
			DrawingToolState.sizescrollvalue_ = (float) (this.sizescroll.Value);
			MouseToolState.pressurescrollvalue_ = (float) (this.pressurescroll.Value);
			DrawingToolState.shapegroupindex_ = (int) (this.shapegroup.SelectedIndex);
			DrawingToolState.edgegroupindex_ = (int) (this.edgegroup.SelectedIndex);
			DrawingToolState.cornergroupindex_ = (int) (this.cornergroup.SelectedIndex);
			DrawingToolState.repetgroupindex_ = (int) (this.repetgroup.SelectedIndex);
			MouseToolState.normalcolorcolor_ = (System.Drawing.Color) (this.normalcolor.SelectedColor);
			MouseToolState.shiftcolorcolor_ = (System.Drawing.Color) (this.shiftcolor.SelectedColor);
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				base.Dispose(true);
			}
			else
			{
				base.Dispose(false);
			}
		}

		protected ValueControl sizescroll;
		protected ValueControl pressurescroll;
		protected RadioGroup shapegroup;
		protected RadioGroup edgegroup;
		protected RadioGroup cornergroup;
		protected RadioGroup repetgroup;
		protected ColorControl normalcolor;
		protected ColorControl shiftcolor;
		protected PointF start_;
		protected UInt64 lastDrawTime_;
		protected Random random_;
		protected static int MAX_VALUE = (int) (0xFFFFL);
	}
}
