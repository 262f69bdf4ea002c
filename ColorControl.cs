using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace light {
	/// <summary>
	/// Summary description for ColorControl.
	/// </summary>
	public partial class ColorControl : UserControl {
		//
		// For each of KnownColor.Transparent (27) to KnownColor.YellowGreen (167), obtain the Color.
		// Plus pure invert color.
		//
		protected static Color[] favoriteColors_ = GenerateFavoriteColors();
		//
		// Dictionary, indexed to lowercase color names, of all colors already recognized. Entries are added here
		// when recognized. This is an optimization: it is faster to do a Dictionary lookup than to run
		// ColorNameFromString on the name.
		//
		protected static Dictionary<string, Color> namesToColors_ = new Dictionary<string, Color>();

		//
		// The comboBox's selected color. The comboBox's text contents are derived from this by calling ColorToName;
		// it is not a bidirectional control.

		protected Color selectedColor_;
		protected Graphics graph_;
		protected Brush brush_;
		protected Brush gradbrush_;
		protected Color[] lastfavs_;

		protected ComboBox comboBox1;
		protected Label label1;
		protected Button dialogbutton;
		protected static int[] customColors_ = null;

		// constructor
		public ColorControl()
		{
			// If setup fails, the control is disposed before rethrowing, so controls created so
			// far are released.
			try {
				// This call is required by the Windows.Forms Designer.
				InitializeComponent();

				graph_ = null;
				brush_ = null;
				gradbrush_ = null;
				lastfavs_ = null;

				// Goes through the property so the combo box starts with the text "Black" and that
				// name is cached.
				SelectedColor = Color.Black;
			}
			catch {
				Dispose(true);
				throw;
			}
		}

		//
		// Convert given string to a valid color.
		//

		public static unsafe Color NameToColor(string name, bool* valid)
		{
			// Names are cached in lower case, so lookups ignore case. A cache hit skips all
			// parsing below.
			name = name.ToLower();
			if (namesToColors_.ContainsKey(name)) {
				// Already recognized, so we do not do the string lookup.
				*valid = true;
				return namesToColors_[name];
			}

			Color color = new Color();
			if (string.Equals(name, "clear") || string.Equals(name, "transparent")) {
				color = Clear;
			}
			else if (string.Equals(name, "invert")) {
				color = Invert;
			}
			else {
				// any other valid color name?
				color = Color.FromName(name);
				// For an unknown name, Color.FromName gives a colour whose ARGB is 0. Such names
				// are reported invalid and are not cached.
				if (color.ToArgb() == 0) {
					*valid = false;
					return color;
				}
			}

			namesToColors_[name] = color;
			*valid = true;
			return color;
		}

		//
		// Name for a color (same as used in NameToColor)
		//
		public static string ColorToName(Color c)
		{
			string name;

			// Every fully transparent colour is named "Clear" and stored as Clear, so all of them
			// share one cache entry.
			if (c.A == 0) {	// clear
				name = "Clear";
				c = Clear;	// normalize color to a single value
			}
			else {
				Color invert = Invert;
				if (c == invert) {
					name = "Invert";
				}
				else {
					name = c.ToString();
					// Strips the "Color [" prefix and the closing bracket. For example, "Color
					// [Red]" (11 chars) becomes Substring(7, 3) = "Red".
					if (name.StartsWith("Color [")) {
						name = name.Substring(7, name.Length-8);
					}
					// Opaque unnamed colours lose their alpha part, e.g. "A=255, R=1, G=2, B=3"
					// becomes "R=1, G=2, B=3". Color.FromName cannot parse such a name, so
					// NameToColor recognises it only because this method caches every name it
					// returns.
					if (name.StartsWith("A=255, ")) {
						name = name.Substring(7);
					}
				}
			}

			// Make sure the name is recognized later.
			namesToColors_[name.ToLower()] = c;
			return name;
		}

		/// <summary>
		/// A colour already in the list is ignored.
		/// </summary>
		public static void AddFavoriteColor(Color c)
		{
			int n = favoriteColors_.Length;
			for (int i = 0; i < n; ++i) {
				if (favoriteColors_[i] == c) {
					return;
				}
			}

			Color[] newfavs = new Color[n + 1];
			for (int i = 0; i < n; ++i) {
				newfavs[i] = favoriteColors_[i];
			}
			newfavs[n] = c;
			// The array is replaced rather than grown in place. comboBox1_DropDown compares by
			// reference and rebuilds its list only when it sees a new array.
			favoriteColors_ = newfavs;
		}

		#region Size Calculations

		public override Size GetPreferredSize(Size proposedSize)
		{
			int h;

			// Width leaves room for two button widths plus 16 pixels beside the combo box. For
			// example, a 40-wide button and a 121-wide combo give 121 + 96 = 217. A dimension of
			// int.MaxValue means unconstrained and is left unchanged.
			int iw = dialogbutton.Width*2 + 16;
			int w = comboBox1.Width + iw;
			if (proposedSize.Width < w && proposedSize.Width != int.MaxValue) {
				proposedSize.Width = w;
			}

			h = comboBox1.Height + label1.Height + 11;
			if (proposedSize.Height < h && proposedSize.Height != int.MaxValue) {
				proposedSize.Height = h;
			}
			return proposedSize;
		}

		public override Size MinimumSize
		{
			get {
				// With an empty proposal, this is exactly the computed width and height.
				return GetPreferredSize(Size.Empty); 
			}
		}

		private void Cleanup()
		{
		}

		#endregion Size Calculations

		//
		// Generate the array of favorite colors from the system's list.
		//
		protected static Color[] GenerateFavoriteColors()
		{
			// One slot per known colour from Transparent through YellowGreen inclusive, plus one
			// for Invert: (167 - 27 + 1) + 1 = 142. This depends on those enum values being
			// contiguous.
			Color[] list = new Color[KnownColor.YellowGreen-KnownColor.Transparent+1+1];

			int i = 0;
			for (KnownColor c = KnownColor.Transparent; c <= KnownColor.YellowGreen; ++c) {
				list[i++] = Color.FromKnownColor(c);
			}
			list[i++] = Invert;

			return list;
		}

		protected void SetSelectedColor(Color c)
		{
			SelectedColor = c;
			// Clears any highlight so the new name is not left selected.
			comboBox1.SelectionStart = 0;
			comboBox1.SelectionLength = 0;
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		protected void InitializeComponent()
		{
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.dialogbutton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// comboBox1
			// 
			this.comboBox1.DropDownHeight = 500;
			this.comboBox1.DropDownWidth = 200;
			this.comboBox1.FormattingEnabled = true;
			this.comboBox1.IntegralHeight = false;
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.TabIndex = 1;
			this.comboBox1.TabStop = true;
			this.comboBox1.AutoSize = false;
			this.comboBox1.TextChanged += new System.EventHandler(this.comboBox1_TextChanged);
			this.comboBox1.DropDown += new System.EventHandler(this.comboBox1_DropDown);
			// 
			// label1
			// 
			this.label1.Name = "label1";
			this.label1.TabIndex = 0;
			this.label1.TabStop = false;
			this.label1.Text = "Color";
			this.label1.AutoSize = false;
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// dialogbutton
			// 
			this.dialogbutton.Name = "dialogbutton";
			this.dialogbutton.TabIndex = 2;
			this.dialogbutton.TabStop = true;
			this.dialogbutton.Text = "...";
			this.dialogbutton.AutoSize = false;
			this.dialogbutton.ForeColor = SystemColors.MenuText;
			this.dialogbutton.BackColor = SystemColors.GradientInactiveCaption;
			this.dialogbutton.Click += new System.EventHandler(this.dialogbutton_Click);
			// 
			// ColorControl
			//
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.CausesValidation = false;
			this.Controls.Add(this.dialogbutton);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboBox1);
			this.Name = "ColorControl";
			this.Font = MyStyle.BaseFont;
			this.BackColor = SystemColors.Info;
			this.ForeColor = SystemColors.InfoText;
			Size cboSize = comboBox1.GetPreferredSize(Size.Empty);	// standard height, in given font, of a combobox
			Size lblSize = label1.GetPreferredSize(Size.Empty);		// height of a label in given font
			comboBox1.Size = cboSize;
			dialogbutton.Size = new Size(40, cboSize.Height);
			label1.Location = new Point(3, 3);
			comboBox1.Location = new Point(3, lblSize.Height + 6);
			dialogbutton.Location = new Point(comboBox1.Right + 3, comboBox1.Top);
			label1.Size = new Size(dialogbutton.Width + dialogbutton.Right + 3, lblSize.Height);
			Size = GetPreferredSize(Size.Empty);
			Paint += new System.Windows.Forms.PaintEventHandler(ColorControl_Paint);
			SizeChanged += new System.EventHandler(ColorControl_SizeChanged);
			ResumeLayout(false);
		}
		
		protected void ColorControl_SizeChanged(object sender, EventArgs e)
		{
			// The Graphics was created for the old size. Dropping it makes the next Paint create a
			// fresh one.
			Graphics graph = graph_;
			if (graph != null) {
				graph.Dispose();
				graph_ = null;
			}
		}

		protected void ColorControl_Paint(object sender, PaintEventArgs e)
		{
			if (graph_ == null) {
				// drawPreview does nothing until the first paint has created this Graphics.
				graph_ = CreateGraphics();
			}
			drawPreview();
		}

		protected void comboBox1_TextChanged(object sender, EventArgs e)
		{
			// The cached brush holds the previous colour. Discarding it makes drawPreview build
			// one for the new text.
			if (brush_ != null) brush_.Dispose();
			brush_ = null;
			drawPreview();
		}

		//
		// Paint the swatch right of the dialog button with the colour the comboBox names;
		// a name that is no colour leaves the control's background, and clear or invert show a ramp.
		//
		protected unsafe void drawPreview()
		{
			if (graph_ == null) {
				return;
			}
			Rectangle r = new Rectangle(dialogbutton.Right + 3, comboBox1.Top, dialogbutton.Width, comboBox1.Height);
			bool valid;
			// When the text names no colour, only the swatch is cleared and selectedColor_ keeps
			// its last valid value.
			Color c = NameToColor(comboBox1.Text, &valid);
			if (!valid) {
				using (Brush back = new SolidBrush(BackColor)) graph_.FillRectangle(back, r);
				return;
			}
			// Typing a valid name updates the field directly, not through SelectedColor, so the
			// text being typed is not rewritten.
			selectedColor_ = c;
			if (c.A == 0 || c == Invert) {
				if (gradbrush_ == null) {
					gradbrush_ = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.White, Color.Black, 0f);
				}
				graph_.FillRectangle(gradbrush_, r);
			}
			else {
				if (brush_ == null) {
					brush_ = new SolidBrush(c);
				}
				graph_.FillRectangle(brush_, r);
			}
			graph_.DrawRectangle(Pens.Black, r);
		}

		#endregion


		#region Windows Form Designer generated code

		//
		// Add favorite colors to the drop list: all system colors.
		//
		protected void comboBox1_DropDown(object sender, EventArgs e)
		{
			string[] favorites = null;

			// Reference comparison: the list is rebuilt only after AddFavoriteColor has installed
			// a new array.
			if (lastfavs_ != favoriteColors_) {		// repopulate if necessary
				lastfavs_ = favoriteColors_;

				int n = favoriteColors_.Length;
				favorites = new string[n];
				for (int i = 0; i < n; ++i) {
					favorites[i] = ColorToName(favoriteColors_[i]);
				}
				// Sorting puts equal names next to each other. Colours that map to the same name,
				// such as Transparent and Clear both giving "Clear", are then dropped in one pass.
				Array.Sort(favorites, 0, n);

				// filter out duplicates
				int d = 0;
				for (int i = 0; i < n; ++i) {
					if (i <= 0 || !string.Equals(favorites[i], favorites[i-1])) {
						favorites[d++] = favorites[i];
					}
				}
				if (d < n) {
					Array.Resize(ref favorites, d);
				}

				comboBox1.Items.Clear();
				comboBox1.Items.AddRange(favorites);
			}
		}

		protected delegate void SetSelectedColorEvent(Color c);
		
		//
		// Add the selected color to the list of favorite colors, and display it in the comboBox1.
		//
		protected void dialogbutton_Click(object sender, EventArgs e)
		{
			ColorDialog colDialog = new ColorDialog();

			if (customColors_ != null) {
				// Slot 0 is kept as pure white. If it is not, every entry shifts up one (the last
				// is dropped) and white goes in front.
				if (customColors_[0] != 0xffffff) {
					//
					// Shift the array up by one entry, and set the new pure white entry in front.
					//
					int i = customColors_.Length - 1;
					if (i > 0) {
						do {
							int j = i - 1;
							customColors_[i] = customColors_[j];
							i = j;
						} while (i > 0);
					}
					customColors_[0] = 0xffffff;		// pure white
				}
				colDialog.CustomColors = customColors_;
			}
			colDialog.SolidColorOnly = true;

			colDialog.Color = SelectedColor;

			if (colDialog.ShowDialog() == DialogResult.OK) {
				customColors_ = colDialog.CustomColors;

				Color newColor = colDialog.Color;
				AddFavoriteColor(newColor);

				// Posted to run after this handler returns rather than being set inside the click.
				BeginInvoke(new SetSelectedColorEvent(SetSelectedColor), new object[]{newColor});
			}
			colDialog.Dispose();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Text is the caption label's text, not the combo box's.
		/// </summary>
		public override string Text {
			get {
				return label1.Text;
			}

			set {
				label1.Text = value;
			}
		}

		public override Font Font {
			set {
				base.Font = value;
				comboBox1.Font = new Font(value, FontStyle.Regular);
				// The caption is one point smaller than the base font, in bold italic.
				label1.Font = new Font(value.FontFamily, value.SizeInPoints - 1, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point);
				dialogbutton.Font = comboBox1.Font;
			}
		}

		public Color SelectedColor
		{
			get {
				return selectedColor_;
			}

			set {
				// The name is cached by ColorToName. The resulting TextChanged redraws the swatch,
				// and the next line then stores the exact value given.
				comboBox1.Text = ColorToName(value);
				selectedColor_ = value;
			}
		}

		public static Color Clear {
			get {
				return Color.FromArgb(0);
			}
		}

		public static Color Invert {
			get {
				// A fixed ARGB compared by equality. Any colour with exactly this value is treated
				// as Invert.
				return Color.FromArgb(-19088744);
			}
		}

		#endregion

		#region Destructor

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				try {
					if (graph_ != null) graph_.Dispose();
					if (brush_ != null) brush_.Dispose();
					if (gradbrush_ != null) gradbrush_.Dispose();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				base.Dispose(false);
			}
		}

		#endregion
	}
}
