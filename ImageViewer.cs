/*
 * A Windows Forms control that holds one image as a native RawLayer, shows it scaled and panned,
 * and lets the user edit it with transforms or mouse tools, keeping three undo levels. Every load
 * path (loadFile, loadLayer, UpdateNotify, ReadSerializer) frees the old layers with clearContent,
 * installs the new raw_ and then calls loadedFile, which sets the crop rectangle, resets scale and
 * center when needReset_ is set, and renders. render turns raw_ into the cached bitmap image_ at
 * the current scale and center. paint copies image_ into a double buffer, adds tool annotations
 * and shows it. The Paint handler creates the graphics objects lazily, and deleteGraphics drops
 * them on size or colour changes. Mouse mode, the mouse tool, the save settings and the working
 * directory are static, so all viewers share them.
 */
namespace light
{
	using System;
	using System.Runtime.CompilerServices;

	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Windows.Forms;
	using System.IO;

	public partial class ImageViewer : FocusableControl, PrintSource
	{
		// Static variables
		protected static MouseTool	globalMouseTool_ = null;
		/// <summary>
		/// Shared by every viewer; fixCursor and the three mouse handlers switch on it, except in
		/// crippled viewers, which always pan.
		/// </summary>
		protected static MouseModeList	mouseMode_ = MouseModeList.MouseTransform;
		/// <summary>
		/// Counter that init pre-increments, so the first viewer gets ID 1 and each later one the
		/// next number.
		/// </summary>
		protected static int		lastid_ = 0;

		/// <summary>
		/// When true, maybeSave asks before saving; when false it saves straight to the current
		/// file, or opens the save dialog for an image with no file.
		/// </summary>
		public static bool		confirm_ = true;
		/// <summary>
		/// When true, loadedFile marks a freshly loaded image as modified if it has an orientation
		/// property whose value isn't 1.
		/// </summary>
		public static bool		fixOrientation_ = true;
		/// <summary>
		/// Chooses the one filter saveAs offers, compared ignoring case; a value other than nlt,
		/// jpg, bmp, gif, tif or png makes saveAs return without showing a dialog.
		/// </summary>
		public static string		saveSuffix_ = "jpg";
		/// <summary>
		/// Passed unchanged to ImageDatabase.SaveFile on every save.
		/// </summary>
		public static int		saveQuality_ = 95;
		/// <summary>
		/// Stays null until the WorkingDirectory getter first fills it from the process's current
		/// directory; saveAs then moves it to the folder of each file saved.
		/// </summary>
		public static string		workingDir_ = null;

		/// <summary>
		/// TIFF/EXIF Orientation tag, looked up in the layer's properties by loadedFile.
		/// </summary>
		private const uint		tiffOrientationTag_ = 274;
		/// <summary>
		/// Property item id whose value thumbFrom decodes as an embedded image.
		/// </summary>
		private const int		thumbnailDataTag_ = 0x501B;

		// Instance variables
		public	delegate void NewFileEventHandler(ImageFile file);

		// Fields
			// The Main Image
		protected		ImageDatabase		imageData_;
		/// <summary>
		/// The layer being shown and edited, owned by this viewer: whenever it is replaced it is
		/// released with RawLayerRelease and then freed with delete. Null means nothing is loaded;
		/// a layer whose target_ is null counts as an invalid image and is drawn as background
		/// only.
		/// </summary>
		unsafe protected	RawLayer	       *raw_;

			// Undo Image
		unsafe protected	RawLayer	       *undo0_;
		/// <summary>
		/// undo0_ is the newest saved state and undo2_ the oldest; prepareUndo shifts them down and
		/// undo shifts them back up, and each is owned and freed like raw_.
		/// </summary>
		unsafe protected	RawLayer	       *undo1_;
		unsafe protected	RawLayer	       *undo2_;

			// Scaling
		protected		System.Drawing.SizeF	scale_;
		/// <summary>
		/// Single renders with Target24ScaleRender; Linear samples with 2 and any other value with
		/// 3 in Target24SampleRender. init starts it at Quadratic.
		/// </summary>
		protected		ScalingMethodList	method_;

			// Scroll
		protected		System.Drawing.PointF	center_;
		/// <summary>
		/// Set by each load so that loadedFile recomputes scale and center once; ReadSerializer
		/// clears it so the restored view survives the load.
		/// </summary>
		protected		bool		needReset_;
		/// <summary>
		/// Range of allowed center_ values in layer units, recomputed by every render; on an axis
		/// where the image fits inside the view its size is 0, which pins the center to the middle
		/// of the image.
		/// </summary>
		protected		System.Drawing.RectangleF centerLimit_;

			// Cropping
		protected		System.Drawing.RectangleF  croprect_;

			// Display Cache
		protected	System.Drawing.Bitmap		image_;
		/// <summary>
		/// Layer-space rectangle that image_ covers, from ScaleBaseViewRect; paint places image_ at
		/// its top-left corner and endGrab re-renders once the visible area leaves it.
		/// </summary>
		protected	System.Drawing.RectangleF	imageview_;

		protected	ImageFile			file_;
		/// <summary>
		/// True only while SaveFile runs: the title shows "(saving)" and UpdateNotify ignores the
		/// notifications the save itself causes.
		/// </summary>
		protected	bool				inSave_;

		protected	Graphics		graph_;
		protected	Brush			bgbrush_;
		protected	Brush			fadebrush_;
		/// <summary>
		/// graph_, bgbrush_ and doublebuf_ are created together by the Paint handler and disposed
		/// together by deleteGraphics.
		/// </summary>
		protected	BufferedGraphics	doublebuf_;

		protected	ResizeModeList	resizeMode_;

		protected	bool		mouseActive_;
		protected	Point		lastmousepos_;

		protected	bool		modified_;
		/// <summary>
		/// A crippled viewer only pans with the left button: it uses no mouse tool, draws no
		/// annotations and accepts no drops.
		/// </summary>
		protected	bool		crippled_;

		/// <summary>
		/// Cached result of getComputedStats; set to null after every change to the pixels so the
		/// next read recomputes it.
		/// </summary>
		protected	ComputedStats	stats_;

		protected	NewFileEventHandler	newfilehandler_;

		protected	int		id_;

		/// <summary>
		/// Form whose FormClosing event addCleanup has subscribed to, kept so the handler can be
		/// moved when the control changes forms.
		/// </summary>
		protected	System.Windows.Forms.Form	myform_;

		// Constructor
		public ImageViewer(Control parent, string name, ImageDatabase imageData, bool crippled) :
			base(parent, name)
		{
			// If init throws, the finally block disposes whatever it had already built, and the
			// exception still reaches the caller.
			bool success = false;
			try {
				init(imageData, crippled);
				success = true;
			} finally {
				if (!success) Dispose(true);
			}
		}

		/// <summary>
		/// Same as the four-argument constructor with crippled set to false.
		/// </summary>
		public ImageViewer(Control parent, string name, ImageDatabase imageData) :
			base(parent, name)
		{
			bool success = false;
			try {
				init(imageData, false);
				success = true;
			} finally {
				if (!success) Dispose(true);
			}
		}

		// Public methods
		private void disposeContent()
		{
			clearContent();
			deleteGraphics();
		}

		/// <summary>
		/// With disposing true it frees the native layers and the graphics objects, and
		/// base.Dispose runs in the finally block even if that cleanup throws. The finalizer path
		/// (disposing false) calls only the base.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				try {
					disposeContent();
				} finally {
					base.Dispose(true);
				}
			} else {
				base.Dispose(false);
			}
		}

		/// <summary>
		/// maybeSave runs first so that unsaved edits can be written before clearContent discards
		/// them. A null from LoadFile means the layer isn't available yet. An asynchronous call
		/// then returns with the old image still shown but needReset_ left set. A synchronous call
		/// keeps polling every 50 ms with no limit until a layer arrives.
		/// </summary>
		unsafe public void loadFile(ImageFile file, bool synchronous)
		{
			maybeSave();

			needReset_ = true;
			RawLayer *layer = imageData_.LoadFile(file);
			if (layer == null) {
				if (!synchronous) return;
				do {
					Module1.Sleep(50);
					layer = imageData_.LoadFile(file);
				} while (layer == null);
			}
			// file_ has to be set before loadedFile runs, because loadedFile reads the crop
			// rectangle and the name from it; clearContent leaves file_ alone.
			file_ = file;
			clearContent();
			raw_ = layer;

			loadedFile();
		}

		public void loadFile(string filename, bool synchronous)
		{
			// A null from AddToDatabase makes the call do nothing, without a message.
			ImageFile file = imageData_.AddToDatabase(filename);
			if (file == null) return;
			loadFile(file, synchronous);
		}

		/// <summary>
		/// The title is refreshed before and after the save so that "(saving)" appears and
		/// disappears. If SaveFile throws, the finally block still clears inSave_, but file_,
		/// modified_ and the name stay as they were. On success the viewer switches to the saved
		/// file and takes its name from file[1].
		/// </summary>
		unsafe public void saveFile(ImageFile file)
		{
			if (raw_ == null || file == null) return;
			inSave_ = true;
			UpdateFormTitle();
			try {
				imageData_.SaveFile(file, raw_, saveQuality_);
			} finally {
				inSave_ = false;
				UpdateFormTitle();
			}
			file_ = file;
			modified_ = false;
			Name = file[1].ToString();
			UpdateFormTitle();
		}

		unsafe public void loadTestImage(int which)
		{
			// The test layer is handed over to loadLayer, which takes ownership of it; the viewer
			// gets no file.
			loadLayer(Module1.NewTestImage(which),
				  "Test Image " + which.ToString());
		}

		/// <summary>
		/// Each 8-bit colour channel is multiplied by 257 to fill the 16-bit range, so 255 becomes
		/// 65535 and 0 stays 0. The resize job gets an empty target, the requested size and that
		/// fill colour, and its result is moved into a newly allocated layer that loadLayer then
		/// owns.
		/// </summary>
		unsafe public void loadNewImage(Size size, Color color)
		{
			PixelTargetRaw target = new PixelTargetRaw();
			RawCenterResizeJob job = new RawCenterResizeJob();
			job.target = &target;
			job.newwidth = size.Width;
			job.newheight = size.Height;
			job.fill.red_ = (ushort)(color.R * 257);
			job.fill.green_ = (ushort)(color.G * 257);
			job.fill.blue_ = (ushort)(color.B * 257);
			job.fill.alpha_ = (ushort)(color.A * 257);
			Module1.RawCenterResize(&job);
			RawLayer *l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
			Module1.RawTargetMoveToLayer(&target, l);
			loadLayer(l, "New Image");
		}

		/// <summary>
		/// Only the first property item with the thumbnail id is used, because the layer check
		/// skips any later ones. An ArgumentException from opening the file or decoding the
		/// thumbnail is swallowed and handled the same way as a missing thumbnail, with a message
		/// box.
		/// </summary>
		unsafe public void thumbFrom(string path)
		{
			RawLayer *l = null;
			try {
				using (Bitmap bm = new Bitmap(path))
				foreach (PropertyItem p in bm.PropertyItems)
				{
					if (p.Id == thumbnailDataTag_ && l == null)
					{
						using (Bitmap thumb = new Bitmap(new MemoryStream(p.Value)))
							l = ImageDatabase.BitmapToLayer(thumb, OrientationList.BOTTOM_LEFT, null);
					}
				}
			} catch (ArgumentException) {
			}
			if (l == null)
			{
				MessageBox.Show("No thumbnail in \"" + path + "\"", "No Thumbnail",
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation,
						MessageBoxDefaultButton.Button1);
				return;
			}
			loadLayer(l, "Thumbnail of " + Path.GetFileName(path));
		}

		/// <summary>
		/// Takes ownership of l. With file_ set to null, a later save always goes through saveAs,
		/// and loadedFile resets the crop rectangle to "none".
		/// </summary>
		unsafe public void loadLayer(RawLayer *l, string name)
		{
			maybeSave();
			clearContent();
			needReset_ = true;
			file_ = null;
			Name = name;
			raw_ = l;
			loadedFile();
		}

		/// <summary>
		/// prepareUndo runs before the transform, so the state before the edit is pushed even if
		/// perform then returns null and nothing else changes. If perform returns raw_ itself, the
		/// layer was edited in place and nothing is freed. Otherwise the old layer is freed and
		/// replaced. The crop rectangle is clamped again because the transform may have changed the
		/// image size.
		/// </summary>
		unsafe public void Apply(ImageTransform transform, bool recenter)
		{
			if (raw_ == null) {
				return;
			}

			prepareUndo();			
			RawLayer *l = transform.perform(raw_);
			if (l != null)
			{
				if (l != raw_)
				{
					RawLayer *old = raw_;
					if (old != null)
					{
						Module1.RawLayerRelease(old);
						Module1.delete(old);
					}

					raw_ = l;
				}

				modified_ = true;
				stats_ = null;

				croprect_ = FixCropRect(croprect_);

				ImageFile f = file_;
				if (f != null) f.CropRectangle = croprect_;
				if (recenter) {
					resetScale();
					resetCenter();
				}
				render();
				UpdateFormTitle();
			}
		}

		/// <summary>
		/// Replaces this viewer's image with the source viewer's layer, transformed if a transform
		/// is given, without pushing an undo state. With no transform, a new layer is initialised
		/// and assigned from the source with op_assign. The rest matches Apply, and addCleanup
		/// hooks this viewer's form.
		/// </summary>
		unsafe public void CopyAndApply(ImageViewer src, ImageTransform transform, bool recenter)
		{
			RawLayer *srcraw = src.raw_;
			if (srcraw == null) return;

			RawLayer *l;
			if (transform == null)
			{
				l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
				if (l != null) {
					l = l->op_assign(src.raw_);
				}
			}
			else
			{
				l = transform.perform(srcraw);
			}

			if (l != null)
			{
				RawLayer *old = raw_;
				if (l != old)
				{
					if (old != null) {
						Module1.RawLayerRelease(old);
						Module1.delete(old);
					}
					raw_ = l;
				}

				modified_ = true;
				stats_ = null;

				addCleanup();

				croprect_ = FixCropRect(croprect_);

				ImageFile f = file_;
				if (f != null) f.CropRectangle = croprect_;
				if (recenter) {
					resetScale();
					resetCenter();
				}
				render();
				UpdateFormTitle();
			}
		}

		/// <summary>
		/// Leaves raw_ in place and doesn't touch modified_ or the undo stack. If the transform
		/// returns raw_ itself, a new layer assigned from it is returned instead, so the caller
		/// never receives the viewer's own layer. The caller owns whatever comes back.
		/// </summary>
		unsafe public RawLayer *ApplyAndReturn(ImageTransform transform)
		{
			RawLayer* l = raw_;
			
			if (l == null) return null;

			RawLayer *result = transform.perform(l);
			if (result == null || result != raw_) return result;
			var copy = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
			if (copy != null) copy = copy->op_assign(result);
			return copy;
		}

		public void save()
		{
			// Without a file it always asks for a name; with a file it writes only when there are
			// unsaved changes.
			if (file_ == null) saveAs(); 
			else if (modified_) saveFile(file_);
		}

		unsafe public void saveAs()
		{
			// The suffix test comes before the raw_ check, so an unknown suffix returns even when
			// an image is loaded.
			string filter;
			if (String.Equals(saveSuffix_, "nlt", StringComparison.CurrentCultureIgnoreCase)) 
				filter = "Negative Light|*.nlt";
				else if (String.Equals(saveSuffix_, "jpg", StringComparison.CurrentCultureIgnoreCase))
				filter = "JPEG|*.jpg;*.jpeg;*.jpe;*.jfif";
				else if (String.Equals(saveSuffix_, "bmp", StringComparison.CurrentCultureIgnoreCase))
				filter = "BMP|*.bmp;*.dib;*.rle";
				else if (String.Equals(saveSuffix_, "gif", StringComparison.CurrentCultureIgnoreCase))
				filter = "GIF|*.gif";
				else if (String.Equals(saveSuffix_, "tif", StringComparison.CurrentCultureIgnoreCase))
				filter = "TIFF|*.tif;*.tiff";
				else if (String.Equals(saveSuffix_, "png", StringComparison.CurrentCultureIgnoreCase))
				filter = "PNG|*.png";
			else return;
			if (raw_ == null) return;

			SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
			dlg.Filter = filter;
			dlg.InitialDirectory = WorkingDirectory;
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				string fullname = dlg.FileName;
				// Later dialogs open in the folder of the file just saved.
				WorkingDirectory = Directory.GetParent(fullname).FullName;

				ImageFile newfile = new ImageFile();
				newfile.fullname = fullname;
				ImageFile oldfile = file_;
				// The new ImageFile records the path of the file it came from, if there was one,
				// in its original field.
				if (oldfile != null) newfile.original = oldfile.fullname;
				saveFile(newfile);
				// Listeners hear about the new file only after saveFile has finished.
				if (newfilehandler_ != null) newfilehandler_(newfile);
			}
		}

		/// <summary>
		/// modified_ is cleared before loading so that maybeSave inside loadFile doesn't offer to
		/// save the edits being thrown away. The reload is asynchronous: if the database can't
		/// supply the layer at once, the current image stays on screen, now marked unmodified.
		/// </summary>
		public void revert()
		{
			if (modified_)
			{
				ImageFile file = file_;
				if (file != null)
				{
					modified_ = false;
					loadFile(file, false);
				}
			}
		}

		/// <summary>
		/// Loads only the first dropped entry that isn't a directory and has an extension ImageFile
		/// accepts; the extension is checked without its dot, so ".jpg" is tested as "jpg". A
		/// SystemException from loading is shown in a message box, but the drop is still reported
		/// as a link. If nothing qualifies, the effect is None.
		/// </summary>
		public void DragDropImpl(DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
				for (int i = 0; i < filenames.Length; i++)
				{
					FileInfo fi = new FileInfo(filenames[i]);
					if ((fi.Attributes & FileAttributes.Directory) == 0)
					{
						String ext = fi.Extension;
						if (ext != null && ext.Length > 1 &&
						    ImageFile.ValidFileNameExtention(ext.Substring(1)))
						{
							SystemException excp = null;
							try {
								loadFile(fi.FullName, false);
							} catch (SystemException e2) {
								excp = e2;
								String s = excp.Message;
								
								MessageBox.Show(
									"File \"" + filenames[i] + "\": " + s,
									s, MessageBoxButtons.OK,
									MessageBoxIcon.Exclamation,
									MessageBoxDefaultButton.Button1);
							}
							e.Effect = DragDropEffects.Link;
							return;
						}
					}
				}
			}
			e.Effect = DragDropEffects.None;
		}

		/// <summary>
		/// Uses the same test as DragDropImpl, so the cursor shows a link exactly when a drop would
		/// try to load a file.
		/// </summary>
		public static void DragOverImpl(DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
				for (int i = 0; i < filenames.Length; i++)
				{
					FileInfo fi = new FileInfo(filenames[i]);
					if ((fi.Attributes & FileAttributes.Directory) == 0)
					{
						String ext =fi.Extension;
						if (ext != null && ext.Length > 1 &&
						    ImageFile.ValidFileNameExtention(ext.Substring(1)))
						{
							e.Effect = DragDropEffects.Link;
							return;
						}
					}
				}
			}
			e.Effect = DragDropEffects.None;
		}

		/// <summary>
		/// A crippled viewer always shows the hand; otherwise the cursor follows the shared mouse
		/// mode, and a tool mode with no tool falls back to the arrow.
		/// </summary>
		public void fixCursor()
		{
			if (crippled_) {
				Cursor = Cursors.Hand;
				return;
			}

			switch (mouseMode_)
			{
			case MouseModeList.MouseTransform:
				Cursor = Cursors.Hand;
				break;

			case MouseModeList.MouseTool:
				MouseTool tool = CurrentMouseTool;
				if (tool != null)
					Cursor = tool.GetCursor();
				else	Cursor = Cursors.Arrow;
				break;
			}
		}

		/// <summary>
		/// Frees the oldest state, shifts the other two down, and puts a new layer assigned from
		/// raw_ with op_assign into undo0_. Nothing happens when no image is loaded.
		/// </summary>
		unsafe protected void prepareUndo()
		{
			RawLayer *l = raw_;
			if (l == null) return;
			RawLayer *old = undo2_;
			if (old != null)
			{
				Module1.RawLayerRelease(old);
				Module1.delete(old);
			}
			undo2_ = undo1_;
			undo1_ = undo0_;
			undo0_ = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)))->op_assign(l);
		}

		/// <summary>
		/// The current layer is freed and undo0_ takes its place; undo2_ becomes empty, so at most
		/// three steps can be undone and there is no redo. The tool is told through ExtraUndo. The
		/// scale is reset but the center isn't, and the image is marked modified even if this
		/// returns it to its saved state.
		/// </summary>
		unsafe public void undo()
		{
			RawLayer *l = raw_;
			if (l == null || l->target_ == null) return;
			
			if (undo0_ == null) {
				MessageBox.Show("No more undos available", "Failed Undo",
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation,
						MessageBoxDefaultButton.Button1);
				return;
			}
			RawLayer *old = raw_;
			Module1.RawLayerRelease(old);
			Module1.delete(old);

			raw_ = undo0_;
			undo0_ = undo1_;
			undo1_ = undo2_;
			undo2_ = null;
			stats_ = null;

			MouseTool tool = CurrentMouseTool;
			if (tool != null) tool.ExtraUndo();
			
			resetScale();
			render();
			modified_ = true;
			UpdateFormTitle();
		}

		/// <summary>
		/// Reacts only to notices for this viewer's own file, compared by exact full path, and
		/// ignores them during its own save. With reloadview, clearContent drops the edits and undo
		/// states without asking if the layer is available now; needReset_ isn't set, so scale and
		/// center stay. Otherwise only the name is refreshed.
		/// </summary>
		unsafe public void UpdateNotify(ImageFile f, bool reloadview)
		{
			if (inSave_ || file_ == null)
				return;
			if (!String.Equals(f.fullname, file_.fullname))
				return;

			file_ = f;
			if (reloadview)
			{
				RawLayer *newraw = imageData_.LoadFile(f);
				if (newraw != null) {
					clearContent();
					raw_ = newraw;
					loadedFile();
				}

			} else {
				Name = f[1].ToString();
				UpdateFormTitle();
			}
		}

		unsafe public void Print()
		{
			if (raw_ != null && raw_->target_ != null)
			{
				// The viewer itself is the only print source, through its PrintSource methods
				// GetImageSize and RenderImage.
				PrintSource[] list = new PrintSource[1];
				list[0] = this;
				new PrintTool(imageData_, list).Print();
			}
			else
			{
				MessageBox.Show("No image in viewer", "Print Failed",
						MessageBoxButtons.OK,
						MessageBoxIcon.Hand,
						MessageBoxDefaultButton.Button1);
			}
		}

		unsafe public void imageProps()
		{
			RawLayer *l = raw_;
			if (l == null)
			{
				MessageBox.Show("No image in viewer", "No Image",
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation,
						MessageBoxDefaultButton.Button1);
			}
			else
			{
				// The dialog works directly on raw_, and the viewer counts as modified only when
				// the dialog reports a change.
				var dlg = new ImagePropForm(l);
				dlg.ShowDialog();
				if (dlg.modified_) {
					modified_ = true;
					UpdateFormTitle();
				}
			}
		}

		/// <summary>
		/// A negative width or height is the "no crop" marker and is returned unchanged; with no
		/// valid image the result is that marker. Otherwise the edges are rounded outwards to whole
		/// pixels, clamped to the layer and put back in order. Example on a 40×30 layer: (-3.5,
		/// 10.2, 50, 20) gives left floor(-3.5) = -4 → 0, right ceil(46.5) = 47 → 40, top 10,
		/// bottom ceil(30.2) = 31 → 30, so the result is (0, 10, 40, 20).
		/// </summary>
		unsafe public RectangleF FixCropRect(RectangleF croprect)
		{
			if (croprect.Width < 0 || croprect.Height < 0) {
				return croprect;
			}
			RawLayer *l = raw_;
			if (l == null || l->target_ == null) {
				croprect.X = 0;
				croprect.Y = 0;
				croprect.Width = -1;
				croprect.Height = -1;
				return croprect;
			}
			float W = (float)l->width_;
			float H = (float)l->height_;
			float x = (float)Math.Floor(croprect.X);
			if (x < 0) x = 0; else if (x > W) x = W;
			float r = (float)Math.Ceiling(croprect.Right);
			if (r < 0) r = 0; else if (r > W) r = W;
			float y = (float)Math.Floor(croprect.Y);
			if (y < 0) y = 0; else if (y > H) y = H;
			float b = (float)Math.Ceiling(croprect.Bottom);
			if (b < 0) b = 0; else if (b > H) b = H;
			if (x > r) { float t = x; x = r; r = t; }
			if (y > b) { float t = y; y = b; b = t; }

			croprect.X = x;
			croprect.Y = y;
			croprect.Width = r - x;
			croprect.Height = b - y;
			return croprect;
		}

		// Accessor functions
		public int ID
		{
			get {
				return id_;
			}
		}

		public ImageFile SourceFile 
		{
			get {
				return file_;
			}
		}

		public ResizeModeList ResizeMode
		{
			get {
				return resizeMode_;
			}
			// CropFit re-centers on the crop rectangle; the other modes keep the current center
			// and let render clamp it to the new limits.
			set {
				resizeMode_ = value;
				if (value == ResizeModeList.CropFit) {
					resetCenter();
				}
				resetScale();
				render();
				UpdateFormTitle();
			}
		}

		public static MouseModeList MouseMode
		{
			get {
				return mouseMode_;
			}
			set {
				mouseMode_ = value;
			}
		}

		public ScalingMethodList ScalingMethod
		{
			get {
				return method_;
			}

			set {
				method_ = value;
				render();
				UpdateFormTitle();
			}
		}
		
		// This always sets the scale to FreeScale.
		public SizeF ScalingFactors
		{
			get {
				return scale_;
			}
			
			set {
				resizeMode_ = ResizeModeList.FreeScale;
				scale_ = value;
				render();
				UpdateFormTitle();
			}
		}

		public RectangleF CenterLimitRectangle
		{
			get {
				return centerLimit_;
			}
		}

		// This doesn't trigger a "reset" when resizeMode_ changes.
		public PointF Center
		{
			get {
				return center_;
			}
			
			set {
				center_ = value;
				render();
			}
		}

		/// <summary>
		/// Comes from the cached statistics, so repeated reads don't rescan the pixels until an
		/// edit clears stats_.
		/// </summary>
		public double CenterBrightness
		{
			get {
				return getComputedStats().centerBright_;
			}
		}

		public RectangleF CroppingRectangle
		{
			get {
				return croprect_;
			}

			// The value is stored as given, without FixCropRect, and also written to the file so a
			// later load restores it.
			set
			{
				croprect_ = value;
				ImageFile f = file_;
				if (f != null) f.CropRectangle = value;
				if (resizeMode_ == ResizeModeList.CropFit) {
					resetScale();
					resetCenter();
				}
			}
		}

		/// <summary>
		/// Every viewer returns the same shared tool.
		/// </summary>
		public MouseTool CurrentMouseTool
		{
			get {
				return globalMouseTool_;
			}
		}

		public static MouseTool GlobalMouseTool
		{
			get {
				return globalMouseTool_;
			}
			set {
				globalMouseTool_ = value;
			}
		}

		public static string WorkingDirectory
		{
			get {
				if (workingDir_ == null) {
					workingDir_ = Directory.GetCurrentDirectory();
				}
				return workingDir_;
			}
			set {
				workingDir_ = value;
			}
		}

		/// <summary>
		/// Maps a client pixel to layer coordinates around the view's middle. Example: a
		/// 600-pixel-wide client, scale 2 and center_.X 100 turn client X 400 into 100 + (400 -
		/// 300) / 2 = 150.
		/// </summary>
		public PointF ClientPointToLayer(Point p)
		{
			var s = Size;
			float halfW = s.Width * 0.5f;
			float halfH = s.Height * 0.5f;
			float horiz = p.X - halfW;
			float deltax = horiz / scale_.Width;
			float vert = p.Y - halfH;
			float deltay = vert / scale_.Height;
			return new PointF(center_.X + deltax, center_.Y + deltay);
		}

		/// <summary>
		/// Inverse of ClientPointToLayer, rounding down to whole pixels: layer X 150 under the same
		/// view gives 2 × (150 - 100) + 300 = 400.
		/// </summary>
		public Point LayerPointToClient(PointF p)
		{
			var s = Size;
			float halfW = s.Width * 0.5f;
			float halfH = s.Height * 0.5f;
			float vert = p.Y - center_.Y;
			float outy = scale_.Height * vert + halfH;
			float outfy = (float)Math.Floor(outy);
			float horiz = p.X - center_.X;
			float outx = scale_.Width * horiz + halfW;
			return new Point((int)(float)Math.Floor(outx), (int)outfy);
		}

		/// <summary>
		/// PrintSource form of the method; the database argument isn't used.
		/// </summary>
		virtual public Size GetImageSize(ImageDatabase  imageData,
						 bool crop)
		{
			return GetImageSize(crop);
		}

		/// <summary>
		/// A crop rectangle with positive size gives the cropped size with its float sides
		/// truncated; no valid image gives 0×0.
		/// </summary>
		unsafe public Size GetImageSize(bool crop)
		{
			RawLayer *layer = raw_;
			if (layer == null || layer->target_ == null) {
				return new Size(0, 0);
			}
			if (crop) {
				if (croprect_.Width > 0 && croprect_.Height > 0) {
					return new Size((int)croprect_.Width, (int)croprect_.Height);
				}
			}
			return new Size(layer->width_, layer->height_);
		}

		/// <summary>
		/// PrintSource form of the method; the database argument isn't used.
		/// </summary>
		virtual unsafe public void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB *target, bool flip, bool crop)
		{
			RenderImage(target, flip, crop);
		}

		public override Size MinimumSize
		{
			get {
				return new Size(10, 10);
			}
		}

		public NewFileEventHandler NewFileEvent
		{
			get {
				return newfilehandler_;
			}
			set {
				newfilehandler_ = value;
			}
		}
	
		/// <summary>
		/// The tool gets a chance to redraw into raw_ when its settings change, and a render
		/// follows whatever the tool did.
		/// </summary>
		unsafe public void MouseToolChanged()
		{
			MouseTool tool = CurrentMouseTool;
			if (tool != null) {
				tool.PropertyChangeDraw(raw_, this);
				render();
			}
		}

		unsafe public void ReadSerializer(ImageViewerSerializer s)
		{
			// The view settings are restored first, and needReset_ is cleared so that loadedFile
			// keeps the restored scale and center.
			resizeMode_ = (ResizeModeList)s.resizeMode_;
			method_ = (ScalingMethodList)s.scalingMethod_;

			scale_ = s.scale_;

			center_ = s.center_;

			croprect_ = s.croprect_;

			needReset_ = false;

			ReadSerializer(s, false);
			
			if (s.file_ != null) {
				ImageFile file = imageData_.AddToDatabase(s.file_);
				if (file != null) {
					file_ = file;
					RawLayer * newraw = imageData_.LoadFile(file);
					if (newraw != null) {
						clearContent();
						raw_ = newraw;
						loadedFile();
						// loadedFile has just replaced croprect_ with the crop stored on the file,
						// so the saved rectangle is put back after it.
						croprect_ = s.croprect_;
					} else
						UpdateFormTitle();
				}
			} else
				UpdateFormTitle();
		}

		public void WriteSerializer(ImageViewerSerializer s)
		{
			// The base state is written first, then the file path (null when there is no file) and
			// the view fields that ReadSerializer reads back.
			base.WriteSerializer(s);
			ImageFile f = file_;
			if (f != null) {
				s.file_ = f.fullname;
			} else {
				s.file_ = null;
			}
			s.resizeMode_ = (int)resizeMode_;
			s.scalingMethod_ = (int)method_;

			s.scale_ = scale_;

			s.center_ = center_;

			s.croprect_ = croprect_;
		}

		// Event handlers
		protected void ImageViewer_Paint(object sender, 
						 PaintEventArgs e)
		{

			Size s = Size;
			if (Enabled && Visible && s.Width > 0 && s.Height > 0)
			{
				if (graph_ == null)
				{
					graph_ = this.CreateGraphics();
					var c = this.BackColor;
					bgbrush_ = new SolidBrush(c);
					var r = new Rectangle(0, 0, s.Width, s.Height);
					doublebuf_ = BufferedGraphicsManager.Current.Allocate(graph_, r);
				}
				paint();
			}
		}

		/// <summary>
		/// In tool mode an undo state is pushed only when the tool says it needs one for raw_, and
		/// the click is passed on in layer coordinates. Pan modes react only to the left button.
		/// </summary>
		unsafe protected void ImageViewer_MouseDown(object sender,
							    MouseEventArgs e)
		{
			if (!Enabled) return;

			Focus();
			fixCursor();

			if (crippled_) {
				if (e.Button == MouseButtons.Left)
				{
					startGrab(e.Location.X, e.Location.Y);
					mouseActive_ = true;
				}
			} else {
				switch (mouseMode_)
				{
				case MouseModeList.MouseTransform:
					if (e.Button == MouseButtons.Left) 
					{
						startGrab(e.Location.X, e.Location.Y);
						mouseActive_ = true;
					}
					break;

				case MouseModeList.MouseTool:
					MouseTool tool = CurrentMouseTool;
					if (raw_ != null && tool != null)
					{
						if (tool.NeedUndo(raw_))
							prepareUndo();

						mouseActive_ = true;
						PointF p = ClientPointToLayer(new Point(e.Location.X, e.Location.Y));
						handleToolResult(tool.StartDraw(p, e.Button, raw_, this));
					}
					break;
				}
			}
		}

		unsafe protected void ImageViewer_MouseMove(object sender,
					  MouseEventArgs e)
		{
			// Moves are ignored unless a press in this viewer started an action.
			if (!Enabled || !mouseActive_) return;

			if (crippled_) {
				continueGrab(e.Location.X, e.Location.Y);
			} else {
				switch (mouseMode_)
				{
				case MouseModeList.MouseTransform:
					continueGrab(e.Location.X, e.Location.Y);
					break;

				case MouseModeList.MouseTool:
					MouseTool tool = CurrentMouseTool;
					if (raw_ != null && tool != null)
					{
						PointF p = ClientPointToLayer(
									new Point(e.Location.X,
										  e.Location.Y));
						handleToolResult(tool.ContinueDraw(p, e.Button, raw_, this));
					}
					break;
				}
			}
		}

		/// <summary>
		/// In pan modes only a left-button release ends the drag, but in tool mode a release of any
		/// button ends the action.
		/// </summary>
		unsafe protected void ImageViewer_MouseUp(object sender,
					  MouseEventArgs e)
		{
			if (!Enabled || !mouseActive_) return;

			if (crippled_) {
				if (e.Button == MouseButtons.Left)
				{
					mouseActive_ = false;
					endGrab(e.Location.X, e.Location.Y);
				}
			} else {
				switch (mouseMode_)
				{
				case MouseModeList.MouseTransform:
					if (e.Button == MouseButtons.Left) 
					{
						mouseActive_ = false;
						endGrab(e.Location.X, e.Location.Y);
					}
					break;

				case MouseModeList.MouseTool:
					MouseTool tool = CurrentMouseTool;
					if (raw_ != null && tool != null)
					{
						PointF p = ClientPointToLayer(
								new Point(e.Location.X, e.Location.Y));
						handleToolResult(tool.EndDraw(p, e.Button, raw_, this));
					}
					mouseActive_ = false;
					break;
				}
			}
		}

		protected void ImageViewer_MouseEnter(object sender,
						      EventArgs e)
		{
			fixCursor();
		}

		/// <summary>
		/// The old graphics match the old size, so they are dropped, and the fit modes get a new
		/// scale before the re-render.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			deleteGraphics();
			resetScale();
			render();
			UpdateFormTitle();
			Invalidate();
			base.OnSizeChanged(e);
		}

		protected void ImageViewer_DragDrop(object sender, DragEventArgs e)
		{
			DragDropImpl(e);
		}

		protected void ImageViewer_DragEnter(object sender, DragEventArgs e)
		{
		}

		protected void ImageViewer_DragLeave(object sender, EventArgs e)
		{
		}

		protected void ImageViewer_DragOver(Object sender, DragEventArgs e)
		{
			DragOverImpl(e);
		}

		/// <summary>
		/// Moves the FormClosing subscription if the control has ended up on a different form.
		/// </summary>
		protected void ImageViewer_Reparent(Object sender, EventArgs e)
		{
			addCleanup();
		}

		protected void ImageViewer_FormClosing(Object sender, FormClosingEventArgs e)
		{
			// Frees the layers when the form closes, without going through maybeSave.
			clearContent();
		}

		/// <summary>
		/// Does nothing unless there are unsaved changes. With confirmation on, Cancel is the
		/// default button and only skips saving: callers such as loadFile and loadLayer continue
		/// anyway, so the edits are then discarded. An image with no file goes through saveAs
		/// instead.
		/// </summary>
		unsafe protected void maybeSave()
		{
			if (!modified_ || raw_ == null)
				return;

			if (file_ != null)
			{
				if (!confirm_)
				{
					saveFile(file_);
				}
				else
				{
					string fname = file_[1].ToString();
					if (MessageBox.Show("Do you want to save \"" + fname + "\"?",
							    "Save Confirmation",
							    MessageBoxButtons.OKCancel,
							    MessageBoxIcon.Warning,
							    MessageBoxDefaultButton.Button2) == DialogResult.OK)
					{
						saveFile(file_);
					}
				}
			}
			else if (!confirm_)
			{
				saveAs();
			}
			else if (MessageBox.Show("Do you want to create a new file?",
						 "New File Confirmation",
						 MessageBoxButtons.OKCancel,
						 MessageBoxIcon.Warning,
						 MessageBoxDefaultButton.Button2) == DialogResult.OK)
			{
				saveAs();
			}
		}

		/// <summary>
		/// Frees the current layer and all three undo states and nulls each pointer, then drops the
		/// rendered bitmap and the statistics. file_, croprect_, scale_ and center_ are left alone
		/// for the caller to set.
		/// </summary>
		unsafe protected void clearContent()
		{
			RawLayer *raw = raw_;
			RawLayer *u0 = undo0_;
			RawLayer *u1 = undo1_;
			RawLayer *u2 = undo2_;
			if (raw != null)
			{
				Module1.RawLayerRelease(raw);
				Module1.delete(raw);
				raw_ = null;
			}
			if (u0 != null)
			{
				Module1.RawLayerRelease(u0);
				Module1.delete(u0);
				undo0_ = null;
			}
			if (u1 != null)
			{
				Module1.RawLayerRelease(u1);
				Module1.delete(u1);
				undo1_ = null;
			}
			if (u2 != null)
			{
				Module1.RawLayerRelease(u2);
				Module1.delete(u2);
				undo2_ = null;
			}

			modified_ = false;
			if (image_ != null) image_.Dispose();
			image_ = null;

			Name = "(no image)";

			stats_ = null;
		}

		/// <summary>
		/// Disposes and nulls the graphics, the double buffer and the background brush; the next
		/// Paint event creates them again.
		/// </summary>
		protected void deleteGraphics()
		{
			Graphics g = graph_;
			if (g != null)
			{
				g.Dispose();
				graph_ = null;
			}
			BufferedGraphics db = doublebuf_;
			if (db != null)
			{
				db.Dispose();
				doublebuf_ = null;
			}
			if (bgbrush_ != null) bgbrush_.Dispose();
			bgbrush_ = null;
		}

		/// <summary>
		/// Expects raw_ to be set, since it is dereferenced without a check. An invalid layer
		/// renders as background and is named "(invalid image)". Otherwise the crop rectangle comes
		/// from the file when it has a positive size and is "none" (width -1) in every other case.
		/// Scale and center are reset only once per load.
		/// </summary>
		unsafe protected virtual void loadedFile()
		{
			RawLayer *raw = raw_;
			if (raw->target_ == null)
			{
				render();
				Name = "(invalid image)";
				UpdateFormTitle();
				return;
			}

			if (fixOrientation_)
			{
				RawLayerProperties *props = &raw->props_;
				if (props->hasProperty(tiffOrientationTag_))
				{
					if (props->get(tiffOrientationTag_) != 1)
					{
						modified_ = true;
					}
				}
			}

			ImageFile f = file_;
			bool cropexists;
			if (f != null)
			{
				cropexists = f.cropwidth > 0 && f.cropheight > 0;
				if (cropexists) {
					croprect_ = f.CropRectangle;
				} else {
					croprect_.X = 0;
					croprect_.Y = 0;
					croprect_.Width = -1;
					croprect_.Height = -1;
				}
			}
			else
			{
				cropexists = false;
				croprect_.X = 0;
				croprect_.Y = 0;
				croprect_.Width = -1;
				croprect_.Height = -1;
			}
			if (needReset_) {
				resetScale();
				resetCenter();
				needReset_ = false;
			}
			render();
			f = file_;
			if (f != null) {
				Name = f[1].ToString();
			}
			UpdateFormTitle();
			addCleanup();
		}

		/// <summary>
		/// Does nothing until the Paint handler has created the buffer. The whole client area is
		/// filled with the background first, so any area outside image_ shows BackColor.
		/// </summary>
		unsafe protected void paint()
		{
			if (doublebuf_ == null)
				return;

			if (image_ == null) {
				Size s = Size;
				doublebuf_.Graphics.FillRectangle(bgbrush_, 0, 0, s.Width, s.Height);
				doublebuf_.Render(graph_);
			} else {
				Size s = Size;
				doublebuf_.Graphics.FillRectangle(bgbrush_, 0, 0, s.Width, s.Height);
				PointF imagetl = new PointF(imageview_.X, imageview_.Y);
				Point imagetlc = LayerPointToClient(imagetl);
				doublebuf_.Graphics.DrawImageUnscaled(image_, imagetlc.X, imagetlc.Y,
								      image_.Width, image_.Height);
				MouseTool tool = CurrentMouseTool;
				if (tool != null && !crippled_)
				{
					// The layer's corners (0,0) and (width,height) are mapped to the client and
					// clamped to it, then mapped back, so crect and lrect describe the same
					// visible part of the image in client and layer coordinates for the tool to
					// annotate.
					PointF clienttl = new PointF(0, 0);
					Point clienttlc = LayerPointToClient(clienttl);
					int clippedtlx = clienttlc.X, clippedtly = clienttlc.Y;
					if (clippedtlx < 0) clippedtlx = 0; else if (clippedtlx > s.Width) clippedtlx = s.Width;
					if (clippedtly < 0) clippedtly = 0; else if (clippedtly > s.Height) clippedtly = s.Height;
					RawLayer *l = raw_;
					PointF sizep = new PointF(l->width_, l->height_);
					Point cliensizec = LayerPointToClient(sizep);
					int clippedrx = cliensizec.X, clippedry = cliensizec.Y;
					if (clippedrx < 0) clippedrx = 0; else if (clippedrx > s.Width) clippedrx = s.Width;
					if (clippedry < 0) clippedry = 0; else if (clippedry > s.Height) clippedry = s.Height;
					Point ctl = new Point(clippedtlx, clippedtly);
					PointF ltl = ClientPointToLayer(ctl);
					Point cbr = new Point(clippedrx, clippedry);
					PointF lbr = ClientPointToLayer(cbr);
					RectangleF lrect = new RectangleF(ltl.X, ltl.Y, lbr.X - ltl.X, lbr.Y - ltl.Y);
					Rectangle crect = new Rectangle(clippedtlx, clippedtly,
									clippedrx - clippedtlx, clippedry - clippedtly);

					tool.Annotate(doublebuf_, raw_, this, crect, lrect);
				}
				doublebuf_.Render(graph_);
			}
		}

		// Draws raw_ into image_ as the transform says: the scale, the center
		// (kept within centerLimit_) and the samples a screen pixel is made of.
		unsafe protected void render()
		{
			RawLayer *l = raw_;
			Size s = Size;
			if (image_ != null) image_.Dispose();
			image_ = null;
			// Any missing input (no layer, empty layer, zero client size or a non-positive scale)
			// leaves image_ null, and paint then shows only the background.
			if (l == null || l->target_ == null || s.Width <= 0 || s.Height <= 0 || scale_.Width <= 0 || scale_.Height <= 0) {
				Invalidate();
				return;
			}
			// viewW and viewH are the layer extent that fits in the client. Example: 600 pixels at
			// scale 2 give viewW 300; on a 1000-wide layer moveW is 700, so the center may range
			// over X from 150 to 850; on a 200-wide layer moveW is negative and the center is
			// pinned at 100.
			float viewW = s.Width / scale_.Width;
			float viewH = s.Height / scale_.Height;
			float moveW = l->width_ - viewW;
			float moveH = l->height_ - viewH;
			centerLimit_.X = moveW > 0 ? viewW * 0.5f : l->width_ * 0.5f;
			centerLimit_.Y = moveH > 0 ? viewH * 0.5f : l->height_ * 0.5f;
			centerLimit_.Width = moveW > 0 ? moveW : 0;
			centerLimit_.Height = moveH > 0 ? moveH : 0;
			center_.X = Math.Min(Math.Max(center_.X, centerLimit_.Left), centerLimit_.Right);
			center_.Y = Math.Min(Math.Max(center_.Y, centerLimit_.Top), centerLimit_.Bottom);

			PixelSourceScaleBase scaler;
			// The scaler is given the view's top-left in layer units; the aligned scaler then
			// reports the rectangle it actually covers, which is kept in imageview_.
			Module1.ScaleBaseInit(&scaler, (uint)l->width_, (uint)l->height_, l->target_,
					      center_.X - viewW * 0.5f, center_.Y - viewH * 0.5f, viewW, viewH,
					      scale_.Width, scale_.Height);
			Module1.ScaleBaseAlign(&scaler);
			imageview_ = Module1.ScaleBaseViewRect(&scaler);

			PixelTarget24bppRGB target = new PixelTarget24bppRGB();
			Color c = BackColor;
			// Background channels are widened from 8 to 16 bits with the same multiply by 257 as
			// loadNewImage.
			target.backR = (ushort)(c.R * 257);
			target.backG = (ushort)(c.G * 257);
			target.backB = (ushort)(c.B * 257);
			Target24ScaleJob job;
			Module1.Target24ScaleInit(&job, &target, &scaler);
			if (method_ == ScalingMethodList.Single)
				Module1.Target24ScaleRender(&job);
			else	Module1.Target24SampleRender(&job, method_ == ScalingMethodList.Linear ? 2 : 3);
			// The pixels are copied into a managed bitmap before the native target is released.
			image_ = TargetBitmap(&target);
			Module1.Target24Release(&target);
			Invalidate();
		}

		// A bitmap holding what a 24-bit target holds.
		unsafe public static Bitmap TargetBitmap(PixelTarget24bppRGB *target)
		{
			// A target with no pixels gives null, which render stores as "no image".
			if (target->width <= 0 || target->height <= 0) return null;
			Bitmap bm = new Bitmap(target->width, target->height, PixelFormat.Format24bppRgb);
			BitmapData data = bm.LockBits(new Rectangle(0, 0, target->width, target->height),
						      ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			// Copied row by row because the target's pitch and the bitmap's stride may differ;
			// each row copies width × 3 bytes, one per channel.
			for (int y = 0; y < target->height; y++)
				Buffer.MemoryCopy((byte*)target->screenbitmap + y * target->pitch, (byte*)data.Scan0 + y * data.Stride,
						  data.Stride, target->width * 3);
			bm.UnlockBits(data);
			return bm;
		}

		unsafe public void RenderImage(PixelTarget24bppRGB *target, bool flip, bool crop)
		{
			// Uses the viewer's current crop rectangle; crop decides whether it is applied.
			RenderLayer(raw_, croprect_, target, flip, crop);
		}

		// The whole layer, or croprect of it, into a 24-bit target; flip turns it clockwise.
		unsafe internal static void RenderLayer(RawLayer *l, RectangleF croprect, PixelTarget24bppRGB *target, bool flip, bool crop)
		{
			if (l == null || l->target_ == null) return;
			// The crop is used only when it has a positive size; otherwise the whole layer is
			// copied or rotated.
			if (crop && croprect.Width > 0 && croprect.Height > 0) {
				Target24CropRotateJob job;
				job.target = target;
				job.width = l->width_;
				job.height = l->height_;
				job.source = l->target_;
				// Float crop coordinates are truncated to whole pixels here.
				job.destx = (int)croprect.X;
				job.desty = (int)croprect.Y;
				job.tw = (int)croprect.Width;
				job.th = (int)croprect.Height;
				if (flip) Module1.Target24CropRotate(&job);
				else	  Module1.Target24Crop((Target24CropJob*)&job);
			} else {
				Target24RotateClockwiseJob job;
				job.target = target;
				job.width = l->width_;
				job.height = l->height_;
				job.source = l->target_;
				if (flip) Module1.Target24RotateClockwise(&job);
				else	  Module1.Target24Copy((Target24CopyJob*)&job);
			}
		}

		// The image's name, a mark while it differs from its file, and the zoom.
		unsafe public override string GetFormTitle()
		{
			string title = Name;
			if (modified_) title += " *";
			if (inSave_) title += " (saving)";
			// The zoom shown is the horizontal scale rounded to a percentage, so 0.5 shows as
			// "(50%)"; it is left out while no valid image is loaded.
			if (raw_ != null && raw_->target_ != null)
				title += " (" + (int)Math.Round(scale_.Width * 100) + "%)";
			return title;
		}

		unsafe protected void startGrab(int x, int y)
		{
			lastmousepos_.X = x;
			lastmousepos_.Y = y;
		}

		/// <summary>
		/// Moves the center against the mouse in layer units, so the image follows the cursor:
		/// dragging 10 pixels right at scale 2 moves the center 5 units left. The center is clamped
		/// to the limits from the last render, and only paint runs, so the cached image_ is redrawn
		/// at its new place.
		/// </summary>
		protected void continueGrab(int x, int y)
		{
			var s = Size;
			int dx = x - lastmousepos_.X;
			center_.X -= dx / scale_.Width;
			int dy = y - lastmousepos_.Y;
			center_.Y -= dy / scale_.Height;
			if (center_.X < centerLimit_.X) center_.X = centerLimit_.X;
			if (center_.X > centerLimit_.X + centerLimit_.Width) center_.X = centerLimit_.X + centerLimit_.Width;
			if (center_.Y < centerLimit_.Y) center_.Y = centerLimit_.Y;
			if (center_.Y > centerLimit_.Y + centerLimit_.Height) center_.Y = centerLimit_.Y + centerLimit_.Height;
			lastmousepos_.X = x;
			lastmousepos_.Y = y;
			paint();
		}

		/// <summary>
		/// Works out the layer area now visible, clamped to the layer, and renders again only if it
		/// extends more than 0.01 units past what image_ covers. Dragging therefore costs one
		/// render, at release.
		/// </summary>
		unsafe protected void endGrab(int x, int y)
		{
			RawLayer *l = raw_;
			if (l != null)
			{
				var s = Size;
				Point ctl = new Point(0, 0);
				PointF ltl = ClientPointToLayer(ctl);
				Point cbr = new Point(s.Width - 1, s.Height - 1);
				PointF lbr = ClientPointToLayer(cbr);
				float left = ltl.X <= 0 ? 0 : ltl.X;
				float right = lbr.X <= l->width_ ? lbr.X : l->width_;
				float top = ltl.Y <= 0 ? 0 : ltl.Y;
				float bottom = lbr.Y <= l->height_ ? lbr.Y : l->height_;
				if (left  < imageview_.Left - 0.01f || right > imageview_.Right + 0.01f ||
				    top < imageview_.Top - 0.01f || bottom > imageview_.Bottom + 0.01f)
				{
					render();
				}
			}
		}

		/// <summary>
		/// The tool's result is a set of flags: repaint and re-render can both run, in that order,
		/// and a modify flag always clears the statistics but updates the title only on the first
		/// unsaved change.
		/// </summary>
		protected void handleToolResult(int result)
		{
			if ((result & MouseTool.MOUSETOOL_REPAINT) != 0) {
				paint();
			}
			if ((result & MouseTool.MOUSETOOL_RERENDER) != 0) {
				render();
			}
			if ((result & MouseTool.MOUSETOOL_MODIFY) != 0) stats_ = null;
			if ((result & MouseTool.MOUSETOOL_MODIFY) != 0 && !modified_) {
				modified_ = true;
				UpdateFormTitle();
			}
		}

		/// <summary>
		/// The handler is removed from the previous form before it is added to the new one; a new
		/// delegate for the same method and target compares equal, so the removal works.
		/// </summary>
		protected void addCleanup()
		{
			Form f = this.FindForm();
			if (f != null && f != myform_)
			{
				if (myform_ != null) myform_.FormClosing -= new FormClosingEventHandler(this.ImageViewer_FormClosing);
				f.FormClosing += new FormClosingEventHandler(this.ImageViewer_FormClosing);
				myform_ = f;
			}
		}

		/// <summary>
		/// The brush and the rendered background both use the old colour, so they are dropped and
		/// the image is rendered again.
		/// </summary>
		protected override void OnBackColorChanged(EventArgs e)
		{
			deleteGraphics();
			render();
			Invalidate();
			base.OnBackColorChanged(e);
		}

		protected override void OnForeColorChanged(EventArgs e)
		{
			// Rebuilds graphics and the image the same way as a background colour change.
			deleteGraphics();
			render();
			Invalidate();
		}

		/// <summary>
		/// Modes not listed here, such as free scaling, keep the current scale. The fit modes use
		/// one factor for both axes. Example: a 600×626 client and a 1200×800 layer give 0.5 wide
		/// and about 0.78 high, so FitWindow uses 0.5. With no layer, the fit modes also leave the
		/// scale alone.
		/// </summary>
		unsafe protected void resetScale()
		{
			switch (resizeMode_)
			{
			default:
				break;

			case ResizeModeList.FitWindow:
				{
					RawLayer *l = raw_;
					if (l == null) break;
					var s = Size;
					float wfactor = s.Width / (float)l->width_;
					float hfactor = s.Height / (float)l->height_;
					float factor = wfactor <= hfactor ? wfactor : hfactor;
					scale_.Width = factor;
					scale_.Height = factor; 
				}
				break;

			case ResizeModeList.FitWidth:
				{
					RawLayer *l = raw_;
					if (l == null) break;
					float factor = Size.Width / (float)l->width_;
					scale_.Width = factor;
					scale_.Height = factor; 
				}
				break;

			case ResizeModeList.FitHeight:
				{
					RawLayer *l = raw_;
					if (l == null) break;
					float factor = Size.Height / (float)l->height_;
					scale_.Width = factor;
					scale_.Height = factor; 
				}
				break;

			case ResizeModeList.CropFit:
				// Fits the crop rectangle the same way FitWindow fits the whole image.
				if (croprect_.Width > 0 && croprect_.Height > 0)
				{
					var s = Size;
					float wfactor = s.Width / croprect_.Width;
					float hfactor = s.Height / croprect_.Height;
					float factor = wfactor <= hfactor ? wfactor : hfactor;
					scale_.Width = factor;
					scale_.Height = factor;
				}
				else
				{
					// Without a cropping rectangle, fit the whole image.
					RawLayer *l = raw_;
					if (l == null) break;
					var s = Size;
					float wfactor = s.Width / (float)l->width_;
					float hfactor = s.Height / (float)l->height_;
					float factor = wfactor <= hfactor ? wfactor : hfactor;
					scale_.Width = factor;
					scale_.Height = factor;
				}
				break;

			case ResizeModeList.Zoom100:
				scale_.Width = 1;
				scale_.Height = 1;
				break;

			case ResizeModeList.Zoom150:
				scale_.Width = 1.5f;
				scale_.Height = 1.5f;
				break;

			case ResizeModeList.Zoom200:
				scale_.Width = 2;
				scale_.Height = 2;
				break;

			case ResizeModeList.Zoom300:
				scale_.Width = 3;
				scale_.Height = 3;
				break;

			case ResizeModeList.Zoom500:
				scale_.Width = 5;
				scale_.Height = 5;
				break;

			case ResizeModeList.Zoom75:
				scale_.Width = 0.75f;
				scale_.Height = 0.75f;
				break;

			case ResizeModeList.Zoom50:
				scale_.Width = 0.5f;
				scale_.Height = 0.5f;
				break;

			case ResizeModeList.Zoom25:
				scale_.Width = 0.25f;
				scale_.Height = 0.25f;
				break;
			}
		}

		/// <summary>
		/// With CropFit and a crop rectangle, the view centers on the crop, so (100, 50, 200, 100)
		/// gives (200, 100). Otherwise it centers on the layer, and with no layer the center stays
		/// as it was.
		/// </summary>
		unsafe protected void resetCenter()
		{
			RawLayer *l;
			if (resizeMode_ == ResizeModeList.CropFit &&
			    croprect_.Width > 0 && croprect_.Height > 0)
			{
				float W = croprect_.Width / 2;
				center_.X = croprect_.X + W;
				float H = croprect_.Height / 2;
				center_.Y = croprect_.Y + H;
			}
			else if ((l = raw_) != null)
			{
				center_.X = l->width_ * 0.5f;
				center_.Y = l->height_ * 0.5f;
			}
		}

		/// <summary>
		/// Sets every field before any event handler is attached, gives the viewer the next ID and
		/// a 600×626 client area, and enables dropping only for viewers that aren't crippled.
		/// </summary>
		unsafe protected void init(ImageDatabase imageData, bool crippled)
		{
			SuspendLayout();

			imageData_ = imageData;

			undo2_ = null;
			undo1_ = null;
			undo0_ = null;
			raw_ = null;

			scale_.Width = 1.0f;
			scale_.Height = 1.0f;
			method_ = ScalingMethodList.Quadratic;

			needReset_ = true;

			graph_ = null;
			bgbrush_ = null;
			doublebuf_ = null;

			resizeMode_ = ResizeModeList.FitWindow;

			mouseActive_ = false;

			file_ = null;
			inSave_ = false;
			modified_ = false;

			crippled_ = crippled;

			stats_ = null;

			croprect_.X = 0;
			croprect_.Y = 0;
			croprect_.Width = -1;
			croprect_.Height = -1;

			newfilehandler_ = null;

			// IDs are never reused in one run, since lastid_ only grows.
			id_ = ++lastid_;

			myform_ = null;

			BackColor = MyStyle.ViewerBackColor;
			Name = "(no image)";

			ClientSize = new System.Drawing.Size(600, 626);
			this.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);

			fixCursor();
			Paint += new System.Windows.Forms.PaintEventHandler(this.ImageViewer_Paint);
			MouseUp += new System.Windows.Forms.MouseEventHandler(this.ImageViewer_MouseUp);
			MouseMove += new System.Windows.Forms.MouseEventHandler(this.ImageViewer_MouseMove);
			MouseDown += new System.Windows.Forms.MouseEventHandler(this.ImageViewer_MouseDown);
			MouseEnter += new System.EventHandler(this.ImageViewer_MouseEnter);
			ParentChanged += new System.EventHandler(this.ImageViewer_Reparent);

			if (!crippled) {
				AllowDrop = true;
				DragEnter += new DragEventHandler(this.ImageViewer_DragEnter);
				DragDrop += new DragEventHandler(this.ImageViewer_DragDrop);
				DragLeave += new System.EventHandler(this.ImageViewer_DragLeave);
				DragOver += new System.Windows.Forms.DragEventHandler(this.ImageViewer_DragOver);
			}

			ResumeLayout();
		}

		/// <summary>
		/// Returns the cached statistics if any. Otherwise it stores a new object in stats_ before
		/// computing, so the same object is returned afterwards. With no layer the brightness is 0.
		/// </summary>
		unsafe protected ComputedStats getComputedStats()
		{
			{
				ComputedStats stats = stats_;
				if (stats != null) return stats;
			}
			ComputedStats result = new ComputedStats();
			stats_ = result;

			RawLayer *l = raw_;
			if (l == null) {
				result.centerBright_ = 0;
				return stats_;
			}

			RawLayerPixel *pixel = l->target_;
			double sum = 0, count = 0;
			int width = l->width_;
			// Samples the middle half of the image: columns width/4 to 3 × (width/4) and rows
			// height/4 to 3 × (height/4), both inclusive. Example: a 100×80 layer gives columns 25
			// to 75 and rows 20 to 60, 51 × 41 pixels and a count of 6273.
			int left = width / 4, right = left * 3;
			int top = (int)((uint)l->height_ >> 2), bottom = top * 3;
			if (top <= bottom)
			{
				// Each pixel is four ushorts, so the pointer starts at the green field, steps four
				// per pixel and width × 4 per row. The value on each side of green is added along
				// with green itself.
				ushort *row = &pixel[top * width + left].green_;
				int rowsleft = bottom - top + 1;
				while (rowsleft > 0)
				{
					if (left <= right)
					{
						ushort *col = row;
						int colsleft = right - left + 1;
						while (colsleft > 0)
						{
							sum += col[-1] + col[1] + col[0];
							count += 3;
							col += 4;
							colsleft--;
						}
					}
					row += width * 4;
					--rowsleft;
				}
			}

			result.centerBright_ = sum / count;
			return stats_;
		}
	}
}
