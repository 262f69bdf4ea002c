/*
 * Shows a bordered caption over check boxes placed top to bottom in columns of rowcount_ boxes,
 * then left to right. Assigning Choices replaces every box, wires each one's CheckedChanged to
 * raise SelectedChanged, and raises it once itself. Selected and SelectedIndexes read or set ticks
 * by text or position. GetPreferredSize and OnLayout share the same 3-pixel margins, and font and
 * color changes are copied to the label and all boxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light {

	public class CheckGroup : UserControl {

		/// <summary>
		/// Largest number of boxes per column; starts at 1.
		/// </summary>
		protected int
			rowcount_;

		/// <summary>
		/// Backing delegate for SelectedChanged, invoked directly with this as sender.
		/// </summary>
		protected EventHandler
			selectedChanged_;

		protected Label
			namelabel;

		/// <summary>
		/// Starts empty and is swapped for a new array whenever Choices is set.
		/// </summary>
		protected CheckBox[]
			checks;

		public CheckGroup()
		{
			rowcount_ = 1;
			selectedChanged_ = null;
			checks = new CheckBox[0];

			try {
				InitializeComponent();
			}
			catch {
				Dispose(true);
				throw;
			}
		}

		/// <summary>
		/// E.g. caption 40x15, boxes up to 60x17, five boxes, RowCount 2: three columns give w = 63
		/// * 3 + 3 = 192, two rows give h = 20 * 2 + 15 + 6 = 61. A proposed size only enlarges
		/// this, and int.MaxValue counts as no limit.
		/// </summary>
		public override Size GetPreferredSize(Size proposedSize)
		{
			int  w, h;

			Size l = namelabel.GetPreferredSize(Size.Empty);
			Size c = this.MaxCheckSize();
			
			w = l.Width+6;
			int t = (c.Width+3)*this.ActualColumnCount+3;
			if (t > w) w = t;

			h = (c.Height+3)*this.ActualRowCount+l.Height+6;

			if (w < proposedSize.Width && proposedSize.Width != int.MaxValue) w = proposedSize.Width;
			if (h < proposedSize.Height && proposedSize.Height != int.MaxValue) h = proposedSize.Height;
			return new Size(w, h);
		}

		public override Size MinimumSize
		{
			get {return this.GetPreferredSize(Size.Empty);}
		}

		protected void check_CheckedChanged(object sender, System.EventArgs e)
		{
			if (selectedChanged_ != null) selectedChanged_(this, new System.EventArgs());
		}

		protected void InitializeComponent()
		{
			this.namelabel = new Label();
			this.SuspendLayout();
			
			this.namelabel.AutoSize = true;
			this.namelabel.Location = new System.Drawing.Point(4, 4);
			this.namelabel.Name = "namelabel";
			this.namelabel.TabIndex = 0;
			this.namelabel.TabStop = false;
			this.namelabel.Text = "Name";
			this.namelabel.Size = this.namelabel.GetPreferredSize(Size.Empty);

			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BorderStyle = BorderStyle.FixedSingle;
			this.Controls.Add(this.namelabel);
			this.Name = "CheckGroup";
			this.Font = light.MyStyle.ListFont;
			
			this.BackColor = System.Drawing.SystemColors.Info;
			this.ForeColor = System.Drawing.SystemColors.InfoText;
			
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Width and height are maxima taken separately and may come from different boxes; no boxes
		/// give 0x0.
		/// </summary>
		protected Size MaxCheckSize()
		{
			CheckBox[] cs = this.checks;
			if (cs.Length > 0) {
				CheckBox c = cs[0];
				Size s = c.GetPreferredSize(Size.Empty);
				int  w = s.Width;
				int  h = s.Height;
				for (int i = 1;i < cs.Length; ++i) {
					c = cs[i];
					s = c.GetPreferredSize(Size.Empty);
					if (s.Width > w) w = s.Width;
					if (s.Height > h) h = s.Height;
				}
				return new Size(w, h);
			} else {
				return new System.Drawing.Size(0, 0);
			}
		}

		/// <summary>
		/// Columns are dx wide and rows dy tall in the space under the caption; after rowcount_
		/// boxes x moves one column right. With no boxes the grid is skipped, which also avoids
		/// dividing by an ActualRowCount of 0.
		/// </summary>
		protected override void OnLayout(LayoutEventArgs levent)
		{
			Size s = this.namelabel.GetPreferredSize(Size.Empty);
			this.namelabel.Size = s;
			this.namelabel.Location = new System.Drawing.Point(3, 3);

			CheckBox[] cs = this.checks;
			if (cs.Length > 0) {
				int  dx = (this.Width-3)/this.ActualColumnCount;
				int  dy = (-6-this.namelabel.Height+this.Height)/this.ActualRowCount;
				int  row = 0;
				int  x = 3;
				for (int i = 0;i < cs.Length; ++i) {
					CheckBox c = cs[i];
					s = c.GetPreferredSize(Size.Empty);
					c.Size = s;
					c.Location = new System.Drawing.Point(x, row*dy+this.namelabel.Height+6);
					++row;
					if (row == this.rowcount_) {
						row = 0;
						x = dx+x;
					}
				}
			}
		}

		protected override void OnTextChanged(System.EventArgs e)
		{
			this.namelabel.Text = this.Text;
		}

		/// <summary>
		/// Layout is redone because preferred sizes change with the font.
		/// </summary>
		protected override void OnFontChanged(System.EventArgs e)
		{
			this.namelabel.Font = new Font(this.Font, FontStyle.Bold|FontStyle.Italic);

			CheckBox[] cs = this.checks;
			Font font = new Font(this.Font, FontStyle.Regular);
			for (int i = 0;i < cs.Length; ++i) cs[i].Font = font;

			this.PerformLayout();
		}

		protected override void OnForeColorChanged(System.EventArgs e)
		{
			this.namelabel.ForeColor = this.ForeColor;
			for (int i = 0;i < this.checks.Length; ++i) this.checks[i].ForeColor = this.ForeColor;

		}

		protected override void OnBackColorChanged(System.EventArgs e)
		{
			this.namelabel.BackColor = this.BackColor;
			for (int i = 0;i < this.checks.Length; ++i) this.checks[i].BackColor = this.BackColor;
		}

		public string[] Choices
		{
			get
			{
				CheckBox[] cs = this.checks;
				int        l = cs.Length;
				string[]   result = new string[l];

				for (int i = 0;i < l; ++i) result[i] = cs[i].Text;
				return result;
			}
			set
			{
				this.checks = new CheckBox[value.Length];
				Font font = new Font(this.Font, FontStyle.Regular);
				for (int i = 0;i < this.checks.Length; ++i) {
					// Each new box starts unchecked, with Name and Text both set to its string.
					CheckBox c = new CheckBox();
					c.Name = value[i];
					c.AutoSize = true;
					c.CausesValidation = false;
					c.Checked = false;
					c.TabIndex = i;
					c.TabStop = true;
					c.Font = font;
					c.ForeColor = this.ForeColor;
					c.BackColor = this.BackColor;
					c.Text = value[i];
					Size s = c.GetPreferredSize(Size.Empty);
					c.Size = s;
					c.CheckedChanged +=  new System.EventHandler(check_CheckedChanged);
					this.checks[i] = c;
				}

				this.SuspendLayout();
				// Clearing Controls drops the old boxes, so the caption must be added back.
				this.Controls.Clear();
				this.Controls.Add(this.namelabel);
				this.Controls.AddRange(this.checks);
				this.ResumeLayout(true);

				// Raised once here since the rebuilt boxes start with nothing ticked.
				if (selectedChanged_ != null) selectedChanged_(this, new System.EventArgs());
			}
		}
		
		public string[] Selected
		{
			get
			{
				CheckBox[] cs = this.checks;
				// Counts ticked boxes first to size the array, then fills it in box order.
				int    cnt = 0;
				int    i;
				for (i = 0;i < cs.Length; ++i) if (cs[i].Checked) ++cnt;

				string[] result = new string[cnt];
				cnt = 0;
				for (i = 0;i < cs.Length; ++i) if (cs[i].Checked) result[cnt++] = this.checks[i].Text;
				return result;
			}
			set
			{
				// A box is ticked exactly when its text equals some entry; unknown or repeated
				// entries change nothing more. Each box whose state changes raises SelectedChanged
				// through CheckedChanged.
				CheckBox[] cs = this.checks;
				for (int i = 0;i < cs.Length; ++i) {
					String s = cs[i].Text;
					bool  found = false;
					for (int j = 0;j < value.Length; ++j) {
						if (String.Equals(value[j], s)) {
							found = true;
							break;
						}
					}
					this.checks[i].Checked = found;
				}
			}
		}
		
		public int[] SelectedIndexes
		{
			get
			{
				CheckBox[] cs = this.checks;
				int    cnt = 0;
				int    i;
				for (i = 0;i < cs.Length; ++i) if (cs[i].Checked) ++cnt;

				int[] result = new int[cnt];
				cnt = 0;
				for (i = 0;i < cs.Length; ++i) if (cs[i].Checked) result[cnt++] = i;
				return result;
			}
			set
			{
				// Same rule by position; indexes outside 0..count-1 are ignored.
				CheckBox[] cs = this.checks;
				for (int i = 0;i < cs.Length; ++i) {
					bool  found = false;
					for (int j = 0;j < value.Length; ++j) {
						if (value[j] == i) {
							found = true;
							break;
						}
					}
					this.checks[i].Checked = found;
				}
			}
		}
		
		public int RowCount
		{
			get {return this.rowcount_;}
			set
			{
				if (value != this.rowcount_) {
					this.rowcount_ = value;
					this.PerformLayout();
				}
			}
		}
		
		public int ActualRowCount
		{
			get
			{
				int i = this.checks.Length;
				int j = this.rowcount_;
				// E.g. 3 boxes with RowCount 4 give 3 rows; no boxes give 0.
				return (i > j) ? j : i;
			}
		}
		
		public int ActualColumnCount
		{
			get
			{
				int i = this.RowCount;
				// Ceiling division: 5 boxes, RowCount 2 gives (2 + 5 - 1) / 2 = 3; no boxes give 0
				// for any positive RowCount.
				return (i+this.checks.Length-1)/i;
			}
		}

		public event EventHandler SelectedChanged
		{
			add {this.selectedChanged_ = (EventHandler)Delegate.Combine(this.selectedChanged_, value);}
			remove {this.selectedChanged_ = (EventHandler)Delegate.Remove(this.selectedChanged_, value);}
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
			try{
			}
			finally{
				base.Dispose(true);
			}
			}
			else {
			base.Dispose(false);
			}
		}
	}
}
