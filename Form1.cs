/*
 * Builds the main window of an image program, a menu strip with a row of picture buttons under it,
 * and sends menu, keyboard and drag-drop commands to the current image viewer or image picker.
 * Viewers and pickers live in arrays ordered by most recent focus, and element 0 is the current
 * one: focus moves an entry to the front, and closing removes it and closes the gap. Only one
 * mouse tool is active at a time, held in ImageViewer.GlobalMouseTool; choosing another closes the
 * old tool's window and updates the Mouse menu's check marks and shortcuts. Program state is
 * loaded from an XML file in the start directory when the form loads and saved when it closes. It
 * is also saved every 300 seconds by a thread-pool timer whose callback is passed back to the UI
 * thread. Key presses reach the menu items through Form1_KeyCommand, which compares the modifier
 * keys plus the key with each top-level item and each item one level below it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;


namespace light
{
    internal partial class Form1 : MainForm, ImageFileUpdateHandler
    {
	// State
	public static string statefilename = "neglight.xml";
	/// <summary>
	/// Set in the constructor to the instance being built. It is static so code outside the form
	/// can reach the form.
	/// </summary>
	public static Form1 mainform = null;

	/// <summary>
	/// Created first in the constructor, and its appicon_ico becomes the window icon.
	/// makeQuickButtons takes its images from Turds.instance_ rather than from this field.
	/// </summary>
	public Turds turds_;

	/// <summary>
	/// Recorded by LoadState() while the form loads, before any state file is read. Every save
	/// changes to this directory before writing statefilename.
	/// </summary>
	protected string startDirectory_ ;

	/// <summary>
	/// The one database passed to every picker, viewer and data-using tool this form creates.
	/// Cleanup disposes it and sets it to null.
	/// </summary>
	public ImageDatabase imageData_;
	/// <summary>
	/// Most recently focused picker first, so index 0 is the current picker. createPicker grows the
	/// array, ImagePicker_GotFocus reorders it and ImagePicker_Closed shrinks it. It starts empty,
	/// not null.
	/// </summary>
	protected ImagePicker[] pickers_;

	/// <summary>
	/// Most recently focused viewer first, so index 0 is the current viewer. It is grown by
	/// createViewer, reordered by ImageViewer_GotFocus and shrunk by ImageViewer_Closed. It starts
	/// empty, not null.
	/// </summary>
	protected ImageViewer[] viewers_;
	/// <summary>
	/// When true and a viewer exists, opening a file, a test image or a new image loads it into the
	/// current viewer instead of making another viewer. The constructor sets it to true.
	/// </summary>
	public bool reuseViewer_;
	public bool resetProps_;
	/// <summary>
	/// The auto-save timer. Its callback runs on a thread-pool thread, not the UI thread.
	/// </summary>
	protected System.Threading.Timer timer_;

	protected delegate void SaveStateInvokeEvent(object o);
	/// <summary>
	/// Timer callback for auto-save. On a thread-pool thread it posts itself to the UI thread with
	/// BeginInvoke, which does not wait, and returns. On the UI thread it saves statefilename
	/// relative to startDirectory_. If the user's current directory has moved, it switches to the
	/// start directory and back around the save. Example: started in C:\app and now in D:\pics, it
	/// sets C:\app, writes neglight.xml there, then sets D:\pics again.
	/// </summary>
	protected void SaveStateInvoke(object o)
	    {
		if (InvokeRequired)
		    {
			this.BeginInvoke(new SaveStateInvokeEvent(SaveStateInvoke), new object[] { o });
		    }
		else
		    {
			string dir = Directory.GetCurrentDirectory();
			// No directory switch is needed when the process is still in the start directory.
			if (String.Equals(dir, startDirectory_))
			    {
				SaveState(statefilename);
			    }
			else
			    {
				Directory.SetCurrentDirectory(startDirectory_);
				SaveState(statefilename);
				Directory.SetCurrentDirectory(dir);
			    }
		    }
	    }

	protected MenuStrip menuStrip_;
	/// <summary>
	/// The Bookmarks menu. Item 0 is "Add Bookmark", and every item after it is a bookmark whose
	/// Tag holds the full file path. GetBookmarks depends on this layout.
	/// </summary>
	protected MyMenuItem bookmarkToolStripMenuItem_;

	/// <summary>
	/// The size-mode items of the Resize menu, in menu order. Grow and Shrink, at positions 12 and
	/// 13, are left out, and "Custom" at position 14 is the last entry.
	/// </summary>
	protected MyMenuItem[] resizemenus_;
	/// <summary>
	/// The three scaling-method items, taken by position (15 to 17) from the Resize menu.
	/// </summary>
	protected MyMenuItem[] samplemenus_;

	/// <summary>
	/// These menu items are kept as fields so the quick buttons can point at them through their
	/// Tag.
	/// </summary>
	protected MyMenuItem pickfilemen_, pickdirmen_;
	protected MyMenuItem savefilemen_;
	protected MyMenuItem deperspectmodemenu_, undomenu_, selectmodemenu_, overlaymodemenu_;

	/// <summary>
	/// All eleven Mouse menu items in menu order. useMouseTool treats index 0 (Grab) and index 1
	/// (Select) apart from the rest.
	/// </summary>
	protected MyMenuItem[] mousemenus_;

	/// <summary>
	/// Each button's Tag is a menu item. quickbutton_Click fakes a click on that item, so a button
	/// always behaves exactly like its menu entry.
	/// </summary>
	protected Button[] quickbuttons_;

	protected MyMenuItem growmenu_, shrinkmenu_ ;

	/// <summary>
	/// Releases the image database and stops the auto-save timer, and is called from Dispose(true).
	/// Each field is copied to a local before the null test, and each field is set to null
	/// afterwards, so a second call does nothing.
	/// </summary>
	void Cleanup()
	    {
		ImageDatabase imageData = imageData_;
		if (imageData != null)
		    {
			imageData.Dispose();
			this.imageData_ = null;
		    }

		System.Threading.Timer timer = this.timer_;
		if (timer != null)
		    {
			// Setting both times to Infinite stops further callbacks from being queued before the
			// timer is disposed.
			timer.Change(Timeout.Infinite, Timeout.Infinite);
			this.timer_.Dispose();
			this.timer_ = null;
		    }
	    }


	/// <summary>
	/// Builds the form in this order: resources, then the database, then mainform, then the
	/// controls, then the empty viewer and picker arrays, then the update hook and the timer. The
	/// arrays are set before the Load event can run, and Load reaches them through checkMenusItems
	/// and the pickers.
	/// </summary>
	public Form1()
	    {
		// Stays false if any step throws. The finally block then disposes the base form so a
		// half-built window gives back its resources, and the exception still reaches the caller.
		bool constructed = false;
		try
		    {
			turds_ = new Turds();
			Icon = turds_.appicon_ico;

			this.imageData_ = new ImageDatabase();

			mainform = this;

			InitializeComponent();

			pickers_ = new ImagePicker[ 0 ];
			viewers_ = new ImageViewer[ 0 ];

			reuseViewer_ = true;

			// A static hook: image-file updates are sent to this form's UpdateNotify, which
			// forwards them to every picker and viewer.
			ImageFile.updateHandler_ = this;

                        // The first save comes 300 * 1000 ms = 300 s (five minutes) after
                        // construction, then every 300 s, until Cleanup stops the timer.
                        timer_ = new System.Threading.Timer(
                               new TimerCallback(SaveStateInvoke),
                               null,
                               300 * 1000,
                               300 * 1000
                            );
			constructed = true;
		    }
		finally
		    {
			if (constructed == false)
			    base.Dispose(true);
		    }
	    }

	/// <summary>
	/// Builds the top-level menus in a fixed order: File, Resize, Position, Mouse, Tools,
	/// Bookmarks, Effects, Help. Several fields are filled by position (resizemenus_, mousemenus_,
	/// and samplemenus_ from Items[1]). Adding, removing or moving an item shifts those indexes.
	/// </summary>
	void makeMenuStrip()
	    {
		menuStrip_ = new MenuStrip();
		// Layout is suspended while the items are added, and ResumeLayout/PerformLayout at the end
		// lay the strip out once.
		menuStrip_.SuspendLayout();
		menuStrip_.Name = "menuStrip";
		menuStrip_.TabIndex = 2;
		menuStrip_.Text = "menuStrip";
		menuStrip_.Font = MyStyle.LabelFont;

		{
		    MyMenuItem m = new MyMenuItem();
		    m.Name = "fileToolStripMenuItem";
		    m.Text = "File";
		    // Top-level items also carry shortcuts, because Form1_KeyCommand compares top-level
		    // ShortcutKeys as well as those of their direct children.
		    m.ShortcutKeys = Keys.F | Keys.Alt;
		    menuStrip_.Items.Add(m);

		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "pickfilemen";
			i.Text = "Pick File...";
			i.Click += new EventHandler(pickfilemen_Click);
			m.DropDownItems.Add(i);
			pickfilemen_ = i;
		    }

		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "pickdirmen";
			i.Text = "Pick Directory...";
			i.Click += new EventHandler(pickdirmen_Click);
			m.DropDownItems.Add(i);
			pickdirmen_ = i;
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "newlistmen";
			i.Text = "New List";
			i.Click += new EventHandler(newlistmen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "newimagemen";
			i.Text = "New Image...";
			i.Click += new EventHandler(newimagemen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "savefilemen";
			i.Text = "Save Image";
			i.ShortcutKeys = Keys.V | Keys.Control;
			i.Click += new EventHandler(savefilemen_Click);
			m.DropDownItems.Add(i);
			savefilemen_ = i;
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "saveasfilemen";
			i.Text = "Save Image As...";
			i.Click += new EventHandler(saveasfilemen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "revertfilemen";
			i.Text = "Revert Image";
			i.Click += new EventHandler(revertfilemen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "thumbfrommen";
			i.Text = "Extract Thumbnail From...";
			i.Click += new EventHandler(thumbfrommen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "movefilesmen";
			i.Text = "Move Files To...";
			i.Click += new EventHandler(movefilesmen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "copyfilesmen";
			i.Text = "Copy Files To...";
			i.Click += new EventHandler(copyfilesmen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "unpickfilesmen";
			i.Text = "Remove Files From List";
			i.Click += new EventHandler(unpickfilesmen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "printimagemen";
			i.Text = "Print Image...";
			i.Click += new EventHandler(printimagemen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "printselectedmen";
			i.Text = "Print Selected Images...";
			i.Click += new EventHandler(printselectedmen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "undeletemen";
			i.Text = "Undelete Deleted Files";
			i.Click += new EventHandler(undeletemen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "purgedelmen";
			i.Text = "Purge Deleted Files";
			i.ShortcutKeys = Keys.P | Keys.Control;
			i.Click += new EventHandler(purgedelmen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			MyMenuItem i = new MyMenuItem();
			i.Name = "screencapmen";
			i.Text = "Screen Capture";
			i.ShortcutKeys = Keys.A | Keys.Control;
			i.Click += new EventHandler(screencapmen_Click);
			m.DropDownItems.Add(i);
		    }
		    {
			// The numbered items below sit two levels down. Form1_KeyCommand searches only
			// top-level items and their direct children, so a shortcut set on them would never be
			// matched.
			MyMenuItem i = new MyMenuItem();
			i.Name = "testImageToolStripMenuItem";
			i.Text = "Test Image";
			m.DropDownItems.Add(i);

			{
			    MyMenuItem i2 = new MyMenuItem();
			    i2.Name = "testimage1menu";
			    i2.Text = "1";
			    i2.Click += new EventHandler(testimage1menu_Click);
			    i.DropDownItems.Add(i2);
			}

			{
			    MyMenuItem i2 = new MyMenuItem();
			    i2.Name = "testimage2menu";
			    i2.Text = "2";
			    i2.Click += new EventHandler(testimage2menu_Click);
			    i.DropDownItems.Add(i2);
			}

			{
			    MyMenuItem i2 = new MyMenuItem();
			    i2.Name = "testimage3menu";
			    i2.Text = "3";
			    i2.Click += new EventHandler(testimage3menu_Click);
			    i.DropDownItems.Add(i2);
			}

			{
			    MyMenuItem i2 = new MyMenuItem();
			    i2.Name = "testimage4menu";
			    i2.Text = "4";
			    i2.Click += new EventHandler(testimage4menu_Click);
			    i.DropDownItems.Add(i2);
			}

			{
			    MyMenuItem i2 = new MyMenuItem();
			    i2.Name = "testimage5menu";
			    i2.Text = "5";
			    i2.Click += new EventHandler(testimage5menu_Click);
			    i.DropDownItems.Add(i2);
			}

			{
			    MyMenuItem i2 = new MyMenuItem();
			    i2.Name = "testimage6menu";
			    i2.Text = "6";
			    i2.Click += new EventHandler(testimage6menu_Click);
			    i.DropDownItems.Add(i2);
			}
		    }
		}

		{
		    MyMenuItem i = new MyMenuItem();
		    i.Name = "resizeToolStripMenuItem";
		    i.Text = "Resize";
		    i.ShortcutKeys = Keys.R | Keys.Alt;
		    menuStrip_.Items.Add(i);

		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "fitwindowmenu";
			i2.Text = "Fit Window";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			// Fit Window starts checked. Each size item's Tag holds its ResizeModeList value cast
			// to int, for the shared resize_Click handler.
			i2.Checked = true;
			i2.CheckState = CheckState.Checked;
			i2.ShortcutKeys = Keys.F | Keys.Control;
			i2.Tag = (int)ResizeModeList.FitWindow;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "fitwidthmenu";
			i2.Text = "Fit Width";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.FitWidth;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "fitheightmenu";
			i2.Text = "Fit Height";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.FitHeight;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "fitselectionmenu";
			i2.Text = "Fit Selection";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.CropFit;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size100menu";
			i2.Text = "100%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom100;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size150menu";
			i2.Text = "150%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom150;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size200menu";
			i2.Text = "200%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom200;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size300menu";
			i2.Text = "300%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom300;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size500menu";
			i2.Text = "500%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom500;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size75menu";
			i2.Text = "75%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom75;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size50menu";
			i2.Text = "50%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom50;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "size25menu";
			i2.Text = "25%";
			i2.Click += new EventHandler(resize_Click);
			i.DropDownItems.Add(i2);
			i2.Tag = (int)ResizeModeList.Zoom25;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			// Grow and Shrink run their own handlers instead of resize_Click and carry no mode
			// Tag.
			growmenu_ = i2;
			i2.Name = "growmenu";
			i2.Text = "Grow 20%";
			i2.ShortcutKeys = Keys.G | Keys.Control;
			i2.Click += new EventHandler(growmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			shrinkmenu_ = i2;
			i2.Name = "shrinkmenu";
			i2.Text = "Shrink 20%";
			i2.ShortcutKeys = Keys.S | Keys.Control;
			i2.Click += new EventHandler(shrinkmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			// Has no click handler and is disabled, so the user cannot choose it. Its Tag is
			// FreeScale, and it is the last entry of resizemenus_.
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "customresizemenu";
			i2.Text = "Custom";
			i2.Enabled = false;
			i2.Tag = (int)ResizeModeList.FreeScale;
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "singlesamplemen";
			i2.Text = "Single Sample Method";
			// Single starts checked. The three scaling items share sample_Click and carry their
			// ScalingMethodList value as an int Tag, with Ctrl+1, Ctrl+2 and Ctrl+3 as shortcuts.
			i2.Click += new EventHandler(sample_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = true;
			i2.CheckState = CheckState.Checked;
			i2.ShortcutKeys = Keys.D1 | Keys.Control;
			i2.Tag = (int)ScalingMethodList.Single;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "foursamplemen";
			i2.Text = "Four Sample Method";
			i2.Click += new EventHandler(sample_Click);
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.D2 | Keys.Control;
			i2.Tag = (int)ScalingMethodList.Linear;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "ninesamplemen";
			i2.Text = "Nine Sample Method";
			i2.Click += new EventHandler(sample_Click);
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.D3 | Keys.Control;
			i2.Tag = (int)ScalingMethodList.Quadratic;
		    }

		    // Indexes 0 to 11 run from Fit Window to 25%. Index 14 is Custom, and 12 and 13 (Grow,
		    // Shrink) are skipped.
		    resizemenus_ = new MyMenuItem[]
			{ (MyMenuItem)i.DropDownItems[0],
			  (MyMenuItem)i.DropDownItems[1],
			  (MyMenuItem)i.DropDownItems[2],
			  (MyMenuItem)i.DropDownItems[3],
			  (MyMenuItem)i.DropDownItems[4],
			  (MyMenuItem)i.DropDownItems[5],
			  (MyMenuItem)i.DropDownItems[6],
			  (MyMenuItem)i.DropDownItems[7],
			  (MyMenuItem)i.DropDownItems[8],
			  (MyMenuItem)i.DropDownItems[9],
			  (MyMenuItem)i.DropDownItems[10],
			  (MyMenuItem)i.DropDownItems[11],
			  (MyMenuItem)i.DropDownItems[14] };
		}


		{
		    MyMenuItem i = new MyMenuItem();
		    i.Name = "positionToolStripMenuItem";
		    i.Text = "Position";
		    i.ShortcutKeys = Keys.P | Keys.Alt;
		    menuStrip_.Items.Add(i);

		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "centermenu";
			i2.Text = "Center";
			i2.Click += new EventHandler(centermenu_Click);
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.C | Keys.Control;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "topleftmenu";
			i2.Text = "Top Left";
			i2.Click += new EventHandler(topleftmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "topcentermenu";
			i2.Text = "Top";
			i2.Click += new EventHandler(topcentermenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "toprightmenu";
			i2.Text = "Top Right";
			i2.Click += new EventHandler(toprightmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "centerleftmenu";
			i2.Text = "Left";
			i2.Click += new EventHandler(centerleftmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "centerrightmenu";
			i2.Text = "Right";
			i2.Click += new EventHandler(centerrightmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "bottomleftmenu";
			i2.Text = "Bottom Left";
			i2.Click += new EventHandler(bottomleftmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "bottomcentermenu";
			i2.Text = "Bottom";
			i2.Click += new EventHandler(bottomcentermenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.DisplayStyle = ToolStripItemDisplayStyle.Text;
			i2.Name = "bottomrightmenu";
			i2.Text = "Bottom Right";
			i2.Click += new EventHandler(bottomrightmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		}

		{
		    MyMenuItem i = new MyMenuItem();
		    i.Name = "mouseToolStripMenuItem";
		    i.Text = "Mouse";
		    i.ShortcutKeys = Keys.M | Keys.Alt;
		    menuStrip_.Items.Add(i);

		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "grabmodemenu";
			i2.Text = "Grab Mode";
			// Grab Mode is the only Mouse item handled by mousemodemenu_Click with a mode Tag.
			// Every other item has its own handler, and Grab Mode starts checked.
			i2.Click += new EventHandler(mousemodemenu_Click);
			i2.Tag = (int)MouseModeList.MouseTransform;
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.G | Keys.Shift | Keys.Control;
			i2.Checked = true;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "selectmodemenu";
			i2.Text = "Select Mode";
			i2.Click += new EventHandler(selectmodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.S | Keys.Shift | Keys.Control;
			i2.Checked = false;
			selectmodemenu_ = i2;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "drawingmodemenu";
			i2.Text = "Drawing...";
			i2.Click += new EventHandler(drawingmodemenu_Click);
			i.DropDownItems.Add(i2);
			// Drawing starts with Ctrl+Shift+T. useMouseTool later moves this one shortcut to
			// whichever item from index 2 on was chosen last.
			i2.ShortcutKeys = Keys.T | Keys.Shift | Keys.Control;
			i2.Checked = false;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "paintingmodemenu";
			i2.Text = "Painting...";
			i2.Click += new EventHandler(paintingmodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "fillmodemenu";
			i2.Text = "Fill...";
			i2.Click += new EventHandler(fillmodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "spotcolormodemenu";
			i2.Text = "Spot Enhance...";
			i2.Click += new EventHandler(spotcolormodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "colorsamplemodemenu";
			i2.Text = "Color Sample...";
			i2.Click += new EventHandler(colorsamplemodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "colorcorrectmodemenu";
			i2.Text = "Color Correction...";
			i2.Click += new EventHandler(colorcorrectmodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "overlaymodemenu";
			i2.Text = "Overlay...";
			i2.Click += new EventHandler(overlaymodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
			overlaymodemenu_ = i2;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "meshwarpmodemenu";
			i2.Text = "Mesh Warp...";
			i2.Click += new EventHandler(meshwarpmodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "deperspectmodemenu";
			i2.Text = "De-perspective...";
			i2.Click += new EventHandler(deperspectmodemenu_Click);
			i.DropDownItems.Add(i2);
			i2.Checked = false;
			deperspectmodemenu_ = i2;
		    }

		    // Taken by index from the Mouse menu, so the array matches menu order, Grab first and
		    // Select second.
		    mousemenus_ = new MyMenuItem[]
			{ (MyMenuItem)i.DropDownItems[0],
			  (MyMenuItem)i.DropDownItems[1],
			  (MyMenuItem)i.DropDownItems[2],
			  (MyMenuItem)i.DropDownItems[3],
			  (MyMenuItem)i.DropDownItems[4],
			  (MyMenuItem)i.DropDownItems[5],
			  (MyMenuItem)i.DropDownItems[6],
			  (MyMenuItem)i.DropDownItems[7],
			  (MyMenuItem)i.DropDownItems[8],
			  (MyMenuItem)i.DropDownItems[9],
			  (MyMenuItem)i.DropDownItems[10] };
		}

		{
		    MyMenuItem i = new MyMenuItem();
		    i.Name = "toolsToolStripMenuItem";
		    i.Text = "Tools";
		    i.ShortcutKeys = Keys.T | Keys.Alt;
		    menuStrip_.Items.Add(i);

		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "optionsmenu";
			i2.Text = "Options...";
			i2.Click += new EventHandler(optionsmenu_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "imagepropsmenu";
			i2.Text = "Image Properties...";
			i2.Click += new EventHandler(imagepropsmenu_Click);
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.I | Keys.Control;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "deleteduplicatemenu";
			i2.Text = "Delete Duplicate Images";
			i2.Click += new EventHandler(deleteduplicatemenu_Click);
			i.DropDownItems.Add(i2);
		    }
		}

		{
		    MyMenuItem i = new MyMenuItem();
		    bookmarkToolStripMenuItem_ = i;
		    i.Name = "bookmarkToolStripMenuItem";
		    bookmarkToolStripMenuItem_.Text = "Bookmarks";
		    bookmarkToolStripMenuItem_.ShortcutKeys = Keys.B | Keys.Alt;
		    menuStrip_.Items.Add(i);

		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "newbookmarkmenu";
			i2.Text = "Add Bookmark";
			i2.Click += new EventHandler(newbookmarkmenu_Click);
			i2.ShortcutKeys = Keys.B | Keys.Control;
			// "Add Bookmark" is always item 0, ahead of any bookmark added later. GetBookmarks
			// skips index 0, and AddBookmark skips it because its Tag is null.
			bookmarkToolStripMenuItem_.DropDownItems.Add(i2);
		    }
		}

		{
		    MyMenuItem i = new MyMenuItem();
		    i.Name = "effectsToolStripMenuItem";
		    i.Text = "Effects";
		    i.ShortcutKeys = Keys.E | Keys.Alt;
		    menuStrip_.Items.Add(i);
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "undomenu";
			i2.Text = "Undo Last Edit";
			i2.Click += new EventHandler(undo_Click);
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.U | Keys.Control;
			// Kept as a field so the Undo quick button can fake a click on it.
			undomenu_ = i2;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "rotate90menu";
			i2.Text = "Rotate Right";
			i2.Click += new EventHandler(effects_Click);
			// Tag holds the ImageTransform object itself, and effects_Click casts Tag back and
			// applies it. The same instance is used on every click of this item.
			i2.Tag = new ChangeOrientation( ChangeOrientationMethod.rotate90 );
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.R | Keys.Control;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "rotate180menu";
			i2.Text = "Rotate 180";
			i2.Click += new EventHandler(effects_Click);
			i2.Tag = new ChangeOrientation( ChangeOrientationMethod.rotate180 );
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "rotate270menu";
			i2.Text = "Rotate Left";
			i2.Click += new EventHandler(effects_Click);
			i2.Tag = new ChangeOrientation( ChangeOrientationMethod.rotate270 );
			i.DropDownItems.Add(i2);
			i2.ShortcutKeys = Keys.L | Keys.Control;
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "flipverticalmenu";
			i2.Text = "Flip Vertical";
			i2.Click += new EventHandler(effects_Click);
			i2.Tag = new ChangeOrientation( ChangeOrientationMethod.flipvertical );
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "fliphorizontalmenu";
			i2.Text = "Flip Horizontal";
			i2.Click += new EventHandler(effects_Click);
			i2.Tag = new ChangeOrientation( ChangeOrientationMethod.fliphorizontal );
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "genrotationmenu";
			i2.Text = "General Rotation";
			i2.Click += new EventHandler(genrotation_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "invertmaskmenu";
			i2.Text = "Invert Alpha Mask";
			i2.Click += new EventHandler(effects_Click);
			// Goes through effects_Click like the orientation items, with an InvertMask object as
			// its Tag.
			i2.Tag = new InvertMask();
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "brightnessmenu";
			i2.Text = "Brightness...";
			i2.Click += new EventHandler(brightness_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "tintmenu";
			i2.Text = "Tint...";
			i2.Click += new EventHandler(tint_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "saturationmenu";
			i2.Text = "Saturation...";
			i2.Click += new EventHandler(saturation_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "blurmenu";
			i2.Text = "Blur...";
			i2.Click += new EventHandler(blur_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "edgeburnmenu";
			i2.Text = "Edge Burn...";
			i2.Click += new EventHandler(edgeburn_Click);
			i.DropDownItems.Add(i2);
		    }
		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "scalemenu";
			i2.Text = "Resize/Scale Image...";
			i2.Click += new EventHandler(scale_Click);
			i.DropDownItems.Add(i2);
		    }
		}

		{
		    MyMenuItem i = new MyMenuItem();
		    i.Name = "helpToolStripMenuItem";
		    i.Text = "Help";
		    i.ShortcutKeys = Keys.H | Keys.Alt;
		    menuStrip_.Items.Add(i);

		    {
			MyMenuItem i2 = new MyMenuItem();
			i2.Name = "aboutmenu";
			i2.Text = "About...";
			i2.Click += new EventHandler(about_Click);
			i.DropDownItems.Add(i2);
		    }
		}

		// Items[1] is the Resize menu. Entries 15, 16 and 17 are the Single, Four and Nine sample
		// items added above.
		samplemenus_ = new MyMenuItem[]
		    {
			(MyMenuItem)((MyMenuItem)menuStrip_.Items[1]).DropDownItems[15],
			(MyMenuItem)((MyMenuItem)menuStrip_.Items[1]).DropDownItems[16],
			(MyMenuItem)((MyMenuItem)menuStrip_.Items[1]).DropDownItems[17],
		    };

		menuStrip_.ResumeLayout(false);
		menuStrip_.PerformLayout();
	    }

	/// <summary>
	/// Must run after makeMenuStrip, because each button's Tag takes a menu-item field that
	/// makeMenuStrip sets; a null Tag would make quickbutton_Click fail. The tooltip indexes below
	/// follow the order of the buttons in this array.
	/// </summary>
	void makeQuickButtons()
	    {
		quickbuttons_ = new Button[]
		    {
			new Button()
			    {
				Image = Turds.instance_.pickfile_bmp,
				Tag = pickfilemen_
			    },

			new Button()
			    {
				Image = Turds.instance_.pickfolder_bmp,
				Tag = pickdirmen_
			    },

			new Button()
			    {
				Image = Turds.instance_.select_bmp,
				Tag = selectmodemenu_
			    },

			new Button()
			    {
				Image = Turds.instance_.overlay_bmp,
				Tag = overlaymodemenu_
			    },

			new Button()
			    {
				Image = Turds.instance_.save_bmp,
				Tag = savefilemen_
			    },

			new Button()
			    {
				Image = Turds.instance_.deperspect_bmp,
				Tag = deperspectmodemenu_
			    },

			new Button()
			    {
				Image = Turds.instance_.undo_bmp,
				Tag = undomenu_
			    },
		    };

		// All buttons share one handler, which reads its target from the clicked button's Tag.
		foreach (Button b in quickbuttons_)
		    {
			b.Click += new EventHandler(quickbutton_Click);
		    }

		MyStyle.MakeToolTip( quickbuttons_[0], "Pick File" );
		MyStyle.MakeToolTip( quickbuttons_[1], "Pick Folder" );
		MyStyle.MakeToolTip( quickbuttons_[2], "Select Area" );
		MyStyle.MakeToolTip( quickbuttons_[3], "Paste/Overlay" );
		MyStyle.MakeToolTip( quickbuttons_[4], "Save" );
		MyStyle.MakeToolTip( quickbuttons_[5], "De-perspective" );
		MyStyle.MakeToolTip( quickbuttons_[6], "Undo" );
	    }

	/// <summary>
	/// Fits the window to its contents and then fixes its size. Min and max size are first opened
	/// up so ClientSize can change. The menu goes at the top and the 42x42 buttons in a row under
	/// it. Min and Max are then both set to the new Size so the user cannot resize. Example: seven
	/// buttons end at x = 7 * 42 = 294, so the client width is the larger of 294 and the menu
	/// strip's right edge.
	/// </summary>
	void placeWidgets()
	    {
		// Without this, earlier limits from a previous call (for example from ResetFonts) would
		// pin the window to its old size.
		MinimumSize = new Size(0, 0);
		MaximumSize = new Size(1000000, 1000000);

		menuStrip_.Location = new Point(0, 0);
		// Asking with a zero size constraint returns the menu's natural size for the current font.
		menuStrip_.Size = menuStrip_.GetPreferredSize( new Size(0, 0) );

		int y = menuStrip_.Bottom;
		int qx = 0;
		foreach (Button b in quickbuttons_)
		    {
			b.Location = new Point(qx,y);
			b.Size = new Size(42, 42);
			qx = b.Right;
		    }

		// The client height ends at the bottom of the buttons. quickbuttons_ must not be empty, or
		// index 0 throws.
		ClientSize = new Size(Math.Max(qx, menuStrip_.Right), quickbuttons_[0].Bottom);

		// Size includes the borders, so the limits are taken from the outer size after ClientSize
		// is set.
		MinimumSize = Size;
		MaximumSize = Size;
	    }

	/// <summary>
	/// Sets the base font first so the menus and buttons are built and measured with it. Controls
	/// are added before placeWidgets measures them. The load, closing, drag and key handlers are
	/// attached last.
	/// </summary>
	void InitializeComponent()
	    {
		SuspendLayout();

		MyStyle.SetBaseFont(new Font("Microsoft Sans Serif", 11F,
					     FontStyle.Regular, GraphicsUnit.Point, 0));
		Font = MyStyle.BaseFont;

		makeMenuStrip();
		makeQuickButtons();

		AllowDrop = true;
		MaximizeBox = false;
		AutoScaleMode = AutoScaleMode.None;
		AutoValidate = AutoValidate.Disable;
		Controls.Add(menuStrip_);
		Cursor = Cursors.Cross;
		Name = "Form1";
		Text = "Negative Light";

		foreach (Button b in quickbuttons_)
		    {
			Controls.Add(b);
		    }

		placeWidgets();

		ResumeLayout(false);
		PerformLayout();

		Load += new EventHandler(Form1_Load);
		FormClosing += new FormClosingEventHandler(Form1_FormClosing);

		DragEnter += new DragEventHandler(Form1_DragEnter);
		DragDrop += new DragEventHandler(Form1_DragDrop);
		DragLeave += new EventHandler(Form1_DragLeave);
		DragOver += new DragEventHandler(Form1_DragOver);

		KeyCommand += new KeyCommandEventHandler(Form1_KeyCommand);
	    }



	// methods

	protected void applyTransform(ImageViewerTransform t)
	    {
		// Acts only on the current viewer and does nothing when no viewer is open.
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			t.perform(viewer);
		    }
	    }

	/// <summary>
	/// Shows f in a viewer. With reuseViewer_ set and a viewer open, it loads into viewers_[0] and
	/// returns. Otherwise it creates a viewer (appended to viewers_), floats it and loads it. If
	/// that load throws a SystemException, the new floating window is closed and the exception is
	/// rethrown for the caller to report. A failure in the reuse path is passed up the same way,
	/// without closing anything.
	/// </summary>
	protected void newViewer(ImageFile f, bool focus)
	    {
		if (reuseViewer_)
		    {
			ImageViewer v = findCurrentViewer();
			if (v != null)
			    {
				v.loadFile(f, false);
				if (focus)
				    v.Focus();
				return;
			    }
		    }

		ImageViewer newviewer = createViewer();
		FloatingForm floater = MakeFloater( newviewer );
		try
		    {
			newviewer.loadFile(f, false);
		    }
		catch (SystemException)
		    {
			floater.Close();
			throw;
		    }
		if (focus)
		    newviewer.Focus();
	    }

	/// <summary>
	/// Follows the same reuse rule as newViewer, but a new viewer is loaded before it is floated,
	/// and nothing is closed if loading throws.
	/// </summary>
	protected void newViewerTest(int testimage, bool focus)
	    {
		if (reuseViewer_)
		    {
			ImageViewer v = findCurrentViewer();
			if (v != null)
			    {
				v.loadTestImage(testimage);
				if (focus)
				    v.Focus();
				return;
			    }
		    }

		ImageViewer newviewer = createViewer();
		newviewer.loadTestImage(testimage);
		MakeFloater( newviewer );
		if (focus)
		    newviewer.Focus();
	    }

	/// <summary>
	/// Deserializes a MainSerializer from the file inside suspended layout. The object that
	/// Deserialize returns is not kept. XML, IO and InvalidOperationException failures are shown in
	/// a message box and not rethrown. XmlSerializer wraps errors found while reading in
	/// InvalidOperationException, which is why the inner message is shown for that case.
	/// </summary>
	protected void LoadState(string filename)
	    {
		SuspendLayout();
		FileStream fs = null;
		try
		    {
			fs = new FileStream(filename, FileMode.Open);
			XmlSerializer serializer = new XmlSerializer(typeof(MainSerializer));
			serializer.Deserialize(fs);
		    }
		catch (System.Xml.XmlException xmle)
		    {
			MessageBox.Show(xmle.Message, "XML Deserialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    }
		catch (InvalidOperationException ineo)
		    {
			MessageBox.Show(ineo.InnerException.Message, "XML Deserialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    }
		catch (System.IO.IOException ioe)
		    {
			MessageBox.Show(ioe.Message, "XML Deserialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    }

		// fs stays null when the FileStream constructor itself fails, for example when the file is
		// locked.
		if (fs != null)
		    fs.Close();
		ResumeLayout(true);
	    }

	/// <summary>
	/// Records the start directory before looking for the file, so saves have a directory even on a
	/// first run. A missing state file is skipped without any message.
	/// </summary>
	protected void LoadState()
	    {
		startDirectory_ = Directory.GetCurrentDirectory();

		if (File.Exists(statefilename))
		    {
			LoadState(statefilename);
		    }
	    }

	/// <summary>
	/// Writes the state to "&lt;name&gt;.new", then swaps it in. If the old file exists,
	/// File.Replace puts the new file in place and keeps the old one as "&lt;name&gt;.backup".
	/// Otherwise the new file is renamed. Example: neglight.xml.new becomes neglight.xml, and the
	/// old neglight.xml becomes neglight.xml.backup. When serialization fails, the existing state
	/// file is left untouched.
	/// </summary>
	protected void SaveState(string filename)
	    {
		string newfile = filename + ".new";
		if (File.Exists(newfile)) {
		    File.Delete(newfile);
		}
                TextWriter writer = null;
		bool saved = false;
		try
		    {
                        writer = new StreamWriter( newfile );
			XmlSerializer serializer = new XmlSerializer(typeof(MainSerializer));
			serializer.Serialize(writer, new MainSerializer());
			saved = true;
		    }
		catch (System.Xml.XmlException xmle)
		    {
			MessageBox.Show(xmle.Message, "XML Serialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    }
		catch (InvalidOperationException ineo)
		    {
			MessageBox.Show(ineo.InnerException.Message, "XML Serialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    }
		catch (System.IO.IOException ioe)
		    {
			MessageBox.Show(ioe.Message, "XML Serialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    }
		catch (UnauthorizedAccessException uae)
		    {
			MessageBox.Show(uae.Message, "XML Serialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    }

		// The writer is closed before the rename so the data is flushed and the file is released.
		if (writer != null)
                    writer.Close();

		// saved is set only after Serialize returns, so a half-written .new file is never moved
		// over the real state file.
		if (!saved)
		    return;
		if (File.Exists(filename))
		    File.Replace(newfile, filename, filename + ".backup", true);
		else
		    File.Move(newfile, filename);
	    }

	/// <summary>
	/// Used on form closing. It changes to the start directory and does not change back. It needs
	/// startDirectory_, which LoadState() sets during the Load event.
	/// </summary>
	protected void SaveState()
	    {
		Directory.SetCurrentDirectory(startDirectory_);
		SaveState(statefilename);
	    }

	/// <summary>
	/// Makes a 300x500 picker sharing imageData_ and attaches the form's handlers. It is appended
	/// at the end of pickers_, so it becomes current only once it gets focus. The caller must float
	/// it, because this method does not show it.
	/// </summary>
	public ImagePicker createPicker()
	    {
		ImagePicker np = new ImagePicker(this, imageData_, "picker");
		np.Size = new Size(300, 500);
		np.KeyCommand += new FocusableControl.KeyCommandEventHandler(Form1_KeyCommand);
		np.SelectionChanged += new ImagePicker.SelectionChangedEventHandler(picker_SelectionChanged);
		np.Bookmark += new ImagePicker.BookmarkEventHandler(picker_Bookmark);
		np.Effects += new ImagePicker.EffectsEventHandler(picker_Effects);
		np.GotFocus += new EventHandler(ImagePicker_GotFocus);
		np.Closed += new FocusableControl.ClosedEventHandler(ImagePicker_Closed);

		int sz = pickers_.Length;
		Array.Resize(ref pickers_, sz + 1);
		pickers_[sz] = np;
		return np;
	    }

	/// <summary>
	/// A new viewer takes the size of the current viewer, or 500x500 when none exists. It is
	/// appended at the end of viewers_ and becomes current when ImageViewer_GotFocus moves it to
	/// the front. The menu state is then checked again.
	/// </summary>
	public ImageViewer createViewer()
	    {
		ImageViewer newviewer;
		ImageViewer[] vs = viewers_;
		if (vs.Length > 0)
		    {
			Size sz = vs[0].Size;
			newviewer = new ImageViewer(this, "viewer", imageData_ );
			newviewer.Size = sz;
		    }
		else
		    {
			newviewer = new ImageViewer(this, "viewer", imageData_ );
			newviewer.Size = new Size(500, 500);
		    }
		newviewer.KeyCommand += new FocusableControl.KeyCommandEventHandler(Form1_KeyCommand);
		newviewer.GotFocus += new EventHandler(ImageViewer_GotFocus);
		newviewer.Closed += new FocusableControl.ClosedEventHandler(ImageViewer_Closed);
		newviewer.NewFileEvent += new ImageViewer.NewFileEventHandler(ImageViewer_NewFileEvent);

		int sz2 = viewers_.Length;
		Array.Resize(ref viewers_, sz2 + 1);
		viewers_[sz2] = newviewer;
		checkMenusItems();
		return newviewer;
	    }

	/// <summary>
	/// The most recently focused viewer, or null when none is open.
	/// </summary>
	public ImageViewer findCurrentViewer()
	    {
		ImageViewer[] vs = viewers_;
		if (vs.Length > 0)
		    {
			return vs[0];
		    }
		else
		    {
			return null;
		    }
	    }

	/// <summary>
	/// Returns the live array, not a copy. Adding or closing a viewer replaces the field through
	/// Array.Resize, so a caller that keeps the array keeps the old contents.
	/// </summary>
	public ImageViewer[] findAllViewers()
	    {
		return viewers_;
	    }

	/// <summary>
	/// Never returns null. When no picker exists, it creates one and floats it, so list commands
	/// always have a target.
	/// </summary>
	public ImagePicker findCurrentPicker()
	    {
		ImagePicker[] ps = pickers_;
		if (ps.Length > 0)
		    {
			return ps[0];
		    }
		else
		    {
			ImagePicker np = createPicker();
			MakeFloater(np);
			return np;
		    }
	    }

	public ImagePicker[] findAllPickers()
	    {
		return pickers_;
	    }

	public delegate void UpdateNotifyEvent(ImageFile f, bool reloadview);
	/// <summary>
	/// Handler for image-file updates, which may arrive on any thread. Off the UI thread it posts
	/// itself with BeginInvoke and returns. On the UI thread it forwards the file and flag to every
	/// picker and then every viewer.
	/// </summary>
	public virtual void UpdateNotify(ImageFile f, bool reloadview)
	    {
		if (InvokeRequired)
		    {
			this.BeginInvoke(new UpdateNotifyEvent(UpdateNotify), new object[] { f, reloadview });
		    }
		else
		    {
			foreach (ImagePicker np in pickers_)
			    {
				np.UpdateNotify(f, reloadview);
			    }
			foreach (ImageViewer nv in viewers_)
			    {
				nv.UpdateNotify(f, reloadview);
			    }
		    }
	    }



	//---- MENUS ----


	protected void pickfilemen_Click(object sender, EventArgs e)
	    {
		// Lets the user choose several files. The working directory becomes the folder of the
		// first chosen file, and each file is scanned into the current picker, which is created if
		// none exists.
		OpenFileDialog openFileDialog1 = new OpenFileDialog();

		openFileDialog1.Filter = ImageFile.GetFileNameFilter();
		openFileDialog1.Multiselect = true;
		openFileDialog1.CheckFileExists = true;
		openFileDialog1.InitialDirectory = ImageViewer.WorkingDirectory;

		if (openFileDialog1.ShowDialog() == DialogResult.OK)
		    {
			if (openFileDialog1.FileNames.Length > 0)
			    ImageViewer.WorkingDirectory = (new DirectoryInfo( openFileDialog1.FileNames[0] )).Parent.FullName;

			ImagePicker np = findCurrentPicker();
			if (np != null)
			    {
				for (int i = 0; i < openFileDialog1.FileNames.Length; ++i)
				    {
					np.ScanFile(openFileDialog1.FileNames[i]);
				    }
			    }
		    }
	    }

	/// <summary>
	/// The six test-image handlers differ only in the number passed, and all of them focus the
	/// viewer.
	/// </summary>
	protected void testimage1menu_Click(object sender, EventArgs e)
	    {
		newViewerTest(1, true);
	    }

	protected void testimage2menu_Click(object sender, EventArgs e)
	    {
		newViewerTest(2, true);
	    }

	protected void testimage3menu_Click(object sender, EventArgs e)
	    {
		newViewerTest(3, true);
	    }

	protected void testimage4menu_Click(object sender, EventArgs e)
	    {
		newViewerTest(4, true);
	    }

	protected void testimage5menu_Click(object sender, EventArgs e)
	    {
		newViewerTest(5, true);
	    }

	protected void testimage6menu_Click(object sender, EventArgs e)
	    {
		newViewerTest(6, true);
	    }

	protected void centermenu_Click(object sender, EventArgs e)
	    {
		// Each Position handler applies an ImageViewerSetPosition with its PositionList value to
		// the current viewer.
		applyTransform(new ImageViewerSetPosition(PositionList.CenterMiddle));
	    }
	protected void topleftmenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.LeftTop));
	    }
	protected void topcentermenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.CenterTop));
	    }
	protected void toprightmenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.RightTop));
	    }
	protected void centerleftmenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.LeftMiddle));
	    }
	protected void centerrightmenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.RightMiddle));
	    }
	protected void bottomleftmenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.LeftBottom));
	    }
	protected void bottomcentermenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.CenterBottom));
	    }
	protected void bottomrightmenu_Click(object sender, EventArgs e)
	    {
		applyTransform(new ImageViewerSetPosition(PositionList.RightBottom));
	    }

	/// <summary>
	/// Makes newtool the active mouse tool. If it differs from the active one, the old tool's
	/// window is closed, the new tool is stored globally and floated, and its Closed event is
	/// hooked. The chosen menu item is then checked and the others unchecked. For tool items from
	/// index 2 on, Ctrl+Shift+T moves to the chosen item and is cleared from the rest. Example:
	/// choosing Fill gives Fill that shortcut and takes it from Drawing. Choosing Grab or Select
	/// leaves the shortcuts as they were.
	/// </summary>
	protected void useMouseTool(MouseTool newtool, MyMenuItem menu)
	    {
		MouseTool oldtool = ImageViewer.GlobalMouseTool;
		if (oldtool != newtool)
		    {
			// The old tool is closed before the global is set. Any null that MouseTool_Closed
			// writes during the close is then overwritten by the new tool.
			if (oldtool != null)
			    oldtool.FindForm().Close();

			ImageViewer.GlobalMouseTool = newtool;
			MakeFloater(newtool);
			// The Closed handler is hooked only once per tool change, when the tool is first
			// installed. Choosing an already active tool skips this block.
			newtool.Closed += new FocusableControl.ClosedEventHandler(this.MouseTool_Closed);

			ImageViewer current = findCurrentViewer();
			if (current != null)
			    {
				current.MouseToolChanged();
			    }
		    }

		foreach (MyMenuItem m in mousemenus_)
		    {
			m.Checked = (m == menu);
		    }

		MyMenuItem[] mm = mousemenus_;
		// Grab and Select keep their own fixed shortcuts, so the moving shortcut is only
		// reassigned among the other tools.
		if (menu != mm[0] && menu != mm[1])
		    {
			for (int i = 2; i < mm.Length; ++i)
			    {
				MyMenuItem m = mm[i];
				if (m == menu)
				    m.ShortcutKeys = Keys.T | Keys.Shift | Keys.Control;
				else
				    m.ShortcutKeys = Keys.None;
			    }
		    }

		// Every viewer gets its cursor fixed and is told of the change, not only the current one.
		ImageViewer.MouseMode = MouseModeList.MouseTool;

		foreach (ImageViewer nv in viewers_)
		    {
			nv.fixCursor();
			nv.MouseToolChanged();
		    }
	    }

	/// <summary>
	/// Reuses the active SelectTool when there is one. Otherwise it makes a new one and wires its
	/// change, paste and copy-to-new events to this form. In both cases useMouseTool then sets the
	/// menu state. The tool handlers below follow the same pattern.
	/// </summary>
	protected void selectmodemenu_Click(object sender, EventArgs e)
	    {
		SelectTool selecttool = ImageViewer.GlobalMouseTool as SelectTool;
		if (selecttool == null)
		    {
			selecttool = new SelectTool(this, "Select Tool", imageData_);
			selecttool.SelectChanged += new SelectTool.SelectChangedHandler(this.SelectTool_SelectChangedHandler);
			selecttool.SelectPaste += new SelectTool.SelectPasteHandler(this.SelectTool_SelectPasteHandler);
			selecttool.SelectCopyToNew += new SelectTool.SelectCopyToNewHandler(this.SelectTool_SelectCopyToNewHandler);
			useMouseTool(selecttool, (MyMenuItem)sender);
		    }
		else
		    useMouseTool(selecttool, (MyMenuItem)sender);
	    }

	protected void drawingmodemenu_Click(object sender, EventArgs e)
	    {
		DrawingTool drawingtool = ImageViewer.GlobalMouseTool as DrawingTool;
		if (drawingtool == null)
		    {
			useMouseTool(new DrawingTool(this, "Drawing Tool"), (MyMenuItem)sender);
		    }
		else
		    useMouseTool(drawingtool, (MyMenuItem)sender);
	    }

	protected void paintingmodemenu_Click(object sender, EventArgs e)
	    {
		PaintingTool paintingtool = ImageViewer.GlobalMouseTool as PaintingTool;
		if (paintingtool == null)
		    {
			useMouseTool(new PaintingTool(this, "Painting Tool"), (MyMenuItem)sender);
		    }
		else
		    useMouseTool(paintingtool, (MyMenuItem)sender);
	    }

	protected void fillmodemenu_Click(object sender, EventArgs e)
	    {
		FillTool filltool = ImageViewer.GlobalMouseTool as FillTool;
		if (filltool == null)
		    {
			useMouseTool(new FillTool(this, "Fill Tool"), (MyMenuItem)sender);
		    }
		else
		    useMouseTool(filltool, (MyMenuItem)sender);
	    }

	protected void spotcolormodemenu_Click(object sender, EventArgs e)
	    {
		SpotColorTool spotcolortool = ImageViewer.GlobalMouseTool as SpotColorTool;
		if (spotcolortool == null)
		    {
			useMouseTool(new SpotColorTool(this, "Spot Enhance Tool"), (MyMenuItem)sender);
		    }
		else
		    useMouseTool(spotcolortool, (MyMenuItem)sender);
	    }

	protected void colorsamplemodemenu_Click(object sender, EventArgs e)
	    {
		ColorSampleTool colorsampletool = ImageViewer.GlobalMouseTool as ColorSampleTool;
		if (colorsampletool == null)
		    {
			useMouseTool(new ColorSampleTool(this, "Color Sample Tool", imageData_), (MyMenuItem)sender);
		    }
		else
		    useMouseTool(colorsampletool, (MyMenuItem)sender);
	    }

	protected void colorcorrectmodemenu_Click(object sender, EventArgs e)
	    {
		ColorCorrectTool colorcorrecttool = ImageViewer.GlobalMouseTool as ColorCorrectTool;
		if (colorcorrecttool == null)
		    {
			// The colour-correct tool is given the current viewer when it is created, which is
			// null if no viewer is open.
			useMouseTool(new ColorCorrectTool(this, "Color Correct Tool", imageData_, findCurrentViewer()), (MyMenuItem)sender);
		    }
		else
		    useMouseTool(colorcorrecttool, (MyMenuItem)sender);
	    }

	protected void overlaymodemenu_Click(object sender, EventArgs e)
	    {
		OverlayTool overlaytool = ImageViewer.GlobalMouseTool as OverlayTool;
		if (overlaytool == null)
		    {
			// The overlay events are wired only on a newly made tool.
			// SelectTool_SelectPasteHandler does the same wiring for overlays it creates.
			overlaytool = new OverlayTool(this, "Overlay Tool", imageData_);
			overlaytool.OverlayChanged += new OverlayTool.OverlayChangedHandler(this.OverlayTool_OverlayChangedHandler);
			overlaytool.OverlaySelect += new OverlayTool.OverlaySelectHandler(this.OverlayTool_OverlaySelectHandler);
			useMouseTool(overlaytool, (MyMenuItem)sender);
		    }
		else
		    useMouseTool(overlaytool, (MyMenuItem)sender);
	    }
	protected void meshwarpmodemenu_Click(object sender, EventArgs e)
	    {
		MeshWarpTool meshwarptool = ImageViewer.GlobalMouseTool as MeshWarpTool;
		if (meshwarptool == null)
		    {
			meshwarptool = new MeshWarpTool(this, "Mesh Warp Tool");
			meshwarptool.MeshWarpPropertyChanged += new MeshWarpTool.MeshWarpChangedHandler(this.MeshWarpTool_MeshWarpChangedHandler);
			useMouseTool(meshwarptool, (MyMenuItem)sender);
		    }
		else
		    useMouseTool(meshwarptool, (MyMenuItem)sender);
	    }

	protected void deperspectmodemenu_Click(object sender, EventArgs e)
	    {
		DeperspectTool deperspecttool = ImageViewer.GlobalMouseTool as DeperspectTool;
		if (deperspecttool == null)
		    {
			deperspecttool = new DeperspectTool(this, "De-perspective");
			deperspecttool.DeperspectPropertyChanged += new DeperspectTool.DeperspectChangedHandler(this.DeperspectTool_DeperspectChangedHandler);
			useMouseTool(deperspecttool, (MyMenuItem)sender);
		    }
		else
		    useMouseTool(deperspecttool, (MyMenuItem)sender);
	    }



	protected void optionsmenu_Click(object sender, EventArgs e)
	    {
		// Shown without waiting (Show, not ShowDialog), so the main window stays usable.
		OptionsForm newform = new OptionsForm(this);
		newform.Show();
	    }

	protected void imagepropsmenu_Click(object sender, EventArgs e)
	    {
		ImageViewer current = findCurrentViewer();
		if (current != null) {
		    current.imageProps();
		    }
	    }

	protected void deleteduplicatemenu_Click(object sender, EventArgs e)
	    {
		ImagePicker cur = findCurrentPicker();
		if (cur != null) {
		    cur.DeleteDuplicates();
		    }
	    }

	protected void newbookmarkmenu_Click(object sender, EventArgs e)
	    {
		// Bookmarks the current viewer's source file. Nothing happens when no viewer is open or
		// the viewer has no source file.
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			ImageFile src = viewer.SourceFile;
			if (src != null)
			    {
				AddBookmark(src.fullname);
			    }
		    }
	    }

	/// <summary>
	/// Adds a bookmark item unless one with the same path already exists. The comparison is exact
	/// and case-sensitive, so "C:\A.jpg" and "c:\a.jpg" are both kept. The item shows the part
	/// after the last '/' or '\\', stores the full path in Tag, and gets a "Remove" sub-item whose
	/// Tag is the bookmark item.
	/// </summary>
	protected void AddBookmark(string filename)
	    {
		ToolStripItemCollection bookmarks = bookmarkToolStripMenuItem_.DropDownItems;
		for (int i = 0; i < bookmarks.Count; ++i)
		    {
			ToolStripItem mi = bookmarks[i];
			// Items without a Tag, such as "Add Bookmark", are skipped. Every Tag that is set is
			// taken to be a string.
			if (mi.Tag != null)
			    {
				if (String.Equals(filename, (string)mi.Tag))
				    return;
			    }
		    }

		MyMenuItem bookmark = new MyMenuItem();
		// Walks back from the end to the last separator. Example: "C:\pics\a.jpg" stops at the
		// '\\' before "a.jpg". With no separator, last ends at -1 and Substring(0) gives the whole
		// name. An empty name gives empty text.
		int last = filename.Length-1;
		if (last >= 0)
		    {
			while (filename[last] != '/' && filename[last] != '\\')
			    {
				--last;
				if (last < 0)
				    break;
			    }
		    }
		bookmark.Text = filename.Substring(last+1);
		bookmark.Tag = filename;
		bookmark.Click += new EventHandler(selectbookmark_Click);
		bookmarks.Add(bookmark);

		MyMenuItem rem = new MyMenuItem();
		rem.Text = "Remove";
		rem.Tag = bookmark;
		rem.Click += new EventHandler(removebookmark_Click);
		bookmark.DropDownItems.Add(rem);
	    }

	protected void growmenu_Click(object sender, EventArgs e)
	    {
		// Grows by a factor of 1.2, and the menus are refreshed after the scale change.
		applyTransform(new ImageViewerTweakScaling(1.2f));
		checkMenusItems();
	    }
	protected void shrinkmenu_Click(object sender, EventArgs e)
	    {
		// 1/1.2 is about 0.833, so one Shrink undoes one Grow apart from float rounding.
		applyTransform(new ImageViewerTweakScaling(1.0f / 1.2f));
		checkMenusItems();
	    }


	/// <summary>
	/// Picks an existing folder to scan, so no new-folder button is shown. The search starts at My
	/// Computer, the dialog opens at the working directory, and the working directory is updated
	/// before scanning.
	/// </summary>
	void pickdirmen_Click(object sender, EventArgs e)
	    {
		FolderBrowserDialog dialog = new FolderBrowserDialog();
		dialog.Description = "Choose a directory to search:";
		dialog.ShowNewFolderButton = false;
		dialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
		dialog.SelectedPath = ImageViewer.WorkingDirectory;
		if (dialog.ShowDialog() == DialogResult.OK)
		    {
			ImageViewer.WorkingDirectory = dialog.SelectedPath;
			ImagePicker cur = findCurrentPicker();
			if (cur != null) {
			    cur.ScanDirectory(dialog.SelectedPath);
			    }
		    }
	    }

	/// <summary>
	/// The new list is appended at the end of pickers_ and becomes the current picker only once it
	/// receives focus.
	/// </summary>
	void newlistmen_Click(object sender, EventArgs e)
	    {
		ImagePicker np = createPicker();
		MakeFloater(np);
		return;
	    }
	/// <summary>
	/// Shows the modal new-image dialog and acts only when its ok_ flag is set. It follows the same
	/// reuse rule as newViewer, and a new viewer is filled before it is floated.
	/// </summary>
	void newimagemen_Click(object sender, EventArgs e)
	    {
		NewImageTool form = new NewImageTool();
		form.ShowDialog();
		if (form.ok_)
		    {
			if (reuseViewer_)
			    {
				ImageViewer v = findCurrentViewer();
				if (v != null)
				    {
					v.loadNewImage(form.SelectedSize, form.SelectedColor);
					v.Focus();
					return;
				    }
			    }

			ImageViewer newviewer = createViewer();
			newviewer.loadNewImage(form.SelectedSize, form.SelectedColor);
			MakeFloater( newviewer );
			newviewer.Focus();
		    }
	    }

	void savefilemen_Click(object sender, EventArgs e)
	    {
		ImageViewer current = findCurrentViewer();
		if (current != null) {
		    current.save();
		    }
	    }
	void saveasfilemen_Click(object sender, EventArgs e)
	    {
		ImageViewer current = findCurrentViewer();
		if (current != null) {
		    current.saveAs();
		    }
	    }
	void revertfilemen_Click(object sender, EventArgs e)
	    {
		ImageViewer current = findCurrentViewer();
		if (current != null) {
		    current.revert();
		    }
	    }
	/// <summary>
	/// Chooses one file and moves the working directory to that file's folder. Example:
	/// "C:\pics\a.jpg" gives "C:\pics". The path is then handed to the current viewer's thumbFrom.
	/// With no viewer open, only the working directory changes.
	/// </summary>
	void thumbfrommen_Click(object sender, EventArgs e)
	    {
		OpenFileDialog openFileDialog1 = new OpenFileDialog();

		openFileDialog1.Filter = ImageFile.GetFileNameFilter();
		openFileDialog1.Multiselect = false;
		openFileDialog1.CheckFileExists = true;
		openFileDialog1.InitialDirectory = ImageViewer.WorkingDirectory;

		if (openFileDialog1.ShowDialog() == DialogResult.OK)
		    {
			if (openFileDialog1.FileNames.Length > 0)
			    {
				string path = openFileDialog1.FileNames[0];
				int last = -1;
				for (int i = 0; i < path.Length; ++i)
				    {
					if (path[i] == '/' || path[i] == '\\')
					    last = i;
				    }
				if (last != -1)
				    ImageViewer.WorkingDirectory = path.Substring(0, last);

				ImageViewer current = findCurrentViewer();
				if (current != null) {
				    current.thumbFrom( path );
				    }
			    }
		    }
	    }

	/// <summary>
	/// Marked unsafe because the captured image is passed around as a RawLayer pointer. The capture
	/// covers the whole virtual screen, so every monitor is included. It always opens a new viewer,
	/// whatever reuseViewer_ says.
	/// </summary>
	unsafe void screencapmen_Click(object sender, EventArgs e)
	    {
		Rectangle screen = SystemInformation.VirtualScreen;
		RawLayer* layer;
		Application.DoEvents();	// the closed menu's place painted again
		using (Bitmap bm = new Bitmap(screen.Width, screen.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
		    {
			using (Graphics g = Graphics.FromImage(bm))
			    g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
			// The layer is built while the bitmap still exists, because the using block disposes
			// the bitmap right after this line.
			layer = ImageDatabase.BitmapToLayer(bm, OrientationList.BOTTOM_LEFT, null);
		    }
		ImageViewer newviewer = createViewer();
		newviewer.loadLayer(layer, "Screen Capture");
		MakeFloater( newviewer );
		newviewer.Focus();
	    }

	/// <summary>
	/// Picks a destination, so new folders are allowed. The working directory becomes the
	/// destination, and the current picker moves its selected files there.
	/// </summary>
	void movefilesmen_Click(object sender, EventArgs e)
	    {
		FolderBrowserDialog dialog = new FolderBrowserDialog();
		dialog.Description = "Choose destination directory:";
		dialog.ShowNewFolderButton = true;
		dialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
		dialog.SelectedPath = ImageViewer.WorkingDirectory;
		if (dialog.ShowDialog() == DialogResult.OK)
		    {
			ImageViewer.WorkingDirectory = dialog.SelectedPath;
			ImagePicker cur = findCurrentPicker();
			if (cur != null) {
			    cur.MoveSelectedTo(dialog.SelectedPath);
			    }
		    }
	    }

	/// <summary>
	/// Same as the move handler, but the current picker copies its selected files instead.
	/// </summary>
	void copyfilesmen_Click(object sender, EventArgs e)
	    {
		FolderBrowserDialog dialog = new FolderBrowserDialog();
		dialog.Description = "Choose destination directory:";
		dialog.ShowNewFolderButton = true;
		dialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
		dialog.SelectedPath = ImageViewer.WorkingDirectory;
		if (dialog.ShowDialog() == DialogResult.OK)
		    {
			ImageViewer.WorkingDirectory = dialog.SelectedPath;
			ImagePicker cur = findCurrentPicker();
			if (cur != null) {
			    cur.CopySelectedTo(dialog.SelectedPath);
			    }
		    }
	    }

	void unpickfilesmen_Click(object sender, EventArgs e)
	    {
		ImagePicker container = findCurrentPicker();
		if (container == null)
		    {
			MessageBox.Show(
			    "No files are selected.",
			    "Remove Failed",
			    MessageBoxButtons.OK,
			    MessageBoxIcon.Warning,
			    MessageBoxDefaultButton.Button1
                            );
		    }
		else
		    {
			container.UnpickFiles();
		    }
	    }

	void printimagemen_Click(object sender, EventArgs e)
	    {
		ImageViewer vwr = findCurrentViewer();
		if (vwr == null)
		    {
			MessageBox.Show(
			    "No image viewer",
			    "Print Failed",
			    MessageBoxButtons.OK,
			    MessageBoxIcon.Error,
			    MessageBoxDefaultButton.Button1
                            );
		    }
		else
		    {
			vwr.Print();
		    }
	    }

	void printselectedmen_Click(object sender, EventArgs e)
	    {
		ImagePicker container = findCurrentPicker();
		if (container == null)
		    {
			MessageBox.Show(
			    "No image files are selected",
			    "Print Failed",
			    MessageBoxButtons.OK,
			    MessageBoxIcon.Error,
			    MessageBoxDefaultButton.Button1
                            );
		    }
		else
		    {
			container.PrintSelected();
		    }
	    }

	/// <summary>
	/// No null check is needed here or in undeletemen_Click, because findCurrentPicker always
	/// returns a picker.
	/// </summary>
	void purgedelmen_Click(object sender, EventArgs e)
	    {
		findCurrentPicker().PurgeDeleted();
	    }

	void undeletemen_Click(object sender, EventArgs e)
	    {
		findCurrentPicker().UndeleteDeleted();
	    }



	/// <summary>
	/// Opens the picker's selected file without taking focus (focus false), so the keyboard stays
	/// in the list. A load failure is shown as a warning instead of leaving the event handler.
	/// </summary>
	void picker_SelectionChanged(ImagePicker sender)
	    {
		ImagePickerLine file = sender.SelectedItem;
		if (file != null)
		    {
			try
			    {
				newViewer( file.file_, false );
			    }
			catch (SystemException ex)
			    {
				MessageBox.Show("File \"" + file.file_.fullname + "\": " + ex.Message, "Load Failed",
						MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			    }
		    }
	    }

	void picker_Bookmark(ImagePicker sender)
	    {
		ImagePickerLine file = sender.SelectedItem;
		if (file != null)
		    {
			AddBookmark( file.file_.fullname );
		    }
	    }

	/// <summary>
	/// A transform requested from a picker is applied to the current viewer, whose title is then
	/// refreshed. With no viewer open it is dropped.
	/// </summary>
	void picker_Effects(ImagePicker sender, ImageTransform transform)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			viewer.Apply(transform, true);
			viewer.UpdateFormTitle();
		    }
	    }

	/// <summary>
	/// State is loaded before the menus are checked, so the check marks reflect the loaded
	/// settings.
	/// </summary>
	void Form1_Load(object sender, EventArgs e)
	    {
		LoadState();
		checkMenusItems();
	    }
	void Form1_FormClosing(object sender, FormClosingEventArgs e)
	    {
		// The state is saved on every close, and closing is never cancelled here.
		SaveState();
	    }

	/// <summary>
	/// The bookmark's Tag holds the full path. ScanFile's result becomes the picker's selection,
	/// which can in turn raise SelectionChanged. Any exception is shown in full with ToString.
	/// </summary>
	void selectbookmark_Click(object sender, EventArgs e)
	    {
		string file = (string)((ToolStripMenuItem)sender).Tag;
		ImagePicker picker = findCurrentPicker();
		if (picker != null)
		    {
			try
			    {
				picker.SelectedItem = picker.ScanFile( file );
			    }
			catch (Exception ex)
			    {
				MessageBox.Show(
				    "Selection failure: " + ex.ToString(),
				    "Load Failed",
				    MessageBoxButtons.OK,
				    MessageBoxIcon.Error,
				    MessageBoxDefaultButton.Button1
				);
			    }
		    }
	    }
	void removebookmark_Click(object sender, EventArgs e)
	    {
		// The "Remove" item's Tag is the bookmark item itself, set by AddBookmark, so removing it
		// also removes this sub-item.
		ToolStripMenuItem mi = (ToolStripMenuItem)((ToolStripMenuItem)sender).Tag;
		bookmarkToolStripMenuItem_.DropDownItems.Remove(mi);
	    }

	void effects_Click(object sender, EventArgs e)
	    {
		// Works only for items whose Tag is an ImageTransform. The orientation and Invert Alpha
		// Mask items are wired this way.
		ImageTransform transform = (ImageTransform)((ToolStripMenuItem)sender).Tag;
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			viewer.Apply(transform, true);
			viewer.UpdateFormTitle();
		    }
	    }

	void genrotation_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			// The dialog object is itself the transform that gets applied, and only after the user
			// confirms with ok_. General Rotation and Resize pass true as Apply's second argument,
			// while the colour and blur dialogs below pass false.
			GenRotationTool form = new GenRotationTool(viewer);
			form.ShowDialog();
			if (form.ok_)
			    {
				viewer.Apply(form, true);
			    }
		    }
	    }
	void brightness_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			BrightnessTool form = new BrightnessTool(viewer);
			form.ShowDialog();
			if (form.ok_)
			    {
				viewer.Apply(form, false);
			    }
		    }
	    }

	void tint_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			TintTool form = new TintTool(viewer);
			form.ShowDialog();
			if (form.ok_)
			    {
				viewer.Apply(form, false);
			    }
		    }
	    }

	void saturation_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			SaturationTool form = new SaturationTool(viewer);
			form.ShowDialog();
			if (form.ok_)
			    {
				viewer.Apply(form, false);
			    }
		    }
	    }

	void blur_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			BlurTool form = new BlurTool(viewer);
			form.ShowDialog();
			if (form.ok_)
			    {
				viewer.Apply(form, false);
			    }
		    }
	    }

	void edgeburn_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			EdgeBurnTool form = new EdgeBurnTool(viewer);
			form.ShowDialog();
			if (form.ok_)
			    {
				viewer.Apply(form, false);
			    }
		    }
	    }

	void about_Click(object sender, EventArgs e)
	    {
		AboutDlg form = new AboutDlg();
		form.ShowDialog();
	    }

	void scale_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			ResizeTool form = new ResizeTool(viewer);
			form.ShowDialog();
			if (form.ok_)
			    {
				viewer.Apply(form, true);
			    }
		    }
	    }

	/// <summary>
	/// Undo acts only on the current viewer.
	/// </summary>
	void undo_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    {
			viewer.undo();
		    }
	    }

	void Form1_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
	    {
		// Drops go to the current picker, which is created if none exists. DragOver sets the
		// allowed effect through ImagePicker's static DragOverImpl, and the enter and leave
		// handlers do nothing.
		ImagePicker picker = findCurrentPicker();
		if (picker != null)
		    {
			picker.DragDropImpl(e);
		    }
	    }

	void Form1_DragEnter(object sender, DragEventArgs e)
	    {
	    }

	void Form1_DragLeave(object sender, EventArgs e)
	    {
	    }

	void Form1_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
	    {
		ImagePicker.DragOverImpl(e);
	    }


	//---- end menus ----

	void Form1_KeyCommand(KeyCommandArgs e)
	    {
		// Key commands from the form, pickers and viewers all come here. The modifier keys plus
		// the key are compared with top-level items, then with each one's direct children, in menu
		// order. The first match is clicked and the key is marked handled. Example: Ctrl+R does
		// not match Resize (Alt+R) but does match Rotate Right in Effects. Unmatched keys go to
		// the current picker.
		if (!e.handled_)
		    {
			Keys k = ModifierKeys | (Keys)e.key_;
			for (int i = 0; i < menuStrip_.Items.Count; ++i)
			    {
				// Every item in the strip and its first level must be a MyMenuItem for these casts
				// to succeed. AddBookmark creates MyMenuItem objects, so bookmark items satisfy
				// this.
				MyMenuItem m = (MyMenuItem)menuStrip_.Items[i];
				if (m.ShortcutKeys == k)
				    {
					m.FakeClick();
					e.handled_ = true;
					return;
				    }
				for (int j = 0; j < m.DropDownItems.Count; ++j)
				    {
					MyMenuItem n = (MyMenuItem)m.DropDownItems[j];
					if (n.ShortcutKeys == k)
					    {
						n.FakeClick();
						e.handled_ = true;
						return;
					    }
				    }
			    }
			ImagePicker picker = findCurrentPicker();
			if (picker != null)
			    {
				picker.ImagePicker_KeyCommand(e);
			    }
		    }
	    }

	/// <summary>
	/// Moves the focused viewer to the front of viewers_ by shifting earlier entries right.
	/// Example: [A,B,C] with C focused becomes [C,A,B]. vs and viewers_ are the same array, so
	/// writes through either name agree. The active mouse tool is told the current viewer in both
	/// paths, but menus are refreshed only when the viewer was not already first.
	/// </summary>
	void ImageViewer_GotFocus(object sender, EventArgs e)
	    {
		ImageViewer newviewer = sender as ImageViewer;
		if (newviewer != null)
		    {
			ImageViewer[] vs = viewers_;
			int sz = vs.Length;
			if (sz > 0 && newviewer == vs[0])
			    {
				if (ImageViewer.GlobalMouseTool != null)
				    {
					ImageViewer.GlobalMouseTool.CurrentViewer(newviewer);
				    }
				return;
			    }

			for (int i = 1; i < sz; ++i)
			    {
				if (vs[i] == newviewer)
				    {
					for (int j = i-1; j >= 0; --j)
					    vs[j+1] = vs[j];

					viewers_[0] = newviewer;
					break;
				    }
			    }
			checkMenusItems();

			if (ImageViewer.GlobalMouseTool != null)
			    {
				ImageViewer.GlobalMouseTool.CurrentViewer(newviewer);
			    }
		    }
	    }

	/// <summary>
	/// The same move-to-front as for viewers, without menu or tool updates. A picker not found in
	/// the array leaves it unchanged.
	/// </summary>
	void ImagePicker_GotFocus(object sender, EventArgs e)
	    {
		ImagePicker newpicker = sender as ImagePicker;
		if (newpicker != null)
		    {
			ImagePicker[] ps = pickers_;
			int sz = ps.Length;
			if (sz > 0 && newpicker == ps[0])
			    {
				return;
			    }

			for (int i = 1; i < sz; ++i)
			    {
				if (ps[i] == newpicker)
				    {
					for (int j = i-1; j >= 0; --j)
					    ps[j+1] = ps[j];
					pickers_[0] = newpicker;
					break;
				    }
			    }
		    }
	    }

	/// <summary>
	/// Removes the closed viewer by shifting later entries left, then shrinking the array by one.
	/// Example: [A,B,C] with B closed becomes [A,C]. If the front viewer closed, the next one
	/// becomes current. The active tool is told the new current viewer, or null when none remain.
	/// </summary>
	void ImageViewer_Closed(FocusableControl c)
	    {
		ImageViewer nv = c as ImageViewer;
		if (nv != null)
		    {
			ImageViewer[] vs = viewers_;
			int org = vs.Length;
			for (int i = 0; i < org; ++i)
			    {
				if (vs[i] == nv)
				    {
					for (int j = i + 1; j < org; ++j)
					    vs[j-1] = vs[j];
					Array.Resize(ref viewers_, org-1);

					if (ImageViewer.GlobalMouseTool != null)
					    {
						ImageViewer[] vs2 = viewers_;
						ImageViewer newcur;
						if (vs2.Length == 0)
						    newcur = null;
						else
						    newcur = vs2[0];

						ImageViewer.GlobalMouseTool.CurrentViewer( newcur );
					    }
					break;
				    }
			    }
		    }
	    }
	/// <summary>
	/// Removes the closed picker in the same way as ImageViewer_Closed. An unknown picker leaves
	/// the array unchanged.
	/// </summary>
	void ImagePicker_Closed(FocusableControl c)
	    {
		ImagePicker np = c as ImagePicker;
		if (np != null)
		    {
			ImagePicker[] ps = pickers_;
			int org = ps.Length;
			for (int i = 0; i < org; ++i)
			    {
				if (ps[i] == np)
				    {
					for (int j = i + 1; j < org; ++j)
					    ps[j-1] = ps[j];
					Array.Resize(ref pickers_, org-1);
					break;
				    }
			    }
		    }
	    }
	/// <summary>
	/// Clears the global only when the closed control is still the active tool. A tool replaced in
	/// useMouseTool does not wipe out the new one. The Mouse menu's check marks are not changed
	/// here.
	/// </summary>
	void MouseTool_Closed(FocusableControl c)
	    {
		if (ImageViewer.GlobalMouseTool == c)
		    {
			ImageViewer.GlobalMouseTool = null;
		    }
	    }

	/// <summary>
	/// The database may hand back a different ImageFile or null, so the returned value is the one
	/// added. The file is added to the current picker, which is then repainted.
	/// </summary>
	void ImageViewer_NewFileEvent(ImageFile f)
	    {
		f = imageData_.AddToDatabase(f);
		ImagePicker picker = findCurrentPicker();
		if (picker != null && f != null)
		    {
			picker.AddFile(f);
			picker.Invalidate();
		    }
	    }

	void SelectTool_SelectChangedHandler(ImageViewer viewer, SelectTool t)
	    {
		if (viewer != null)
		    viewer.MouseToolChanged();
	    }

	/// <summary>
	/// Always creates a new OverlayTool that takes the select tool's selection, then makes it
	/// active. useMouseTool closes the select tool's window and checks the Overlay item.
	/// TakeSelection runs before this form's handlers are attached.
	/// </summary>
	void SelectTool_SelectPasteHandler(SelectTool t)
	    {
		OverlayTool overlaytool = new OverlayTool(this, "Overlay Tool", imageData_);
		overlaytool.TakeSelection(t);
		overlaytool.OverlayChanged += new OverlayTool.OverlayChangedHandler(this.OverlayTool_OverlayChangedHandler);
		overlaytool.OverlaySelect += new OverlayTool.OverlaySelectHandler(this.OverlayTool_OverlaySelectHandler);
		useMouseTool(overlaytool, overlaymodemenu_);
	    }
	void SelectTool_SelectCopyToNewHandler(SelectTool t)
	    {
		// Always creates a separate viewer for the copied selection, whatever reuseViewer_ says.
		// It is filled before it is floated and focused.
		ImageViewer newviewer = createViewer();
		t.LoadSelection(newviewer);
		MakeFloater(newviewer);
		newviewer.Focus();
	    }

	void OverlayTool_OverlayChangedHandler(ImageViewer viewer, OverlayTool t)
	    {
		if (viewer != null)
		    viewer.MouseToolChanged();
	    }
	void OverlayTool_OverlaySelectHandler(OverlayTool t)
	    {
		// Switches back to selection by faking a click on the Select menu item, so
		// selectmodemenu_Click and useMouseTool run as for a real click.
		selectmodemenu_.FakeClick();
	    }

	void MeshWarpTool_MeshWarpChangedHandler(ImageViewer viewer, MeshWarpTool tool)
	    {
		if (viewer != null)
		    viewer.MouseToolChanged();
	    }
	void DeperspectTool_DeperspectChangedHandler(ImageViewer viewer, DeperspectTool tool)
	    {
		if (viewer != null)
		    viewer.MouseToolChanged();
	    }

	void quickbutton_Click(object sender, EventArgs e)
	    {
		// Every quick button's Tag is the menu item it stands for.
		MyMenuItem m = (MyMenuItem)((Button)sender).Tag;
		m.FakeClick();
	    }

	/// <summary>
	/// Returns the bookmark paths, skipping item 0 ("Add Bookmark"). Example: Add Bookmark plus two
	/// bookmarks gives an array of two paths.
	/// </summary>
	public string[] GetBookmarks()
	    {
		ToolStripItemCollection bookmarks = bookmarkToolStripMenuItem_.DropDownItems;
		string[] s = new string[ bookmarks.Count-1 ];
		for (int i = 1; i < bookmarks.Count; ++i)
		    {
			ToolStripItem mi = bookmarks[i];
			s[i-1] = (string)mi.Tag;
		    }
		return s;
	    }
	/// <summary>
	/// Each path goes through AddBookmark, so paths already present are not added twice.
	/// </summary>
	public void SetBookmarks(string[] bookmarks)
	    {
		for (int i = 0; i < bookmarks.Length; ++i)
		    AddBookmark( bookmarks[i] );
	    }

	/// <summary>
	/// Applies the current fonts again and runs placeWidgets, so the window refits to the new
	/// sizes. Layout is suspended around the change.
	/// </summary>
	public void ResetFonts()
	    {
		SuspendLayout();
		menuStrip_.SuspendLayout();

		Font = MyStyle.BaseFont;
		menuStrip_.Font = MyStyle.LabelFont;
		placeWidgets();

		menuStrip_.ResumeLayout();
		ResumeLayout();
	    }

	[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool disposing)
	    {
		// Cleanup runs only on an explicit dispose, and the finally block disposes the base form
		// even if Cleanup throws. A failed constructor calls base.Dispose(true) directly and skips
		// Cleanup.
		if (disposing)
		    {
			try
			    {
				Cleanup();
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

}
