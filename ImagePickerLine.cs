using System;
using System.Drawing;

namespace light {
	/// <summary>
	/// One picker entry wrapping an ImageFile; next_ chains entries into a singly linked list.
	/// </summary>
	public class ImagePickerLine : PrintSource {
		// simple public fields
		
		public ImageFile file_;
		public int index_;
		public SelectionState select_;
		public ImagePickerLine next_;
		public string[] dispcache_;			// list of field values for display in dialog
		public IComparable[] sortcache_;	// list of sort keys for printing

		/// <summary>
		/// A new line starts unselected, with index -1, no successor and no cached display or sort
		/// values.
		/// </summary>
		public ImagePickerLine(ImageFile file) {
			file_ = file;
			index_ = -1;
			select_ = SelectionState.None;
			next_ = null;
			dispcache_ = null;
			sortcache_ = null;
		}

		/// <summary>
		/// Sizing and rendering go straight to the file; subclasses may override both.
		/// </summary>
		public virtual Size GetImageSize(ImageDatabase imageData, bool crop)
		{
			return file_.GetImageSize(imageData, crop);
		}

		public virtual unsafe void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, bool flip, bool crop)
		{
			file_.RenderImage(imageData, target, flip, crop);
		}
	}
}
