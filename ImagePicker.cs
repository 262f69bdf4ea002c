/*
 * Shows image files as rows of a scrollable, sortable, multi-column grid and lets the user select,
 * tag, rename, move, copy, mark and purge them, and drag them in or out. Lines live in the first
 * count_ slots of lines_ and are indexed by full path in linedict_, and the selection is a chain
 * that starts at primarySelect_ and runs through each line's next_. Changes set needsort_ or
 * needscroll_ and then invalidate or repaint. paint drops bad and repeated lines, sorts with
 * Compare, renumbers index_, sizes the scroll bars and draws the header and rows into a double
 * buffer that is copied to the screen. The brushes, pens and buffer are built lazily by
 * initGraphics and dropped by deleteGraphics whenever colors, font or size change. ReadSerializer
 * and WriteSerializer carry the columns, sort keys, lines and selection across sessions.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace light {
    public partial class ImagePicker: FocusableControl, IComparer<ImagePickerLine>
    {
	/// <summary>
	/// Bit ORed into a sortOrder_ entry to make that key descending; masking with ~REVERSED_FLAG
	/// gives back the property number, so property numbers must stay below this bit.
	/// </summary>
	private const int REVERSED_FLAG = (1 << 16);
	
        /// <summary>
        /// When false, move, copy and purge skip their confirmation dialogs; UnpickFiles and the
        /// prompt for marking more than ten files ask regardless.
        /// </summary>
        public static bool confirm_ = true;
        public static bool dateSuffix_ = false;
        /// <summary>
        /// Seconds: keySelectGroup keeps growing a group while the gap between neighbouring
        /// grouping times is at most this, e.g. 30 means a gap of 30 s still joins and 31 s splits.
        /// </summary>
        public static int groupThreshold_ = 30;

        /// <summary>
        /// Only the first count_ entries of lines_ are valid; AddFile doubles the array when it is
        /// full.
        /// </summary>
        private ImageDatabase imageData_;
        private ImagePickerLine[] lines_;
        private int count_;
        /// <summary>
        /// Full path to line; it stops AddFile from listing a path twice and lets UpdateNotify find
        /// a file's row, and paint rebuilds it on every sort pass.
        /// </summary>
        private Dictionary<String, ImagePickerLine> linedict_;
        /// <summary>
        /// Head of the selection chain: this line is Primary, and every line reached through next_
        /// from it is Secondary.
        /// </summary>
        private ImagePickerLine primarySelect_;

        private Graphics graph_;               // Non-null when initialized.
        private Color headercolor_;
        /// <summary>
        /// All drawing goes into this buffer's Graphics and Render then copies it to graph_; paint
        /// does nothing while it is null.
        /// </summary>
        private BufferedGraphics doublebuf_;
        private SolidBrush fgbrush_;
        private SolidBrush bgbrush_;
        private SolidBrush highbrush_;
        private SolidBrush headerbrush_;
        private Pen borderbgpen_;
        private Pen borderfgpen_;
        private Pen strikepen_;
        /// <summary>
        /// Brushes for the sort arrows of the first, second and third sort keys; heavybrush_ is the
        /// same object as fgbrush_, so it is never disposed on its own.
        /// </summary>
        private Brush heavybrush_, mediumbrush_, lightbrush_;
        /// <summary>
        /// needsort_ asks the next paint for a full sort and layout pass, and needscroll_ asks it
        /// to bring the primary line into view.
        /// </summary>
        private bool needsort_;
        private bool needscroll_;
        /// <summary>
        /// When randomized_ is set, Compare orders by each file's GetRandomKey(randomkey_) and
        /// ignores sortOrder_.
        /// </summary>
        private bool randomized_;
        private ulong randomkey_;

        /// <summary>
        /// displayOrder_ holds the property numbers of the shown columns from left to right and
        /// displayWidths_ their pixel widths at the same indexes, so the two arrays must always be
        /// replaced together.
        /// </summary>
        private int[] displayOrder_;
        private int[] displayWidths_;
        /// <summary>
        /// Sort keys, most significant first, each a property number possibly ORed with
        /// REVERSED_FLAG; ReadSerializer and header clicks keep it to at most four.
        /// </summary>
        private int[] sortOrder_;

        /// <summary>
        /// What the current left-button press is doing: set in MouseDown, read by MouseMove and
        /// MouseUp, and reset to None on release.
        /// </summary>
        private PickerMouseMode mousemode_;
        /// <summary>
        /// mousecolumn_ is the column being resized or moved; mousestartx_ and mousestarty_ are
        /// where the press began, used to tell a click from a drag.
        /// </summary>
        private int mousecolumn_, mousestartx_, mousestarty_;
        private SelectionChangedEventHandler selectionChanged_;
        private BookmarkEventHandler bookmark_;
        private EffectsEventHandler effects_;
        
        private VScrollBar vscroll_;
        private HScrollBar hscroll_;
        private ContextMenuStrip contextMenuStrip_;
        /// <summary>
        /// One check item per property; FixPickerChecks keeps each Checked equal to whether that
        /// property is in displayOrder_.
        /// </summary>
        private ToolStripMenuItem[] columnpickers_;
        /// <summary>
        /// The inline editor opened by keySetProp; while it is non-null, keySetProp and
        /// keySelectGroup do nothing.
        /// </summary>
        private TextBox usertext_;
    
	public delegate void BookmarkEventHandler(ImagePicker sender);
	public delegate void EffectsEventHandler(ImagePicker sender, ImageTransform x);
	public delegate void SelectionChangedEventHandler(ImagePicker sender);

	/// <summary>
	/// The arrays are set before InitializeComponent because it calls FixPickerChecks, which reads
	/// displayOrder_; the null and false assignments after it reset the fields to their starting
	/// state.
	/// </summary>
	public ImagePicker(Control parent, ImageDatabase imageData, String name): 
		base(parent, name)
	{
	    // If any step throws, the partly built control is disposed before the exception goes on to
	    // the caller.
	    try {
		imageData_ = imageData;
		lines_ = new ImagePickerLine[10];
		count_ = 0;
		linedict_ = new Dictionary<String, ImagePickerLine>();
		primarySelect_ = null;

		// Default columns are name, directory, length and write time, at 150, 300, 130 and 240
		// pixels, sorted by directory and then by name.
		displayOrder_ = new int[] { ImageFile.PROPNUM_Name, ImageFile.PROPNUM_Directory, ImageFile.PROPNUM_length, ImageFile.PROPNUM_writetime };
		displayWidths_ = new int[] { 150, 300, 130, 240 };
		sortOrder_ = new int[] { ImageFile.PROPNUM_Directory, ImageFile.PROPNUM_Name };

		InitializeComponent();

		Name = "Image Picker";
		CausesValidation = false;
		Cursor = Cursors.Arrow;

		graph_ = null;
		doublebuf_ = null;
		fgbrush_ = null;
		bgbrush_ = null;
		highbrush_ = null;
		headerbrush_ = null;
		borderbgpen_ = null;
		borderfgpen_ = null;
		strikepen_ = null;
		needsort_ = false;
		needscroll_ = false;
		randomized_ = false;
		randomkey_ = 0;
		mousemode_ = PickerMouseMode.None;
		selectionChanged_ = null;
		bookmark_ = null;
		effects_ = null;
	    } catch {
		base.Dispose(true);
		throw;
	    }
	}

        /// <summary>
        /// On the finalizer path (disposing false) only the base is called and no managed objects
        /// are touched; otherwise the finally block disposes the base even when freeing graphics or
        /// child controls throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!disposing) {
		base.Dispose(false);
		return;
	    }
	    try {
	        deleteGraphics();
	        disposeControls();
	    } finally {
		base.Dispose(true);
	    }
	}

	/// <summary>
	/// Disposes the scroll bars and context menu, skipping any that were never built.
	/// </summary>
	private void disposeControls() {
	    if (vscroll_ != null) vscroll_.Dispose();
	    if (hscroll_ != null) hscroll_.Dispose();
	    if (contextMenuStrip_ != null) contextMenuStrip_.Dispose();
	}

	/// <summary>
	/// Maps each menu item's label back to its property number and checks it when that number is
	/// among the shown columns; the work grows with menu items times columns.
	/// </summary>
	private void FixPickerChecks() {
	    int i;

	    foreach (ToolStripMenuItem m in columnpickers_) {
		int propnum = ImageFile.get_PropertyNumber(m.Text);
		bool found = false;
		for (i = 0; i < displayOrder_.Length; i++) {
		    if (displayOrder_[i] == propnum) {
    			found = true;
    			break;
		    }
		}
		m.Checked = found;
	    }
	}

	/// <summary>
	/// Builds both scroll bars with range 0..0 until paint sets Maximum; with LargeChange 1 the
	/// highest reachable Value equals Maximum, which is exactly the highest top-row index. Wires
	/// the mouse, drag, focus, paint and resize handlers and builds the context menu, whose Column
	/// Select submenu has one item per property label. The vertical bar sits 20 px wide on the left
	/// and the horizontal one 20 px high along the bottom, and their anchors keep them there on
	/// resize; ContentRectangle is measured from their sizes.
	/// </summary>
	private void InitializeComponent() {
	    this.SuspendLayout();
	    
	    this.vscroll_ = new VScrollBar();
	    this.vscroll_.SmallChange = 1;
	    this.vscroll_.LargeChange = 1;
	    this.vscroll_.Minimum = 0;
	    this.vscroll_.Maximum = 0;
	    this.vscroll_.Name = "vscroll";
	    this.vscroll_.Scroll += new ScrollEventHandler(this.vscroll_Scroll);
	    
	    this.hscroll_ = new HScrollBar();
	    this.hscroll_.SmallChange = 1;
	    this.hscroll_.LargeChange = 1;
	    this.hscroll_.Minimum = 0;
	    this.hscroll_.Maximum = 0;
	    this.hscroll_.Name = "hscroll";
	    this.hscroll_.Scroll += new ScrollEventHandler(this.hscroll_Scroll);

	    this.AllowDrop = true;
	    this.BackColor = MyStyle.PickerBackColor;
	    this.ForeColor = MyStyle.PickerForeColor;
	    this.Font = MyStyle.PickerFont;
	    this.HeaderColor = MyStyle.PickerHeaderColor;
	    this.CausesValidation = false;
	    this.Controls.Add(this.vscroll_);
	    this.Controls.Add(this.hscroll_);
	    this.Size = new Size(311, 432);
	    this.TabStop = true;
	    this.Enter += new EventHandler(this.ImagePicker_Enter);
	    this.Leave += new EventHandler(this.ImagePicker_Leave);
	    this.Resize += new EventHandler(this.ImagePicker_Resize);
	    this.Paint += new PaintEventHandler(this.ImagePicker_Paint);
	    this.MouseUp += new MouseEventHandler(this.ImagePicker_MouseUp);
	    this.MouseMove += new MouseEventHandler(this.ImagePicker_MouseMove);
	    this.MouseDown += new MouseEventHandler(this.ImagePicker_MouseDown);
	    this.DragEnter += new DragEventHandler(this.ImagePicker_DragEnter);
	    this.DragDrop += new DragEventHandler(this.ImagePicker_DragDrop);
	    this.DragLeave += new EventHandler(this.ImagePicker_DragLeave);
	    this.DragOver += new DragEventHandler(this.ImagePicker_DragOver);

	    this.contextMenuStrip_ = new ContextMenuStrip();
	    this.contextMenuStrip_.SuspendLayout();
	    
	    ToolStripMenuItem pickfilemen = new ToolStripMenuItem();
	    pickfilemen.Name = "pickfilemen";
	    pickfilemen.Text = "Pick File...";
	    pickfilemen.Click += new EventHandler(pickfilemen_Click);
	    this.contextMenuStrip_.Items.Add(pickfilemen);
	    
	    ToolStripMenuItem pickdirmen = new ToolStripMenuItem();
	    pickdirmen.Name = "pickdirmen";
	    pickdirmen.Text = "Pick Directory...";
	    pickdirmen.Click += new EventHandler(pickdirmen_Click);
	    this.contextMenuStrip_.Items.Add(pickdirmen);
	    
	    ToolStripMenuItem unpickfilesmen = new ToolStripMenuItem();
	    unpickfilesmen.Name = "unpickfilesmen";
	    unpickfilesmen.Text = "Remove Files From List";
	    unpickfilesmen.Click += new EventHandler(unpickfilesmen_Click);
	    this.contextMenuStrip_.Items.Add(unpickfilesmen);

	    ToolStripMenuItem printselectedmen = new ToolStripMenuItem();
	    printselectedmen.Name = "printselectedmen";
	    printselectedmen.Text = "Print Selected Images...";
	    printselectedmen.Click += new EventHandler(printselectedmen_Click);
	    this.contextMenuStrip_.Items.Add(printselectedmen);

	    ToolStripMenuItem undeletemen = new ToolStripMenuItem();
	    undeletemen.Name = "undeletemen";
	    undeletemen.Text = "Undelete Deleted Files";
	    undeletemen.Click += new EventHandler(undeletemen_Click);
	    this.contextMenuStrip_.Items.Add(undeletemen);

	    ToolStripMenuItem purgedelmen = new ToolStripMenuItem();
	    purgedelmen.Name = "purgedelmen";
	    purgedelmen.Text = "Purge Deleted Files";
	    purgedelmen.Click += new EventHandler(purgedelmen_Click);
	    this.contextMenuStrip_.Items.Add(purgedelmen);
	    
	    ToolStripMenuItem columnselectmenu = new ToolStripMenuItem();
	    columnselectmenu.Name = "columnselectmenu";
	    columnselectmenu.Text = "Column Select";
	    columnselectmenu.Checked = false;
	    columnselectmenu.DisplayStyle = ToolStripItemDisplayStyle.Text;
	    this.contextMenuStrip_.Items.Add(columnselectmenu);

	    string[] propnames = ImageFile.PropertyLabels;
	    this.columnpickers_ = new ToolStripMenuItem[propnames.Length];
	    for (int i = 0; i != ImageFile.PropertyCount; i++) {
		ToolStripMenuItem m = new ToolStripMenuItem();
		m.Text = propnames[i];
		m.DisplayStyle = ToolStripItemDisplayStyle.Text;
		m.Click += new EventHandler(this.columnmenu_Click);
		columnselectmenu.DropDownItems.Add(m);
		columnpickers_[i] = m;
	    }
	    FixPickerChecks();

	    ToolStripMenuItem randomizemen = new ToolStripMenuItem();
	    randomizemen.Name ="randomizemen";
	    randomizemen.Text = "Randomize List";
	    randomizemen.Click += new EventHandler(randomizemen_Click);
	    this.contextMenuStrip_.Items.Add(randomizemen);

	    this.contextMenuStrip_.Font = MyStyle.LabelFont;
	    this.ContextMenuStrip = this.contextMenuStrip_;
	    this.contextMenuStrip_.ResumeLayout();
	    
	    this.usertext_ = null;

	    this.vscroll_.Location = new Point(0, 0);
	    this.vscroll_.Size = new Size(20, this.Height - 20);
	    this.vscroll_.Anchor = 
	    	AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
	    
	    this.hscroll_.Location = new Point(20, this.Height - 20);
	    this.hscroll_.Size = new Size(this.Width - 20, 20);
	    this.hscroll_.Anchor = 
	    	AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

	    this.ResumeLayout(false);
	}

	/// <summary>
	/// Cached brushes and pens carry the old colors, so they are dropped and rebuilt on the next
	/// paint; the ForeColor override works the same way.
	/// </summary>
	protected override void OnBackColorChanged(EventArgs e) {
	    base.OnBackColorChanged(e);
	    this.deleteGraphics();
	    this.Invalidate();
	}
	protected override void OnForeColorChanged(EventArgs e) {
	    base.OnForeColorChanged(e);
	    this.deleteGraphics();
	    this.Invalidate();
	}
	/// <summary>
	/// A new font changes the row height and so the number of visible rows and the vertical scroll
	/// range, hence the sort and layout pass as well.
	/// </summary>
	protected override void OnFontChanged(EventArgs e) {
	    base.OnFontChanged(e);
	    this.deleteGraphics();
	    this.needsort_ = true;
	    this.Invalidate();
	}

	/// <summary>
	/// Setting the color drops the cached graphics so headerbrush_ is rebuilt with it on the next
	/// paint.
	/// </summary>
	public Color HeaderColor {
	    get {
		return this.headercolor_;
	    }
	    set {
		this.headercolor_ = value;
		this.deleteGraphics();
		this.Invalidate();
	    }
	}

	/// <summary>
	/// Area for the rows, inside a 2-px border and below one header strip. With the default 311 by
	/// 432 size, 20-px scroll bars and a 13-px font: X = 22, Y = 17, Width = 311 - 2 - 22 = 287,
	/// Height = 432 - 2 - 20 - 17 = 393.
	/// </summary>
	public Rectangle ContentRectangle {
	    get {
		Rectangle v = new Rectangle();
		v.X = this.vscroll_.Width + 2;
		v.Y = this.Font.Height + 4;
		v.Width = this.Width - 2 - v.X;
		v.Height = this.Height - 2 - this.hscroll_.Height - v.Y;
		return v;
	    }
	}

	/// <summary>
	/// Setting replaces the whole selection with the given line, or with nothing for null, then
	/// scrolls it into view and repaints at once; primarySelection fires SelectionChanged when a
	/// handler is set.
	/// </summary>
	public ImagePickerLine SelectedItem { 
	    get {
		return this.primarySelect_;
	    }
	    set {
		this.clearSelections();
		if (value != null) this.primarySelection(value);
		this.needscroll_ = true;
		this.paint();
	    }
	}

	public int Count {
	    get {
		return this.count_;
	    }
	}

	/// <summary>
	/// A single delegate: assigning replaces any earlier handler instead of adding to it.
	/// </summary>
	public SelectionChangedEventHandler SelectionChanged {
	    get {
		return this.selectionChanged_;
	    }
	    set {
		this.selectionChanged_ = value;
	    }
	}

	public BookmarkEventHandler Bookmark {
	    get {
		return this.bookmark_;
	    }
	    set {
		this.bookmark_ = value;
	    }
	}

	public EffectsEventHandler Effects {
	    get {
		return this.effects_;
	    }
	    set {
		this.effects_ = value;
	    }
	}

        /// <summary>
        /// A path already listed returns its existing line unchanged. Otherwise the line is
        /// appended, growing the array by doubling (10, 20, 40, ...), and a sort is requested; the
        /// caller must repaint.
        /// </summary>
        public ImagePickerLine AddFile(ImageFile f) {
	    if (this.linedict_.ContainsKey(f.fullname)) {
		return this.linedict_[f.fullname];
	    }
	    int c = this.count_;
	    if (this.lines_.Length == c) {
		Array.Resize(ref this.lines_, c << 1);
	    }
	    ImagePickerLine l = new ImagePickerLine(f);
	    this.lines_[this.count_++] = l;
	    this.linedict_[f.fullname] = l;
	    this.needsort_ = true;
	    return l;
	}

	/// <summary>
	/// These overloads read a null-terminated character buffer into a string and always add the
	/// file to the selection.
	/// </summary>
	public unsafe ImagePickerLine ScanFile(char *filename) {
	    return this.ScanFile(new String(filename), true);
	}
	public ImagePickerLine ScanFile(String filename) {
	    return this.ScanFile(filename, true);
	}
	public unsafe ImagePickerLine ScanDirectory(char *dirname) {
	    return this.ScanDirectory(new String(dirname), true);
	}
	public ImagePickerLine ScanDirectory(String dirname) {
	    return this.ScanDirectory(dirname, true);
	}

	// Adds the file to the list through the database; select adds its line
	// to the selection (quietly: the caller opens what it wants shown).
	public ImagePickerLine ScanFile(String filename, bool select) {
	    // A file the database refuses gives null and changes nothing.
	    ImageFile f = this.imageData_.AddToDatabase(filename);
	    if (f == null) return null;
	    ImagePickerLine l = this.AddFile(f);
	    // The line becomes the primary when nothing is selected; otherwise it is linked in right
	    // after the primary as a secondary, so the primary stays at the head of the chain.
	    if (select && l.select_ == SelectionState.None) {
		if (this.primarySelect_ == null) {
		    l.select_ = SelectionState.Primary;
		    this.primarySelect_ = l;
		} else {
		    l.select_ = SelectionState.Secondary;
		    l.next_ = this.primarySelect_.next_;
		    this.primarySelect_.next_ = l;
		}
		this.UpdateFormTitle();
	    }
	    this.Invalidate();
	    return l;
	}

	// Adds every image file of the directory; the first line added is returned.
	public ImagePickerLine ScanDirectory(String dirname, bool select) {
	    ImagePickerLine first = null;
	    // Only files directly in the directory are read, not subdirectories; errors from reading
	    // the directory go to the caller. The extension's leading dot is removed before the check,
	    // so a name with no extension or just a dot is skipped.
	    foreach (FileInfo info in new DirectoryInfo(dirname).GetFiles()) {
		String extension = info.Extension;
		if (extension.Length > 1 &&
		    ImageFile.ValidFileNameExtention(extension.Substring(1))) {
		    ImagePickerLine l = this.ScanFile(info.FullName, select);
		    // Only the first non-null line is kept; lines the database refuses leave first
		    // unchanged.
		    if (first == null) first = l;
		}
	    }
	    return first;
	}

	/// <summary>
	/// With nothing selected it warns and stops. Each selected file is moved through MoveFileTo,
	/// which reports its own failures, so some files may move and others not; the lines stay listed
	/// under their new paths.
	/// </summary>
	public void MoveSelectedTo(String dirname) {
	    ImagePickerLine[] selection = this.getAllSelections();
	    if (selection.Length == 0) {
		MessageBox.Show("No files are selected.", "Move Failed",
				MessageBoxButtons.OK, MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button1);
		return;
	    }
	    if (confirm_) {
		String pluralize;
		// Three files give "move 3 files?", one gives "move 1 file?".
		if (selection.Length > 1) pluralize = "s?";
		else pluralize = "?";
		if (MessageBox.Show("Are you sure you want to move " +
					selection.Length +
					" file" + pluralize,
				    "Move Confirmation",
				    MessageBoxButtons.OKCancel,
				    MessageBoxIcon.Warning,
				    MessageBoxDefaultButton.Button2)
		    != DialogResult.OK) {
		    return;
		}
	    }
	    for (int i = selection.Length - 1; i >= 0; i--) {
		this.MoveFileTo(selection[i], dirname);
	    }
	    this.Invalidate();
	}

	/// <summary>
	/// The selection is captured before it is cleared. Each successful copy becomes the primary in
	/// turn, walking the captured array from the end, so the last call is for the old primary and
	/// its copy ends up primary with the other copies as secondaries.
	/// </summary>
	public void CopySelectedTo(String dirname) {
	    ImagePickerLine[] selection = this.getAllSelections();
	    if (selection.Length == 0) {
		MessageBox.Show("No files are selected.", "Copy Failed",
				MessageBoxButtons.OK, MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button1);
		return;
	    }
	    if (confirm_) {
		String pluralize;
		if (selection.Length > 1) pluralize = "s?";
		else pluralize = "?";
		if (MessageBox.Show("Are you sure you want to copy " +
					selection.Length +
					" file" + pluralize,
				    "Copy Confirmation",
				    MessageBoxButtons.OKCancel,
				    MessageBoxIcon.Warning,
				    MessageBoxDefaultButton.Button2)
		    != DialogResult.OK) {
		    return;
		}
	    }
	    this.clearSelections();
	    for (int i = selection.Length - 1; i >= 0; i--) {
		ImagePickerLine copy = this.CopyFileTo(selection[i], dirname);
		if (copy != null) this.primarySelection(copy);
	    }
	    this.needsort_ = true;
	    this.Invalidate();
	}

	/// <summary>
	/// Skipped when the target equals the file's current directory by exact, case-sensitive string
	/// comparison. If the name is taken there, ChooseNewFileName adds a "_n" suffix. A failed move
	/// shows the error and leaves the record and line as they were; on success the path, dictionary
	/// key and caches are updated and the database and updateHandler_ are told.
	/// </summary>
	public void MoveFileTo(ImagePickerLine line, String dirname) {
		ImageFile file = line.file_;
		if (!String.Equals(dirname, file[ImageFile.PROPNUM_Directory].ToString()))
		{
			String oldname, newname;
			oldname = file.fullname;
			String basename;
			basename = file[ImageFile.PROPNUM_Name].ToString();
			newname = ChooseNewFileName(dirname, basename);
			SystemException x = null;
			try {
				File.Move(oldname, newname);
			}
			catch (SystemException e) {
				x = e;
				String err = x.Message;
				MessageBox.Show(
				    "File \""+oldname+"\": " + err,
				    err, MessageBoxButtons.OK,
				    MessageBoxIcon.Warning,
				    MessageBoxDefaultButton.Button1);
				return;
			}
			file.fullname = newname;
			if (this.linedict_.ContainsKey(oldname)) {
			    this.linedict_.Remove(oldname);
			}
			this.linedict_[newname] = line;
			line.dispcache_ = null;
			line.sortcache_ = null;
			this.imageData_.FileRenamed(oldname, file);
			if (ImageFile.updateHandler_ != null) {
				ImageFile.updateHandler_.UpdateNotify(
				    file, false);
			}
		}
	}

	/// <summary>
	/// Shows the file name and exception message in a warning box, with the message also as its
	/// title.
	/// </summary>
	private static void fileError(String name, SystemException x) {
		MessageBox.Show("File \""+name+"\": " + x.Message, x.Message,
				MessageBoxButtons.OK, MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button1);
	}

	// Copies the line's file into dirname; the copy joins the list.
	ImagePickerLine CopyFileTo(ImagePickerLine line, String dirname) {
		// ChooseNewFileName never returns an existing path, so the copy never overwrites. Null
		// comes back when the copy fails or the database refuses the new file; if the new path is
		// already listed, AddFile returns that line.
		String oldname = line.file_.fullname;
		String newname = ChooseNewFileName(dirname, line.file_[ImageFile.PROPNUM_Name].ToString());
		try {
			File.Copy(oldname, newname);
		} catch (SystemException x) {
			fileError(oldname, x);
			return null;
		}
		ImageFile f = this.imageData_.AddToDatabase(newname);
		return (f == null) ? null : this.AddFile(f);
	}

	// The recycle bin here: the freedesktop trash, the file in Trash/files
	// and where it came from in Trash/info; its new name is returned.
	private static String MoveToTrash(String path) {
		// The info file is written before the move so the trash never holds a file without its
		// record; if the move fails, the info file is deleted and the exception is rethrown to the
		// caller. The info file is named after the destination's file name plus ".trashinfo", and
		// the deletion time is local time without a zone.
		String trash = Path.Combine(Environment.GetFolderPath(
			Environment.SpecialFolder.LocalApplicationData), "Trash");
		Directory.CreateDirectory(Path.Combine(trash, "info"));
		String dest = ChooseNewFileName(
			Directory.CreateDirectory(Path.Combine(trash, "files")).FullName,
			Path.GetFileName(path));
		String info = Path.Combine(trash, "info",
					   Path.GetFileName(dest) + ".trashinfo");
		File.WriteAllText(info, "[Trash Info]\nPath=" + Uri.EscapeUriString(path) +
			"\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
		try {
			File.Move(path, dest);
		} catch (SystemException) {
			File.Delete(info);
			throw;
		}
		return dest;
	}

	// The files marked deleted go to the trash and leave the list; their
	// records follow them there, bad, so that no list shows them again.
	public void PurgeDeleted() {
		// Nothing is asked or changed when no file is marked. The second loop compacts lines_ in
		// place with j as the write index: a file that reached the trash is skipped by continue,
		// while kept lines and files whose move failed are copied down. For A, B (marked), C the
		// list becomes A, C and count_ becomes 2.
		int i, j, count = 0;
		for (i = 0; i < this.count_; i++) {
		    if (this.lines_[i].file_.trashed) count++;
		}
		if (count == 0) return;
		if (confirm_ && MessageBox.Show("Are you sure you want to delete " +
				count + " file" + (count > 1 ? "s?" : "?"),
				"Delete Confirmation", MessageBoxButtons.OKCancel,
				MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
		    != DialogResult.OK) return;
		this.clearSelections();
		for (i = 0, j = 0; i < this.count_; i++) {
		    ImagePickerLine l = this.lines_[i];
		    ImageFile f = l.file_;
		    if (f.trashed) {
			String oldname = f.fullname;
			try {
			    f.fullname = MoveToTrash(oldname);
			    // Setting bad keeps the record out of later sort passes and out of
			    // WriteSerializer.
			    f.bad = true;
			    this.linedict_.Remove(oldname);
			    this.imageData_.FileRenamed(oldname, f);
			    continue;
			} catch (SystemException x) {
			    fileError(oldname, x);
			}
		    }
		    this.lines_[j++] = l;
		}
		this.count_ = j;
		this.needsort_ = true;
		this.Invalidate();
	}

	// The list in an order of its own, by each file's random key.
	public void Randomize() {
		// A fresh 64-bit key from the first eight bytes of a new GUID, so each call gives a new
		// order; WriteSerializer saves the key, so the same order returns after reloading.
		this.randomkey_ = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
		this.randomized_ = true;
		this.needsort_ = true;
		this.Invalidate();
	}

	// The text typed in keySetProp's box: a user tag on every line, or a new
	// name for each file (ChooseNewFileName keeps equal names apart).
	void updatePropertyOn(ImagePickerLine[] lines, int propnum, String text) {
		// For tags the property number minus PROPNUM_user1 gives the tag slot 0 to 4. A rename is
		// skipped when the text is empty or equals the current name; a failed move shows the error
		// and skips that file, including its cache reset. Renaming three files in one directory to
		// "x.jpg" gives x.jpg, x_1.jpg and x_2.jpg. Other property numbers change nothing but
		// still clear the caches.
		foreach (ImagePickerLine l in lines) {
		    ImageFile f = l.file_;
		    if (propnum >= ImageFile.PROPNUM_user1 &&
			propnum <= ImageFile.PROPNUM_user5) {
			f.set_UserTag(propnum - ImageFile.PROPNUM_user1, text);
		    } else if (propnum == ImageFile.PROPNUM_Name &&
			       text.Length != 0 && text != f.Name) {
			String oldname = f.fullname;
			String newname = ChooseNewFileName(f.Directory, text);
			try {
			    File.Move(oldname, newname);
			} catch (SystemException x) {
			    fileError(oldname, x);
			    continue;
			}
			f.fullname = newname;
			this.linedict_.Remove(oldname);
			this.linedict_[newname] = l;
			this.imageData_.FileRenamed(oldname, f);
			f.UpdateNotify(false);
		    }
		    l.dispcache_ = null;
		    l.sortcache_ = null;
		}
		this.needsort_ = true;
		this.Invalidate();
	}

	/// <summary>
	/// Selected lines are found by their select_ state, and the user is always asked, whatever
	/// confirm_ says. Unselected lines are compacted to the front in order; the next paint rebuilds
	/// linedict_ from the lines that remain.
	/// </summary>
	public void UnpickFiles() {
		int count = 0;
		int i;
		for (i = 0; i < this.count_; i++) {
		    if (this.lines_[i].select_ != SelectionState.None) count++;
		}
		if (count == 0) {
		    MessageBox.Show("No files are selected.", "Remove Failed",
				    MessageBoxButtons.OK, MessageBoxIcon.Warning,
				    MessageBoxDefaultButton.Button1);
		    return;
		}
		String pluralize;
		if (count > 1) pluralize = "s"; else pluralize = "";
		if (MessageBox.Show("Are you sure you want to remove " +
				    count + " selected file" + pluralize +
				    " (without deleting)?",
				"Remove Confirmation",
				MessageBoxButtons.OKCancel,
				MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button2)
		    != DialogResult.OK) return;
		int j = 0;
		for (i = 0; i < this.count_; i++)
		{
		    ImagePickerLine lt = this.lines_[i];
		    if (lt.select_ == SelectionState.None) {
			this.lines_[j++] = lt;
		    }
		}
		this.count_ = j;
		this.primarySelect_ = null;
		this.needsort_ = true;
		this.paint();
	}

	/// <summary>
	/// Only runs once graphics exist and the file is listed. It drops the line's caches and, when
	/// the row is among the visible ones counted from the top row, repaints just that row and
	/// copies the buffer to the screen; rows are not re-sorted.
	/// </summary>
	public void UpdateNotify(ImageFile f, bool reloadview) {
	    if (this.doublebuf_ != null && 
		this.linedict_.ContainsKey(f.fullname))
	    {
		ImagePickerLine l = this.linedict_[f.fullname];
		l.dispcache_ = null;
		l.sortcache_ = null;
		Rectangle r = this.ContentRectangle;
		int y = r.Y;
		int bottom = r.Y + r.Height;
		int lineh = this.Font.Height + 2;
		for (int index = this.vscroll_.Value; index < this.count_; index++) {
		    if (y >= bottom) break;
		    if (this.lines_[index] == l) {
			this.paintRow(index);
			this.doublebuf_.Render(this.graph_);
			break;
		    }
		    y += lineh;
		}
	    }
	}

        /// <summary>
        /// Comparer for Array.Sort in paint. In random mode the smaller key comes first and equal
        /// keys fall back to culture-aware comparison of full paths. Otherwise each line's values
        /// for the sort keys are taken from sortcache_ when set, or read from the file, and the
        /// first key that differs decides, negated when REVERSED_FLAG is set. With {Directory,
        /// Name|REVERSED}, two files in one directory named "a" and "b" give a negative result that
        /// is negated, so "b" comes first.
        /// </summary>
        public virtual int Compare(ImagePickerLine l1, ImagePickerLine l2) {
	    ImageFile f1 = l1.file_;
	    ImageFile f2 = l2.file_;
	    if (f1 == f2) return 0;
	    if (this.randomized_) {
		int key1 = f1.GetRandomKey(this.randomkey_);
		int key2 = f2.GetRandomKey(this.randomkey_);
		if (key1 == key2) return String.Compare(f1.fullname,
						      f2.fullname);
		int ret = -1;
		if (key1 >= key2) ret = -ret;
		return ret;
	    }
	    IComparable[] cache1 = l1.sortcache_;
	    if (cache1 == null) {
		int[] propnums = this.sortOrder_;
		int sz = propnums.Length;
		cache1 = new IComparable[sz];
		for (int sn = 0; sn != this.sortOrder_.Length; sn++) {
		    cache1[sn] = f1[propnums[sn] & ~REVERSED_FLAG];
		}
	    }
	    IComparable[] cache2 = l2.sortcache_;
	    if (cache2 == null) {
		int[] propnums = this.sortOrder_;
		int sz = propnums.Length;
		cache2 = new IComparable[sz];
		for (int sn = 0; sn != this.sortOrder_.Length; sn++) {
		    cache2[sn] = f2[propnums[sn] & ~REVERSED_FLAG];
		}
	    }
	    for (int sn = 0; sn != this.sortOrder_.Length; sn++) {
		int cmp = cache1[sn].CompareTo(cache2[sn]);
		if (cmp != 0) {
		    if ((sortOrder_[sn] & REVERSED_FLAG) != 0) {
			return -cmp;
		    } else {
			return cmp;
		    }
		}
	    }
	    return 0;
	}

	/// <summary>
	/// The title is the primary file's name, or "Image Picker" when nothing is selected.
	/// </summary>
	public override string GetFormTitle() {
	    ImagePickerLine primary = this.primarySelect_;
	    if (primary != null) return primary.file_[ImageFile.PROPNUM_Name].ToString();
	    return "Image Picker";
	}

	/// <summary>
	/// Clears the deletion mark on every listed file and repaints.
	/// </summary>
	public void UndeleteDeleted() {
	    for (int i = 0; i < this.count_; i++) {
		this.lines_[i].file_.trashed = false;
	    }
	    this.paint();
	}
	
	/// <summary>
	/// Hashes every file not marked or bad, sorts by hash so equal contents sit together, and walks
	/// neighbours keeping df1 as the last survivor. For A, B, C with equal content where B wins, A
	/// is marked, df1 becomes B, then C is marked. Files are only marked here; PurgeDeleted moves
	/// them. Fewer than two candidates changes nothing.
	/// </summary>
	public void DeleteDuplicates() {
	    int nvalid = 0;
	    DuplicateFinder[] finders = new DuplicateFinder[this.count_];
	    for (int i = 0; i != this.count_; i++) {
		ImageFile f = this.lines_[i].file_;
		if (!f.trashed && !f.bad) {
		    finders[nvalid] = new DuplicateFinder(f);
		    nvalid++;
		}
	    }
	    if (nvalid >= 2) {
		Array.Sort(finders, 0, nvalid);
		DuplicateFinder df1 = finders[0];
		for (int i = 1; i < nvalid; i++) {
		    DuplicateFinder df2 = finders[i];
		    if (df1.CompareTo(df2) == 0) {
			if (df1.IsBetterThan(df2)) {
			    df2.f_.trashed = true;
			} else {
			    df1.f_.trashed = true;
			}
		    }
		    if (!df2.f_.trashed) df1 = df2;
		}
		this.paint();
	    }
	}

	/// <summary>
	/// Directories are scanned and file names with an image extension are added, each with its own
	/// error box, and every added file is selected as it arrives. A directory that yields nothing
	/// leaves lp as it was. When lp ends non-null, the selection is replaced by that line alone, it
	/// is scrolled into view and the effect is Link; otherwise the effect is None.
	/// </summary>
	public void DragDropImpl(DragEventArgs e) {
		int i;
		if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
		    String[] fdrop;
		    fdrop = (String[]) e.Data.GetData(DataFormats.FileDrop);
		    ImagePickerLine lp = null;
		    for (i = 0; i < fdrop.Length; i++) {
			FileInfo info = new FileInfo(fdrop[i]);
			if ((info.Attributes & FileAttributes.Directory) != 0) {
			    try {
				lp = this.ScanDirectory(info.FullName) ?? lp;
			    } catch (SystemException x) {
				String err = x.Message;
				MessageBox.Show(
				    "File \""+fdrop[i]+"\": " + err,
				    err, MessageBoxButtons.OK,
				    MessageBoxIcon.Warning,
				    MessageBoxDefaultButton.Button1);
			    }
			    continue;
			}
			String extension = info.Extension;
			if (extension != null && extension.Length > 1 &&
			    ImageFile.ValidFileNameExtention(
				    extension.Substring(1)))
			{
			    try {
				lp = this.ScanFile(info.FullName);
			    } catch (SystemException x) {
				String err = x.Message;
				MessageBox.Show(
				    "File \""+fdrop[i]+"\": " + err,
				    err, MessageBoxButtons.OK,
				    MessageBoxIcon.Warning,
				    MessageBoxDefaultButton.Button1);
			    }
			    continue;
			}
		    }
		    if (lp != null) {
			e.Effect = DragDropEffects.Link;
			this.clearSelections();
			this.primarySelection(lp);
			this.needscroll_ = true;
			this.Invalidate();
			return;
		    }
		}
		e.Effect = DragDropEffects.None;
	}

	/// <summary>
	/// Accepts the drag as Link as soon as one entry is a directory or has an image extension; only
	/// names and attributes are checked, nothing is opened.
	/// </summary>
	public static void DragOverImpl(DragEventArgs e) {
		int i;
		if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
		    String[] fdrop;
		    fdrop = (String[]) e.Data.GetData(DataFormats.FileDrop);
		    for (i = 0; i < fdrop.Length; i++) {
			FileInfo info = new FileInfo(fdrop[i]);
			if ((info.Attributes & FileAttributes.Directory) != 0) {
			    e.Effect = DragDropEffects.Link;
			    return;
			}
			String extension = info.Extension;
			if (extension != null && extension.Length > 1 &&
			    ImageFile.ValidFileNameExtention(
				  extension.Substring(1)))
			{
			    e.Effect = DragDropEffects.Link;
			    return;
			}
		    }
		}
		e.Effect = DragDropEffects.None;
	}
	
	/// <summary>
	/// Keys already handled are ignored, and unlisted keys are left unhandled. Space, Down and
	/// Delete move down (Delete first toggles the deletion mark), Up moves up, G selects a time
	/// group, and N and the digit keys 1 to 5 open the editor. A digit's key code minus 35 gives
	/// the property number, so the five digits map to five consecutive property numbers.
	/// </summary>
	public void ImagePicker_KeyCommand(KeyCommandArgs e) {
		if (e.handled_) return;
		switch (e.key_) {
		case (int)Keys.Space:
		case (int)Keys.Down:
		case (int)Keys.Delete:
		    this.keyDown(e.key_ == (int)Keys.Delete);
		    e.handled_ = true;
		    break;
		case (int)Keys.Up:
		    this.keyUp();
		    e.handled_ = true;
		    break;
		case (int)Keys.D1:
		case (int)Keys.D2:
		case (int)Keys.D3:
		case (int)Keys.D4:
		case (int)Keys.D5:
	        case (int)Keys.N:
		    int propnum;
		    if (e.key_ == (int)Keys.N) propnum = ImageFile.PROPNUM_Name;
		    else                       propnum = e.key_ - 35;
		    this.keySetProp(propnum);
		    e.handled_ = true;
		    break;
		case (int)Keys.G:
		    this.keySelectGroup();
		    e.handled_ = true;
		    break;
		}
	}

	/// <summary>
	/// The selection goes to PrintTool in chain order, primary first.
	/// </summary>
	public void PrintSelected() {
	    ImagePickerLine[] selection = this.getAllSelections();
	    if (selection.Length == 0) {
		MessageBox.Show("No image files are selected.",
				"Print Failed", MessageBoxButtons.OK,
				MessageBoxIcon.Warning,
				MessageBoxDefaultButton.Button1);
		return;
	    }
	    PrintTool printer = new PrintTool(this.imageData_, selection);
	    printer.Print();
	}

	/// <summary>
	/// Restores random mode, columns and up to four sort keys, then the lines; paths the database
	/// refuses or already listed are skipped. Code 1 means primary, 2 secondary, anything else
	/// unselected. Each secondary is pushed on the front of a chain, so the chain runs in reverse
	/// of the saved order, and the primary is linked ahead of it. The two-argument overload gets s
	/// last.
	/// </summary>
	public void ReadSerializer(ImagePickerSerializer s) {
		this.randomized_ = s.randomized;
		this.randomkey_ = s.randomkey;
		ImagePickerColumnSerializer[] colsers = s.columns;
		this.displayOrder_ = new int[colsers.Length];
		this.displayWidths_ = new int[colsers.Length];
		for (int i = 0; i != colsers.Length; i++) {
		    ImagePickerColumnSerializer c = colsers[i];
		    displayOrder_ [i] = c.propnum;
		    displayWidths_[i] = c.width;
		}
		ImagePickerSortSerializer[] sorters = s.sorts;
		int[] so = new int[(sorters.Length < 4) ? sorters.Length : 4];
		this.sortOrder_ = so;
		for (int i = 0; i != so.Length; i++) {
		    ImagePickerSortSerializer c = sorters[i];
		    int flag = c.reverse ? REVERSED_FLAG : 0;
		    so [i] = c.propnum | flag;
		}
		// Two slots over the saved count: at least one slot is needed because AddFile grows the
		// array by doubling, and an empty array would stay empty.
		this.lines_ = new ImagePickerLine[s.lines.Length + 4];
		this.count_ = 0;
		ImagePickerLine primary = null;
		ImagePickerLine secondary = null;
		ImagePickerLineSerializer[] lines = s.lines;
		for (int i = 0; i != lines.Length; i++) {
		    ImagePickerLineSerializer c = lines[i];
		    ImageFile f = this.imageData_.AddToDatabase(c.file);
		    if (f != null && !this.linedict_.ContainsKey(f.fullname)) {
			ImagePickerLine l = new ImagePickerLine(f);
			SelectionState state = SelectionState.None;
			switch (c.select) {
			case 1:
			    state = SelectionState.Primary;
			    break;
			case 2:
			    state = SelectionState.Secondary;
			    break;
			}
			l.select_ = state;
			if (state == SelectionState.Primary) {
			    primary = l;
			} else
			if (state == SelectionState.Secondary) {
			    l.next_ = secondary;
			    secondary = l;
			}
			this.lines_[this.count_++] = l;
			this.linedict_[f.fullname] = l;
		    }
		}
		if (primary != null) {
		    primary.next_ = secondary;
		    this.primarySelect_ = primary;
		}
		this.needsort_ = true;
		this.FixPickerChecks();
		ReadSerializer(s, true);
	}

	/// <summary>
	/// Lines are written in lines_ order, which after a paint is the sorted order; lines of bad
	/// files are skipped and the array is trimmed to the number written. Selection codes 0, 1 and 2
	/// match what ReadSerializer reads.
	/// </summary>
	public void WriteSerializer(ImagePickerSerializer s) {
		base.WriteSerializer(s);
		s.randomized = randomized_;
		s.randomkey = randomkey_;
		ImagePickerColumnSerializer[] cols;
		cols = new ImagePickerColumnSerializer[displayOrder_.Length];
		for (int i = 0; i != cols.Length; i++) {
			ImagePickerColumnSerializer c;
			cols[i] = c = new ImagePickerColumnSerializer();
			c.propnum = displayOrder_[i];
			c.width = displayWidths_[i];
		}
		s.columns = cols;
		ImagePickerSortSerializer[] sorts;
		sorts = new ImagePickerSortSerializer[sortOrder_.Length];
		for (int i = 0; i != sorts.Length; i++) {
			ImagePickerSortSerializer c;
			sorts[i] = c = new ImagePickerSortSerializer();
			c.propnum = sortOrder_[i] & ~REVERSED_FLAG;
			c.reverse = (sortOrder_[i] & REVERSED_FLAG) != 0;
		}
		s.sorts = sorts;
		int cnt = this.count_;
		ImagePickerLineSerializer[] lines =
				new ImagePickerLineSerializer[cnt];
		int n = 0;
		for (int i = 0; i < count_; i++) {
			ImagePickerLine line;
			line = lines_[i];
			if (line.file_.bad) continue;
			ImagePickerLineSerializer c;
			lines[n++] = c = new ImagePickerLineSerializer();
			c.file = line.file_.fullname;
			switch (line.select_) {
			case SelectionState.None:
				c.select = 0;
				break;
			case SelectionState.Primary:
				c.select = 1;
				break;
			case SelectionState.Secondary:
				c.select = 2;
				break;
			}
		}
		if (n < lines.Length) Array.Resize(ref lines, n);
		s.lines = lines;
	}

	/// <summary>
	/// Always throws an ArgumentException naming the call and the error code.
	/// </summary>
	protected void ThrowSystemError(String syscall, int err) {
		throw new ArgumentException(syscall+" failed: error "+err);
	}

	/// <summary>
	/// A free name is returned as is. Otherwise a trailing "_digits" is split off as the starting
	/// counter and numbers are tried upward until one is free. "photo.jpg" taken gives
	/// "photo_1.jpg"; "photo_3.jpg" taken starts at 3, finds it taken and returns "photo_4.jpg". A
	/// trailing "_" with no digits starts at 0, so "a_.jpg" gives "a_0.jpg". A name without a dot
	/// gets no extension.
	/// </summary>
	protected static String ChooseNewFileName(String dirname, String basename)
	{
		String newname;
		String path = Path.Combine(dirname, basename);
		if (!File.Exists(path)) return path;
		int doti = basename.LastIndexOf('.');
		String fname, fext;
		if (doti == -1) {
		    fname = basename;
		    fext = "";
		} else {
		    fname = basename.Substring(0, doti);
		    fext = basename.Substring(doti);
		}
		int dup = 1;
		for (int i = fname.Length - 1; i >= 0; i--) {
		    char ch = fname[i];
		    if (ch >= '0' && ch <= '9') continue;
		    if (ch == '_') {
		        dup = 0;
		        for (int j = i + 1; j < fname.Length; j++) {
			    dup = dup * 10 + fname[j] - '0';
		        }
		        fname = fname.Substring(0, i);
		    }
		    break;
		}
		do {
		    newname = Path.Combine(dirname, fname + "_");
		    newname += dup;
		    dup++;
		    newname += fext;
		} while (File.Exists(newname));
		return newname;
	}

	/// <summary>
	/// Does nothing when graphics already exist. The highlight lowers red and blue by 80 and raises
	/// green by 40, clamped to 0..255: white (255,255,255) gives (175,255,175). The medium brush
	/// averages fore and back colors and the light one weighs back three to one: black on white
	/// gives grey 127 and grey 191.
	/// </summary>
	private void initGraphics() {
	    if (this.graph_ != null) return;
	    this.graph_ = this.CreateGraphics();
	    this.doublebuf_ = BufferedGraphicsManager.Current.Allocate(
					    this.graph_, this.DisplayRectangle);
	    Color fg = this.ForeColor;
	    this.fgbrush_ = new SolidBrush(fg);
	    Color bg = this.BackColor;
	    this.bgbrush_ = new SolidBrush(bg);
	    Color hc;
	    int r, g, b;
	    r = this.BackColor.R - 80; if (r < 0) r = 0;
	    g = this.BackColor.G + 40; if (g > 0xff) g = 0xff;
	    b = this.BackColor.B - 80; if (b < 0) b = 0;
	    hc = Color.FromArgb(r,g,b);
	    this.highbrush_ = new SolidBrush(hc);
	    Color ac = this.HeaderColor;
	    this.headerbrush_ = new SolidBrush(ac);
	    this.borderbgpen_ = new Pen(this.bgbrush_, 2);
	    this.borderfgpen_ = new Pen(this.fgbrush_, 2);
	    this.borderfgpen_.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
	    Color red = Color.Red;
	    this.strikepen_ = new Pen(red, 4);
	    this.heavybrush_ = this.fgbrush_;
	    this.mediumbrush_ = new SolidBrush(Color.FromArgb(
		(this.ForeColor.R + this.BackColor.R) / 2,
		(this.ForeColor.G + this.BackColor.G) / 2,
		(this.ForeColor.B + this.BackColor.B) / 2));
	    this.lightbrush_ = new SolidBrush(Color.FromArgb(
	    	(this.ForeColor.R + this.BackColor.R * 3) / 4,
	    	(this.ForeColor.G + this.BackColor.G * 3) / 4,
		(this.ForeColor.B + this.BackColor.B * 3) / 4));
	}
	/// <summary>
	/// Brushes and pens are disposed only when graph_ was set, because initGraphics creates them
	/// together; the buffer is disposed on its own. The next Paint rebuilds everything with the
	/// current colors, font and size.
	/// </summary>
	private void deleteGraphics() {
	    Graphics g;
	    if ((g = this.graph_) != null) {
		g.Dispose();
		this.graph_ = null;
		foreach (IDisposable d in new IDisposable[] { fgbrush_, bgbrush_, highbrush_, headerbrush_,
				borderbgpen_, borderfgpen_, strikepen_, mediumbrush_, lightbrush_ })
		    d.Dispose();
	    }
	    BufferedGraphics b;
	    if ((b = this.doublebuf_) != null) {
		b.Dispose();
		this.doublebuf_ = null;
	    }
	}

	/// <summary>
	/// The rectangle is one pixel outside the content area; the 2-px background pen erases the old
	/// border first, and the dashed foreground pen is drawn over it only while focused.
	/// </summary>
	private void paintBorder() {
	    Graphics g = this.doublebuf_.Graphics;
	    Rectangle r = this.ContentRectangle;
	    r.X--; r.Y--;
	    r.Width++; r.Height++;
	    g.DrawRectangle(this.borderbgpen_, r);
	    if (this.Focused)
		g.DrawRectangle(this.borderfgpen_, r);
	}

	/// <summary>
	/// Paints nothing before initGraphics has created the buffer; otherwise redraws the whole
	/// header and all visible rows, not just the invalid region.
	/// </summary>
	private void paint() {
	    BufferedGraphics buffer = this.doublebuf_;
	    if (buffer == null) return;
	    Graphics g = buffer.Graphics;
	    Rectangle r = this.ContentRectangle;
	    int fonth = this.Font.Height;
	    int lineh = fonth + 2;
	    // Whole rows only: a 393-px area with a 13-px font (15-px rows) shows 26.
	    int visiblerows = r.Height / lineh;

	    if (this.needsort_) {
		// Sort

		this.linedict_.Clear();
		for (int i = 0; i < this.count_; i++) {
		    ImagePickerLine lp = this.lines_[i];
		    ImageFile f = lp.file_;
		    // A bad file or a repeated path is removed by moving the last line into its slot and
		    // checking that slot again (i--); order does not matter here because the sort follows.
		    if (f.bad || this.linedict_.ContainsKey(f.fullname)) {
			this.lines_[i] = this.lines_[--this.count_];
			i--;
			this.lines_[this.count_] = null;
		    } else {
			this.linedict_[f.fullname] = lp;
		    }
		}
		int cnt = this.count_;
		if (cnt > 1) Array.Sort(this.lines_, 0, cnt, this);
		for (int i = 0; i < this.count_; i++) {
		    // index_ must match the position in lines_, since selection, key moves and scrolling
		    // all use it.
		    this.lines_[i].index_ = i;
		}
		int maxv = this.count_ - visiblerows;
		if (maxv < 0) maxv = 0;
		this.vscroll_.Maximum = maxv;
		this.needscroll_ = true;

		// Each column counts its width plus a 1-px separator; the default 150 + 300 + 130 + 240 +
		// 4 = 824 in a 287-px area gives a horizontal maximum of 537.
		int totalcolwidths = 0;
		for (int i = 0; i != this.displayOrder_.Length; i++) {
			totalcolwidths += this.displayWidths_[i] + 1;
		}
		totalcolwidths -= r.Width;
		if (totalcolwidths < 0) totalcolwidths = 0;
		this.hscroll_.Maximum = totalcolwidths;
		this.needsort_ = false;
	    }

	    // Keeps the primary at least two rows from the top and two from the bottom, clamped to
	    // 0..Maximum. With 26 visible rows, top 0 and the primary at 30, top becomes 30 - 26 + 3 =
	    // 7, so rows 31 and 32 still show below it.
	    if (this.needscroll_) {
		    ImagePickerLine selected = this.primarySelect_;
		    if (selected != null) {
			int index = selected.index_;
			int topindex = this.vscroll_.Value;
			if (topindex + 2 > index)
				topindex = index - 2;
			if (topindex + visiblerows - 3 < index)
				topindex = index - visiblerows + 3;
			if (topindex < 0)
				topindex = 0;
			if (topindex > this.vscroll_.Maximum)
				topindex = this.vscroll_.Maximum;
			this.vscroll_.Value = topindex;
		    }
		    this.needscroll_ = false;
	    }
		    
	    // Paint header
	    Rectangle upr = new Rectangle(r.X, r.Y - lineh, r.Width, lineh);
	    // The header is the one-row strip just above the content area.
	    g.FillRectangle(this.headerbrush_, upr);
	    int x = r.X - this.hscroll_.Value;
	    int rightedge = r.X + r.Width;
	    for (int col = 0; col < this.displayOrder_.Length; col++) {
		if (x >= rightedge) break;
		int propnum = this.displayOrder_[col];
		Brush headerfg = null;
		bool oppslant = false;
		int[] so = this.sortOrder_;
		// Only the first three sort keys get an arrow, darker for more significant keys; a fourth
		// key has none.
		if (so.Length >= 1 && (so[0] & ~REVERSED_FLAG) == propnum) {
			headerfg = this.heavybrush_;
			oppslant = ((so[0] & REVERSED_FLAG) != 0);
		} else if (so.Length >= 2 && (so[1] & ~REVERSED_FLAG) == propnum) {
			headerfg = this.mediumbrush_;
			oppslant = ((so[1] & REVERSED_FLAG) != 0);
		} else if (so.Length >= 3 && (so[2] & ~REVERSED_FLAG) == propnum) {
			headerfg = this.lightbrush_;
			oppslant = ((so[2] & REVERSED_FLAG) != 0);
		}
		if (headerfg != null) {
			PointF[] p = new PointF[3];
			// A reversed key gets a triangle pointing up (apex at the top); an ascending one gets
			// it pointing down.
			if (oppslant) {
				float py = fonth + upr.Y - 3;
				p[0] = new PointF(x + 2, py);
				p[1] = new PointF(x + 10, py);
				p[2] = new PointF(x + 5, upr.Y + 2);
			} else {
				float py = upr.Y + 2;
				p[0] = new PointF(x + 2, py);
				p[1] = new PointF(x + 10, py);
				p[2] = new PointF(x + 6, fonth + upr.Y - 3);
			}
			g.FillPolygon(headerfg, p);
		}
		int colwidth = this.displayWidths_[col];
		// The label starts 10 px in to leave room for the arrow.
		RectangleF propr = new RectangleF(x+10, upr.Y,
						colwidth-10, fonth);
		g.DrawString(ImageFile.get_PropertyLabel(
			this.displayOrder_[col]),
			this.Font, this.fgbrush_, propr);
		x += colwidth;
		// The 1-px separator after each column is the "+1" every width sum in this class adds.
		Rectangle sep = new Rectangle(x, upr.Y, 1, fonth);
		g.FillRectangle(this.mediumbrush_, sep);
		x++;
	    }

	    // paint columns.

	    int y = r.Y;
	    int bottomy = r.Y + r.Height;
	    // paintRow works out each row's y from its index, so this loop only counts pixels to know
	    // when the area is full.
	    for (int index = this.vscroll_.Value;
		 index < this.count_;
		 index++)
	    {
		if (y >= bottomy) break;
		this.paintRow(index);
		y += lineh;
	    }
	    // Rows that end above the bottom leave old pixels, so the rest is filled with the
	    // background.
	    if (y < bottomy) {
		Rectangle bottom = new Rectangle(r.X, y,
						 r.Width, bottomy - y);
		g.FillRectangle(this.bgbrush_, bottom);
	    }
	    this.paintBorder();
	    this.doublebuf_.Render(this.graph_);
	}

	/// <summary>
	/// Display strings are built once per line and kept in dispcache_, and values that are
	/// IDisposable are disposed after being turned to text. The primary row is drawn inverted
	/// (foreground fill, background text), secondaries on the highlight, others on the background,
	/// and marked files get a red line at half font height. Columns are clipped at the right edge
	/// and the space after the last one is filled to match.
	/// </summary>
	private void paintRow(int i) {
		ImagePickerLine lp = this.lines_[i];
		ImageFile f = lp.file_;
		if (lp.dispcache_ == null) {
			lp.dispcache_ = new String[this.displayOrder_.Length];
			for (int k = 0; k != this.displayOrder_.Length; k++) {
				IComparable o;
				o = f[this.displayOrder_[k]];
				lp.dispcache_[k] = o.ToString();
				IDisposable dd = o as IDisposable;
				if (dd != null) dd.Dispose();
			}
		}
		String disp;
		Rectangle r = this.ContentRectangle;
		int y, wid;
		int xi;
		int xl;
		int fonth;
		int height;
		int bottom;
		xi = r.X - this.hscroll_.Value;
		xl = r.X + r.Width - 1;
		fonth = this.Font.Height;
		height = fonth + 2;
		// Row offset from the top row times row height: with r.Y 17, top row 10, index 12 and
		// 15-px rows, y is 47.
		y = r.Y + (i - this.vscroll_.Value) * height;
		bottom = r.Y + r.Height;
		if (y >= 0 && y < bottom) {
		    // A partly visible last row is cut at the bottom of the area.
		    if (y + height > bottom) height = bottom - y;
		    Graphics g = this.doublebuf_.Graphics;
		    for (int m = 0; m != this.displayOrder_.Length; m++) {
			if (xi >= xl) break;
			wid = this.displayWidths_[m];
			// The column is cut to the space left before the right edge.
			if (wid + xi > xl) wid = xl - xi;
			disp = lp.dispcache_[m];
			if (lp.select_ != SelectionState.Primary) {
			    Brush bgcolor;
			    if (lp.select_ == SelectionState.Secondary) {
				bgcolor = this.highbrush_;
			    } else {
				bgcolor = this.bgbrush_;
			    }
			    Rectangle f1 = new Rectangle(xi, y, wid, height);
			    g.FillRectangle(bgcolor, f1);
			    if (lp.file_.trashed) {
				float cy = (fonth/2) + y;
				g.DrawLine(this.strikepen_,
					   xi, cy, wid+xi, cy);
			    }
			    RectangleF r1 = new RectangleF(
						xi, y, wid, fonth);
			    g.DrawString(disp, this.Font, this.fgbrush_, r1);
			} else {
			    Rectangle f1 = new Rectangle(xi, y, wid, height);
			    g.FillRectangle(this.fgbrush_, f1);
			    if (lp.file_.trashed) {
				float cy = (fonth/2) + y;
				g.DrawLine(this.strikepen_,
					   xi, cy, wid+xi, cy);
			    }
			    RectangleF r1 = new RectangleF(
						xi, y, wid, fonth);
			    g.DrawString(disp, this.Font, this.bgbrush_, r1);
			}
			xi += wid;
			// At exactly the right edge no separator is drawn, so nothing spills past it.
			if (xi == xl) break;
			Rectangle f2 = new Rectangle(xi, y, 1, height);
			g.FillRectangle(this.mediumbrush_, f2);
			xi++;
		    }
		    if (xi < xl) {
			if (lp.select_ == SelectionState.Primary) {
			    Rectangle f3 = new Rectangle(xi, y,
							 xl - xi, height);
			    g.FillRectangle(this.fgbrush_, f3); 
			} else {
			    Rectangle f4 = new Rectangle(xi, y,
							 xl - xi, height);
			    Brush bgcolor;
			    if (lp.select_ == SelectionState.Secondary) {
				bgcolor = this.highbrush_;
			    } else {
				bgcolor = this.bgbrush_;
			    }
			    g.FillRectangle(bgcolor, f4);
			}
		    }
		}
	}

	/// <summary>
	/// Walks the chain resetting each line's state and link; SelectionChanged is not raised.
	/// </summary>
	private void clearSelections() {
		ImagePickerLine lp = this.primarySelect_;
		if (lp != null) {
			do {
				ImagePickerLine next = lp.next_;
				lp.next_ = null;
				lp.select_ = SelectionState.None;
				lp = next;
			} while (lp != null);
			this.primarySelect_ = null;
		}
	}

	/// <summary>
	/// Counts the chain, then fills an array of that size, primary first.
	/// </summary>
	private ImagePickerLine[] getAllSelections() {
		ImagePickerLine first = this.primarySelect_;
		ImagePickerLine p;
		int i = 0;
		int j;
		ImagePickerLine[] lines;
		for (p = first; p != null; p = p.next_) i++;
		lines = new ImagePickerLine[i];
		for (j = 0, p = first; p != null; p = p.next_) lines[j++] = p;
		return lines;
	}

	/// <summary>
	/// No-op when the line is already primary. A secondary is first unlinked from the chain, then
	/// the old primary is demoted and the line pushed at the head, so the chain runs from newest to
	/// oldest. The handler and title update run only when a handler is set.
	/// </summary>
	private void primarySelection(ImagePickerLine l) {
		if (l.select_ != SelectionState.Primary) {
		    if (l.select_ == SelectionState.Secondary) {
		    	ImagePickerLine prev;
		    	for (prev = this.primarySelect_;
			     prev != null;
			     prev = prev.next_)
		    	{
				if (prev.next_ == l) prev.next_ = l.next_;
		        }
		    }
		    ImagePickerLine oldPrimary = this.primarySelect_;
		    if (oldPrimary != null) {
		        oldPrimary.select_ = SelectionState.Secondary;
		        l.next_ = this.primarySelect_;
		    } else {
		        l.next_ = null;
		    }
		    this.primarySelect_ = l;
		    l.select_ = SelectionState.Primary;
		    SelectionChangedEventHandler handler;
		    handler = this.selectionChanged_;
		    if (handler != null) {
			handler(this);
			this.UpdateFormTitle();
		    }
		}
	}

	/// <summary>
	/// False when the column already shows. Otherwise the new column goes in at the left with width
	/// 100 and the others shift right one place; random mode is dropped and every line's caches are
	/// cleared.
	/// </summary>
	private bool includeColumn(int propnum) {
	    int insertAt;
	    int i;
	    int[] no, wo;
	    int[] p;
	    int j;
	    for (p = this.displayOrder_, j = p.Length, i = 0; i < j; i++) {
		if (p[i] == propnum) return false;
	    }
	    int k = j + 1;
	    no = new int[k];
	    wo = new int[k];
	    // Copies from the end so each entry lands one index higher.
	    for (i = j - 1, insertAt = i + 1; i >= 0; i--, insertAt--) {
		no[insertAt] = this.displayOrder_[i];
		wo[insertAt] = this.displayWidths_[i];
	    }
	    no[0] = propnum;
	    wo[0] = 100;
	    this.displayOrder_ = no;
	    this.displayWidths_ = wo;
	    this.FixPickerChecks();
	    this.needsort_ = true;
	    this.randomized_ = false;
	    for (i = 0; i < this.count_; i++) {
		ImagePickerLine l = this.lines_[i];
		l.dispcache_ = null;
		l.sortcache_ = null;
	    }
	    return true;
	}

	/// <summary>
	/// Rebuilds both arrays one shorter without the column, e.g. {Name, Directory, Length} less
	/// Directory gives {Name, Length}; the return inside the outer loop ends it after the first
	/// match. Returns false when the column is not shown.
	/// </summary>
	private bool excludeColumn(int propnum) {
	    int i, j;
	    int[] no, wo;
	    int[] p;
	    ImagePickerLine l;
	    for (p = this.displayOrder_, j = p.Length, i = 0; i < j; i++) {
		if (p[i] != propnum) continue;
		int k = j - 1;
		no = new int[k];
		wo = new int[k];
		for (i = 0; i < j; i++) {
		    int prop = this.displayOrder_[i];
		    if (prop == propnum) break;
		    no[i] = prop;
		    wo[i] = this.displayWidths_[i];
		}
		for (i++; i < j; i++) {
		    no[i-1] = this.displayOrder_[i];
		    wo[i-1] = this.displayWidths_[i];
		}
		this.displayOrder_ = no;
		this.displayWidths_ = wo;
		this.FixPickerChecks();
		this.needsort_ = true;
		this.randomized_ = false;
		for (i = 0; i < this.count_; i++) {
		    l = this.lines_[i];
		    l.dispcache_ = null;
		    l.sortcache_ = null;
		}
		return true;
	    }
	    return false;
	}

	#region Mouse Events
	
	/// <summary>
	/// With no button action the move only updates the cursor; otherwise the drag goes to the
	/// handler for the current mode.
	/// </summary>
	private void ImagePicker_MouseMove(Object sender, MouseEventArgs e) {
	    switch (this.mousemode_) {
	    case PickerMouseMode.None:
		continuePreview(e.X, e.Y);
		break;
	    case PickerMouseMode.Column:
		continueMoveDivider(e.X, e.Y);
		break;
	    case PickerMouseMode.MoveColumn:
		continueMoveColumn(e.X, e.Y);
		break;
	    case PickerMouseMode.Select1:
	    case PickerMouseMode.Select2:
		continueSelect(e.X, e.Y);
		break;
	    }
	}

	/// <summary>
	/// After the matching finish step the mode always returns to None and the cursor is set for
	/// where the mouse now is.
	/// </summary>
	private void ImagePicker_MouseUp(Object sender, MouseEventArgs e) {
	    switch (this.mousemode_) {
	    case PickerMouseMode.Select1:
		endSelect(e.X, e.Y);
		break;
	    case PickerMouseMode.Column:
		endMoveDivider(e.X, e.Y);
		break;
	    case PickerMouseMode.MoveColumn:
		endMoveColumn(e.X, e.Y);
		break;
	    case PickerMouseMode.Select2:
		endSelect(e.X, e.Y);
		break;
	    }
	    this.mousemode_ = PickerMouseMode.None;
	    this.continuePreview(e.X, e.Y);
	}

	#endregion Mouse Events
	#region Scroll Events

	/// <summary>
	/// Graphics may not exist yet when a scroll comes first; paint reads the bar's Value as the top
	/// row or horizontal offset.
	/// </summary>
	private void vscroll_Scroll(Object sender, ScrollEventArgs e) {
	    this.initGraphics();
	    this.paint();
	}
	private void hscroll_Scroll(Object sender, ScrollEventArgs e) {
	    this.initGraphics();
	    this.paint();
	}
	
	#endregion Scroll Events
	#region Events

	/// <summary>
	/// Nothing is drawn while disabled or hidden; in design mode only the content area within the
	/// clip is filled with the background.
	/// </summary>
	private void ImagePicker_Paint(Object sender, PaintEventArgs e) {
	    if (this.Enabled && this.Visible) {
		this.initGraphics();
		if (this.DesignMode) {
	            Rectangle content = this.ContentRectangle;
		    Rectangle clip = e.ClipRectangle;
		    Rectangle intersect = Rectangle.Intersect(content, clip);
		    this.graph_.FillRectangle(
			    this.bgbrush_, intersect);
		} else {
		    this.paint();
		}
	    }
	}

	/// <summary>
	/// The buffer was sized to the old display rectangle, so it is dropped, and the layout pass
	/// recomputes both scroll ranges.
	/// </summary>
	private void ImagePicker_Resize(Object sender, EventArgs e) {
		this.deleteGraphics();
		this.needsort_ = true;
		this.Invalidate();
	}

	/// <summary>
	/// Only the border is redrawn on focus changes; the rows stay as they are.
	/// </summary>
	private void ImagePicker_Enter(Object sender, EventArgs e) {
		if (this.graph_ != null) {
		    this.borderfgpen_.DashStyle =
				    System.Drawing.Drawing2D.DashStyle.Dash;
		    this.paintBorder();
		    this.doublebuf_.Render(this.graph_);
		}
	}
	private void ImagePicker_Leave(Object sender, EventArgs e) {
		if (this.graph_ != null) {
		    this.borderfgpen_.DashStyle =
				    System.Drawing.Drawing2D.DashStyle.Dot;
		    this.paintBorder();
		    this.doublebuf_.Render(this.graph_);
		}
	}

	/// <summary>
	/// Checked shows the column's current state, so a click toggles it; paint runs only when a
	/// column was actually added or removed.
	/// </summary>
	private void columnmenu_Click(Object sender, EventArgs e) {
		ToolStripMenuItem m = (ToolStripMenuItem) sender;
		if (m.Checked) {
			if (this.excludeColumn(ImageFile.get_PropertyNumber(m.Text)))
				this.paint();
		} else {
			if (this.includeColumn(ImageFile.get_PropertyNumber(m.Text)))
				this.paint();
		}
	}

	/// <summary>
	/// Enter applies the text to the lines captured in the box's Tag when it opened, not to the
	/// current selection. Escape discards it. Both remove and dispose the box, clear usertext_ so
	/// another edit can open, and give focus back to the picker.
	/// </summary>
	private void usertext_KeyPress(Object sender, KeyPressEventArgs e) {
		if (e.KeyChar == '\n' || e.KeyChar == '\r') {
		    TextBox usertext = this.usertext_;
		    if (usertext != null) {
			PropertyTextTag tag = (PropertyTextTag) usertext.Tag;
			String text = this.usertext_.Text;
			this.updatePropertyOn(tag.selected_, tag.propnum_, text);
			this.Controls.Remove(usertext);
			TextBox t;
			if ((t = this.usertext_) != null) t.Dispose();
			this.usertext_ = null;
			e.Handled = true;
			this.Focus();
		    }
		}
		if (e.KeyChar == '\u001b') {
		    TextBox usertext = this.usertext_;
		    if (usertext != null) {
			this.Controls.Remove(usertext);
			TextBox t;
			if ((t = this.usertext_) != null) t.Dispose();
			this.usertext_ = null;
			e.Handled = true;
			this.Focus();
		    }
		}
	}

	/// <summary>
	/// Select2 means the drag was started by this control in continueSelect, so a drop of its own
	/// files onto itself is refused.
	/// </summary>
	private void ImagePicker_DragDrop(Object sender, DragEventArgs e) {
		if (this.mousemode_ == PickerMouseMode.Select2) {
			e.Effect = DragDropEffects.None;
			return;
		}
		this.DragDropImpl(e);
	}
	private void ImagePicker_DragEnter(Object sender, DragEventArgs e) {
		if (this.mousemode_ == PickerMouseMode.Select2) {
			e.Effect = DragDropEffects.None;
			return;
		}
		DragOverImpl(e);
	}
	private void ImagePicker_DragLeave(Object sender, EventArgs e) {

	}
	private void ImagePicker_DragOver(Object sender, DragEventArgs e) {
		if (this.mousemode_ == PickerMouseMode.Select2) {
			e.Effect = DragDropEffects.None;
			return;
		}
		DragOverImpl(e);
	}

	/// <summary>
	/// The working directory becomes the parent of the first chosen file; every chosen file is then
	/// added and selected.
	/// </summary>
	private void pickfilemen_Click(Object sender, EventArgs e) {
		OpenFileDialog fd;
		fd = new OpenFileDialog();
		fd.Filter = ImageFile.GetFileNameFilter();
		fd.Multiselect = true;
		fd.CheckFileExists = true;
		fd.InitialDirectory = ImageViewer.WorkingDirectory;
		if (fd.ShowDialog() == DialogResult.OK) {
			if (fd.FileNames.Length > 0) {
			    DirectoryInfo parent;
			    parent = Directory.GetParent(fd.FileNames[0]);
			    ImageViewer.WorkingDirectory = parent.FullName;
			}
			for (int i = 0; i != fd.FileNames.Length; i++) {
			    this.ScanFile(fd.FileNames[i]);
			}
		}
	}

	/// <summary>
	/// Adds the files directly in the chosen folder and remembers it as the working directory.
	/// </summary>
	private void pickdirmen_Click(Object sender, EventArgs e) {
		FolderBrowserDialog fd;
		fd = new FolderBrowserDialog();
		fd.Description = "Choose a directory to search:";
		fd.ShowNewFolderButton = false;
		fd.RootFolder = Environment.SpecialFolder.MyComputer;
		fd.SelectedPath = ImageViewer.WorkingDirectory;
		if (fd.ShowDialog() == DialogResult.OK) {
			ImageViewer.WorkingDirectory = fd.SelectedPath;
			this.ScanDirectory(fd.SelectedPath);
		}
	}

	private void printselectedmen_Click(Object sender, EventArgs e) {
		this.PrintSelected();
	}
	private void unpickfilesmen_Click(Object sender, EventArgs e) {
		this.UnpickFiles();
	}
	private void purgedelmen_Click(Object sender, EventArgs e) {
		this.PurgeDeleted();
	}

	private void undeletemen_Click(Object sender, EventArgs e) {
		this.UndeleteDeleted();
	}

	private void randomizemen_Click(Object sender, EventArgs e) {
		this.Randomize();
	}

	#endregion Events

	/// <summary>
	/// Inside the content area a press selects. In the header, cx is each column's right edge
	/// including its separator: within 4 px of an edge gives Column (resize that column), else the
	/// first column whose edge passes x gives MoveColumn. With cr.X 22, no scroll and a first width
	/// of 150 the edge is at 173: x 170 resizes column 0, x 100 moves it. Anything else is Outside.
	/// </summary>
	unsafe private PickerMouseMode determineMouseMode(int x, int y,
							  int* column)
	{
		Rectangle cr = this.ContentRectangle;
		if (cr.Contains(x, y))
			return PickerMouseMode.Select1;
		int celly = this.Font.Height;
		Rectangle header;
		header = new Rectangle(cr.X, cr.Y - celly - 2,
						cr.Width, celly + 2);
		if (header.Contains(x, y)) {
			int cx, i;
			int diff;
			cx = cr.X - this.hscroll_.Value;
			int maxwid = cr.X + cr.Width;
			for (i = 0; i != this.displayOrder_.Length; i++) {
			    if (cx > maxwid) break;
			    cx += displayWidths_[i] + 1;
			    diff = x - cx;
			    if (diff > -5 && diff < 5) {
				*column = i;
				return PickerMouseMode.Column;
			    }
			    if (cx > x) {
				*column = i;
				return PickerMouseMode.MoveColumn;
			    }
			}
		}
		return PickerMouseMode.Outside;
	}

	/// <summary>
	/// The row under y is the top row plus whole rows down; rows past the end are ignored. Shift
	/// with a primary walks from the primary toward the clicked row, making each the primary in
	/// turn with the handler held back and raised once: primary 3 and a click on 6 select 4, 5, 6
	/// with 6 primary. Control alone adds to the selection; any other modifier mix replaces it.
	/// </summary>
	private void startSelect(int x, int y) {
		Rectangle r = this.ContentRectangle;
		if (!r.Contains(x, y)) return;
		int lineh;
		lineh = this.Font.Height + 2;
		int i = this.vscroll_.Value + (y - r.Y) / lineh;
		if (i < 0 || i >= this.count_) return;
		Keys modifier;
		int j;
		modifier = Control.ModifierKeys;
		ImagePickerLine primary;
		if (modifier == Keys.Shift && 
		    (primary = this.primarySelect_) != null)
		{
		    int primaryIndex = primary.index_;
		    SelectionChangedEventHandler handler;
		    handler = this.selectionChanged_;
		    this.selectionChanged_ = null;
		    if (primaryIndex < i) {
			for (j = primaryIndex + 1; j <= i; j++)
			    this.primarySelection(this.lines_[j]);
		    } else
		    if (primaryIndex > i) {
			for (j = primaryIndex - 1; j >= i; j--)
			    this.primarySelection(this.lines_[j]);
		    }
		    this.selectionChanged_ = handler;
		    if (handler != null) handler(this);
		} else {
		    if (modifier != Keys.Control)
			this.clearSelections();
		    this.primarySelection(this.lines_[i]);
		}
		this.paint();
	}

	/// <summary>
	/// Both the horizontal and the vertical distance must reach the system drag size. The selected
	/// full paths then go out as a file drop allowing Copy or Link; DoDragDrop blocks until the
	/// drop ends, during which Select2 refuses drops onto this control.
	/// </summary>
	private void continueSelect(int x, int y) {
	    if (this.mousemode_ != PickerMouseMode.Select1) return;
	    Size dragsize = SystemInformation.DragSize;
	    int distance;
	    distance = x - this.mousestartx_;
	    if (distance < 0) distance = -distance;
	    if (distance < dragsize.Width) return;
	    distance = y - this.mousestarty_;
	    if (distance < 0) distance = -distance;
	    if (distance < dragsize.Height) return;
	    ImagePickerLine[] selections = this.getAllSelections();
	    if (selections.Length != 0) {
		this.mousemode_ = PickerMouseMode.Select2;
		int i;
		String[] names;
		int j;
		j = selections.Length;
		names = new String[j];
		for (i = 0; i != selections.Length; i++) {
			names[i] = selections[i].file_.fullname;
		}
		DataObject data = new DataObject(DataFormats.FileDrop, names);
		const DragDropEffects effects = DragDropEffects.Copy
					 | DragDropEffects.Link;
		this.DoDragDrop(data, effects);
		this.mousemode_ = PickerMouseMode.None;
		this.continuePreview(x, y);
	    }
	}

	private void endSelect(int x, int y) {
	}

	/// <summary>
	/// Only remembers the column; the width changes as the mouse moves.
	/// </summary>
	private void startMoveDivider(int x, int y, int column) {
		this.mousecolumn_ = column;
	}

	/// <summary>
	/// x is held inside the content area, the column's left edge is found by summing earlier
	/// widths, and the width is x minus that edge, never below 12. Column 1 after a 150-px column 0
	/// starts at 22 + 151 = 173, so x 300 gives 127.
	/// </summary>
	private void continueMoveDivider(int x, int y) {
		Rectangle r = this.ContentRectangle;
		if (x < r.Left) {
			x = r.Left;
		} else if (x > r.Right - 1) {
			x = r.Right - 1;
		}
		int startpos = r.X - this.hscroll_.Value;
		int i;
		int column = this.mousecolumn_;
		for (i = 0; i < column; i++) {
			startpos += this.displayWidths_[i] + 1;
		}
		int wid = x - startpos;
		if (wid < 12) wid = 12;
		int[] widths = this.displayWidths_;
		if (widths[column] == wid) return;
		widths[column] = wid;

		this.paint();
	}

	private void endMoveDivider(int x, int y) {
	}

	private void startMoveColumn(int x, int y, int column) {
		this.mousecolumn_ = column;
	}

	/// <summary>
	/// Any button takes focus, but only the left one starts an action; a press outside every zone
	/// leaves the mode at None.
	/// </summary>
	unsafe private void ImagePicker_MouseDown(Object sender, MouseEventArgs e) {
		this.Focus();
		if (e.Button != MouseButtons.Left) return;
		int column = 0;
		this.mousemode_ = this.determineMouseMode(e.X, e.Y, &column);
		this.mousestartx_ = e.X;
		this.mousestarty_ = e.Y;
		switch (this.mousemode_) {
		case PickerMouseMode.Select1:
			this.startSelect(e.X, e.Y);
			break;
		case PickerMouseMode.Column:
			this.startMoveDivider(e.X, e.Y, column);
			break;
		case PickerMouseMode.MoveColumn:
			this.startMoveColumn(e.X, e.Y, column);
			break;
		default:
			this.mousemode_ = PickerMouseMode.None;
			break;
		}
	}

	// Show by the cursor what a press at (x, y) would do.
	unsafe private void continuePreview(int x, int y) {
		int column = 0;
		// Selecting and Outside both show the arrow.
		switch (this.determineMouseMode(x, y, &column)) {
		case PickerMouseMode.Column:
			this.Cursor = Cursors.VSplit;
			break;
		case PickerMouseMode.MoveColumn:
			this.Cursor = Cursors.Hand;
			break;
		default:
			this.Cursor = Cursors.Arrow;
			break;
		}
	}

	// Move the dragged column to the header position under x.
	unsafe private void continueMoveColumn(int x, int y) {
		// The header row is probed at cr.Y - 1 whatever y is, so dragging above or below the
		// header still moves the column. The columns between the old and new place shift one step
		// toward the old place: [A, B, C, D] with A dragged to index 2 gives [B, C, A, D]. Only
		// display caches are cleared, since the sort keys are unchanged.
		int column = this.mousecolumn_;
		Rectangle cr = this.ContentRectangle;
		if (this.determineMouseMode(x, cr.Y - 1, &column) != PickerMouseMode.MoveColumn ||
		    column == this.mousecolumn_) return;
		int from = this.mousecolumn_;
		int prop = this.displayOrder_[from], wid = this.displayWidths_[from];
		int step = column > from ? 1 : -1;
		for (int i = from; i != column; i += step) {
			this.displayOrder_[i] = this.displayOrder_[i + step];
			this.displayWidths_[i] = this.displayWidths_[i + step];
		}
		this.displayOrder_[column] = prop;
		this.displayWidths_[column] = wid;
		this.mousecolumn_ = column;
		for (int i = 0; i < this.count_; i++) {
			this.lines_[i].dispcache_ = null;
		}
		this.paint();
	}

	// A click on a header (no drag) sorts by its column; again, the reverse.
	private void endMoveColumn(int x, int y) {
		// Horizontal movement of at least the drag width counts as a move, not a click. Clicking
		// the current first key flips its direction unless random mode is on; another column
		// becomes the first key with the old keys following in order, without repeats, up to four
		// in all: {Directory, Name} clicked on Length gives {Length, Directory, Name}.
		int dx = x - this.mousestartx_;
		if (dx <= -SystemInformation.DragSize.Width || dx >= SystemInformation.DragSize.Width) {
			this.continueMoveColumn(x, y);
			return;
		}
		int propnum = this.displayOrder_[this.mousecolumn_];
		int[] so = this.sortOrder_;
		if (!this.randomized_ && so.Length > 0 && (so[0] & ~REVERSED_FLAG) == propnum) {
			so[0] ^= REVERSED_FLAG;
		} else {
			List<int> order = new List<int>();
			order.Add(propnum);
			foreach (int s in so) {
				if ((s & ~REVERSED_FLAG) != propnum && order.Count < 4) order.Add(s);
			}
			this.sortOrder_ = order.ToArray();
		}
		this.randomized_ = false;
		this.needsort_ = true;
		for (int i = 0; i < this.count_; i++) {
			this.lines_[i].sortcache_ = null;
		}
		this.paint();
	}

	/// <summary>
	/// Collects up to four lines above the primary whose files are not marked, nearest first, and
	/// preloads all but the nearest, farthest first. Shift keeps and extends the selection;
	/// otherwise the nearest becomes the only selection. At the top, or with only marked files
	/// above, nothing happens.
	/// </summary>
	private void keyUp() {
		ImagePickerLine[] prefetch = new ImagePickerLine[4];
		ImagePickerLine primary = this.primarySelect_;
		if (primary == null) return;
		int fetch = 0;
		int i = primary.index_ - 1;
		if (i >= 0) {
			do {
				ImagePickerLine l;
				l = this.lines_[i];
				ImageFile f = l.file_;
				if (!f.trashed) {
				    prefetch[fetch++] = l;
				    if (fetch == 4) break;
				}
				if (--i < 0) break;
			} while (true);
		}

		for (i = fetch - 1; i > 0; i--) {
			imageData_.PreloadFile(prefetch[i].file_);
		}
		if (fetch > 0) {
			this.needscroll_ = true;
			if (Control.ModifierKeys != Keys.Shift)
				this.clearSelections();
			this.primarySelection(prefetch[0]);
			this.paint();
		}
	}
	
	/// <summary>
	/// Delete toggles the mark on each selected file, asking first when more than ten are selected.
	/// If any file was unmarked the selection stays put: with three selected of which one was
	/// marked, two are marked, that one is unmarked, and no move follows. Otherwise, and for Space
	/// and Down, it moves like keyUp but downward.
	/// </summary>
	private void keyDown(bool isdelete) {
		int i, j;
		if (this.primarySelect_ == null) return;
		if (isdelete) {
			ImagePickerLine[] selection;
			selection = this.getAllSelections();
			int selcount = selection.Length;
			if (selcount > 10) {
				if (MessageBox.Show("Are you sure you want to " +
						    "mark " + selcount +
						    " files for deletion?",
					"Mark for Delete Confirmation",
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Warning,
					MessageBoxDefaultButton.Button2)
					!= DialogResult.OK) return;
			}
			bool undelete = false;
			for (i = 0; i != selcount; i++) {
				ImageFile f = selection[i].file_;
				if (!f.trashed) {
					f.trashed = true;
				} else {
					f.trashed = false;
					undelete = true;
				}
				if (ImageFile.updateHandler_ != null) {
				    ImageFile.updateHandler_.UpdateNotify(
							    f, false);
				}
			}
			// Unmarking returns without a repaint; the updateHandler_ notices above are the only
			// signal.
			if (undelete) return;
		}


		ImagePickerLine[] prefetch = new ImagePickerLine[4];
		int fetch = 0;
		i = this.primarySelect_.index_ + 1;
		if (i < this.count_) {
			do {
				ImagePickerLine l;
				l = this.lines_[i];
				if (!l.file_.trashed) {
					prefetch[fetch++] = l;
					if (fetch == 4) break;
				}
				if (++i >= this.count_) break;
			} while (true);
		}

		for (j = fetch - 1; j > 0; j--) {
			imageData_.PreloadFile(prefetch[j].file_);
		}
		if (fetch > 0) {
			this.needscroll_ = true;
			if (Control.ModifierKeys != Keys.Shift)
				this.clearSelections();
			this.primarySelection(prefetch[0]);
			this.paint();
		} else if (isdelete) {
			this.paint();
		}
	}

	/// <summary>
	/// Needs a primary and no open editor. The column is added on the left when missing. The 200-px
	/// box goes at the column's left edge, held inside the area, on the primary's row held inside
	/// the area: primary 12, top row 10 and 15-px rows give r.Y + 30. It starts with the primary's
	/// value and keeps the current selection in its Tag.
	/// </summary>
	private void keySetProp(int propnum) {
	    if (this.usertext_ != null || this.primarySelect_ == null) return;
	    if (this.includeColumn(propnum)) this.paint();
	    Rectangle r = this.ContentRectangle;
	    int x = r.X - this.hscroll_.Value;
	    int i;
	    int[] order;
	    for (i = 0, order = this.displayOrder_; i < order.Length; i++) {
	    	if (order[i] == propnum) break;
	    	x += this.displayWidths_[i] + 1;
	    }
	    if (x < r.Left) x = r.Left;
	    if (x > r.Right - 200) x = r.Right - 200;
	    int celly = this.Font.Height + 2;
	    int liney = ((this.primarySelect_.index_ - this.vscroll_.Value) *
			  celly);
	    int y = r.Y + liney;
	    if (y < r.Top) y = r.Top;
	    int maxy = r.Bottom - celly;
	    if (y > maxy) y = maxy;
	    this.usertext_ = new TextBox();
	    this.usertext_.Location = new Point(x, y - 3);
	    this.usertext_.Font = this.Font;
	    this.usertext_.Size = new Size(200, celly + 2);
	    ImageFile file = this.primarySelect_.file_;
	    this.usertext_.Text = file[propnum].ToString();
	    this.usertext_.KeyPress += new KeyPressEventHandler(
	    				this.usertext_KeyPress);
	    this.usertext_.Tag = new PropertyTextTag(
					this.getAllSelections(), propnum);
	    this.Controls.Add(this.usertext_);
	    this.usertext_.Focus();
	}

	/// <summary>
	/// Needs a primary and no open editor. Lines are paired with their grouping times, sorted by
	/// time, and from the primary the range grows both ways while neighbouring gaps stay within the
	/// threshold. With times 0, 20, 45 and 120 s, a 30-s threshold and the primary at 20 s, the
	/// first three join and the 75-s gap stops it. The others become secondaries behind the
	/// primary; SelectionChanged is not raised.
	/// </summary>
	private void keySelectGroup() {
	    if (this.usertext_ != null || this.primarySelect_ == null) return;
	    int cnt = this.count_;
	    int cnt2 = 0;
	    ImagePickerTimeLine[] tline = new ImagePickerTimeLine[cnt];
	    for (int i = 0; i < cnt; i++) {
		ImagePickerLine l = this.lines_[i];
		ImagePickerTimeLine t = new ImagePickerTimeLine();
		t.line_ = l;
		t.time_ = l.file_.GetGroupingTime();
		tline[cnt2++] = t;
	    }
	    
	    Array.Sort(tline, 0, cnt2);
	    ImagePickerLine primary = this.primarySelect_;
	    int first;
	    for (first = 0; first < cnt2; first++) {
		if (tline[first].line_ == primary) break;
	    }
	    if (first == cnt2) return;
	    
	    int last = first;
	    TimeSpan threshold = new TimeSpan(0, 0, groupThreshold_);
	    while (first > 0) {
		TimeSpan gap = tline[first].time_ - tline[first-1].time_;
		if (gap > threshold) break;
		first--;
	    }
	    while (last + 1 < cnt2) {
		TimeSpan gap = tline[last+1].time_ - tline[last].time_;
		if (gap > threshold) break;
		last++;
	    }
	    this.clearSelections();
	    ImagePickerLine next = null;
	    for (int i = first; i <= last; i++) {
		ImagePickerLine l;
		l = tline[i].line_;
		if (l == primary) continue;
		l.select_ = SelectionState.Secondary;
		l.next_ = next;
		next = l;
	    }
	    primary.select_ = SelectionState.Primary;
	    primary.next_ = next;
	    this.primarySelect_ = primary;
	    this.paint();
	}

    }

    // A file and its content's hash (kept in the record): equal content compares equal.
    class DuplicateFinder : IComparable
    {
	public ImageFile f_;

	/// <summary>
	/// The hash is computed only when the record has none and is stored on it, so later
	/// DeleteDuplicates calls reuse it; a read error leaves it null. The text is the digest's bytes
	/// as hyphen-separated hex.
	/// </summary>
	public DuplicateFinder(ImageFile f) {
	    f_ = f;
	    if (f.hash != null) return;
	    try {
		using (MD5 md5 = MD5.Create())
		using (FileStream s = File.OpenRead(f.fullname)) {
		    f.hash = BitConverter.ToString(md5.ComputeHash(s));
		}
	    } catch (SystemException) {
	    }
	}

	// A file that cannot be read equals no other.
	public int CompareTo(object o) {
	    // Unhashed files sort before hashed ones and among themselves by path, ordinal; two
	    // different paths never compare equal.
	    ImageFile f = ((DuplicateFinder) o).f_;
	    if (f_.hash == null && f.hash == null)
		return String.CompareOrdinal(f_.fullname, f.fullname);
	    if (f_.hash == null || f.hash == null)
		return (f_.hash == null) ? -1 : 1;
	    return String.CompareOrdinal(f_.hash, f.hash);
	}

	/// <summary>
	/// One point for a crop and one for each non-empty user tag of the five, so 0 to 6.
	/// </summary>
	private int Marks() {
	    int n = f_.cropSpecified ? 1 : 0;
	    for (int i = 0; i < 5; i++) {
		if (f_.get_UserTag(i).Length != 0) n++;
	    }
	    return n;
	}

	// The copy to keep: the one with more user tags and crop, else the
	// older, else the shorter name (ChooseNewFileName's copies add "_n").
	public bool IsBetterThan(DuplicateFinder o) {
	    // With equal marks and write times, "a.jpg" beats "a_1.jpg" by length; the final ordinal
	    // path comparison decides any two different paths.
	    ImageFile f = o.f_;
	    if (Marks() != o.Marks()) return Marks() > o.Marks();
	    if (f_.writetime != f.writetime) return f_.writetime < f.writetime;
	    if (f_.fullname.Length != f.fullname.Length)
		return f_.fullname.Length < f.fullname.Length;
	    return String.CompareOrdinal(f_.fullname, f.fullname) < 0;
	}
    }

    // A line and the time its picture was taken, in time order.
    class ImagePickerTimeLine : IComparable
    {
	public ImagePickerLine line_;
	public DateTime time_;

	/// <summary>
	/// Only the time is compared; Array.Sort is not stable, so lines with equal times may end up in
	/// either order.
	/// </summary>
	public int CompareTo(object o) {
	    return time_.CompareTo(((ImagePickerTimeLine) o).time_);
	}
    }

    // What the user text box edits: the property on the lines selected when it opened.
    class PropertyTextTag
    {
	public ImagePickerLine[] selected_;
	public int propnum_;

	public PropertyTextTag(ImagePickerLine[] selected, int propnum) {
	    selected_ = selected;
	    propnum_ = propnum;
	}
    }
}
