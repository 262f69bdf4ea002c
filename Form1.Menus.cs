using System;
using System.Windows.Forms;

namespace light
{
    internal partial class Form1
    {
	// Resize menu: each item's Tag is its ResizeModeList value.
	protected void resize_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    viewer.ResizeMode = (ResizeModeList)(int)((MyMenuItem)sender).Tag;
		checkMenusItems();
	    }

	// Sample menu: each item's Tag is its ScalingMethodList value.
	protected void sample_Click(object sender, EventArgs e)
	    {
		ImageViewer viewer = findCurrentViewer();
		if (viewer != null)
		    viewer.ScalingMethod = (ScalingMethodList)(int)((MyMenuItem)sender).Tag;
		checkMenusItems();
	    }

	// Grab Mode: its Tag is the MouseModeList value.
	protected void mousemodemenu_Click(object sender, EventArgs e)
	    {
		// MouseMode is static, so the change reaches every viewer, and each cursor is refreshed
		// below.
		ImageViewer.MouseMode = (MouseModeList)(int)((MyMenuItem)sender).Tag;
		// Only the clicked item stays checked, which also unchecks whichever tool item was
		// checked.
		foreach (MyMenuItem m in mousemenus_)
		    m.Checked = (m == sender);
		foreach (ImageViewer nv in viewers_)
		    nv.fixCursor();
	    }

	// Check the resize and sample items that match the current viewer.
	protected void checkMenusItems()
	    {
		// With no viewer open, every resize and sample item ends up unchecked.
		ImageViewer viewer = findCurrentViewer();
		foreach (MyMenuItem m in resizemenus_)
		    m.Checked = viewer != null && (int)m.Tag == (int)viewer.ResizeMode;
		foreach (MyMenuItem m in samplemenus_)
		    m.Checked = viewer != null && (int)m.Tag == (int)viewer.ScalingMethod;
	    }

	/// <summary>
	/// WinForms drag-and-drop and the common dialogs need a single-threaded apartment.
	/// </summary>
	[STAThread]
	static void Main()
	    {
		Application.Run(new Form1());
	    }
    }
}
