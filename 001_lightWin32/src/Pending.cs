// Placeholders for parts that later issues own (shared/DESIGN.md): each throws
// until its issue writes the real code where the class lives.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace light
{
	partial class ChangeOrientation { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: ChangeOrientation.perform (effects)"); } }
	partial class LimitSize { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: LimitSize.perform (effects)"); } }
	partial class CenterCrop { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: CenterCrop.perform (effects)"); } }
	partial class CropTransform { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: CropTransform.perform (effects)"); } }
	partial class BrightnessTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: BrightnessTool.perform (effects)"); } }
	partial class TintTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: TintTool.perform (effects)"); } }
	partial class SaturationTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: SaturationTool.perform (effects)"); } }
	partial class BlurTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: BlurTool.perform (effects)"); } }
	partial class EdgeBurnTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: EdgeBurnTool.perform (effects)"); } }
	partial class ColorCorrectTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: ColorCorrectTool.perform (mouse tools)"); } }
	partial class MeshWarpTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: MeshWarpTool.perform (mouse tools)"); } }
	partial class DeperspectTool { public unsafe virtual RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: DeperspectTool.perform (mouse tools)"); } }

	partial class TintTool { unsafe RawLayer* GenerateTestPattern(int w, int h) { throw new NotImplementedException("pending: TintTool.GenerateTestPattern (effects)"); } }
	partial class BlurTool { unsafe RawLayer* GenerateTestPattern(int w, int h) { throw new NotImplementedException("pending: BlurTool.GenerateTestPattern (effects)"); } }
	partial class EdgeBurnTool { unsafe RawLayer* GenerateTestPattern(int w, int h) { throw new NotImplementedException("pending: EdgeBurnTool.GenerateTestPattern (effects)"); } }

	public partial class ImageViewer
	{
		public void loadNewImage(Size size, Color color) { throw new NotImplementedException("pending: ImageViewer.loadNewImage (new image)"); }
		public void thumbFrom(string path) { throw new NotImplementedException("pending: ImageViewer.thumbFrom (loading images)"); }
	}

	public partial class ImageDatabase
	{
		public unsafe void SaveFile(ImageFile file, RawLayer* layer, int quality) { throw new NotImplementedException("pending: ImageDatabase.SaveFile (saving images)"); }
		public void FileRenamed(string oldname, ImageFile file) { throw new NotImplementedException("pending: ImageDatabase.FileRenamed (file list)"); }
	}

	public partial class ImageFile
	{
		public unsafe void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, bool flip, bool crop) { throw new NotImplementedException("pending: ImageFile.RenderImage (printing)"); }
		static DateTime ParseJPEGDateTime(string s) { throw new NotImplementedException("pending: ImageFile.ParseJPEGDateTime (file list)"); }
	}

	public partial class ImagePicker
	{
		ImagePickerLine CopyFileTo(ImagePickerLine line, string dirname) { throw new NotImplementedException("pending: ImagePicker.CopyFileTo (file list)"); }
		public void PurgeDeleted() { throw new NotImplementedException("pending: ImagePicker.PurgeDeleted (file list)"); }
		public void Randomize() { throw new NotImplementedException("pending: ImagePicker.Randomize (file list)"); }
		void updatePropertyOn(ImagePickerLine[] lines, int propnum, string text) { throw new NotImplementedException("pending: ImagePicker.updatePropertyOn (file list)"); }
	}

	class DuplicateFinder : IComparable
	{
		public ImageFile f_;
		public DuplicateFinder(ImageFile f) { throw new NotImplementedException("pending: DuplicateFinder (file list)"); }
		public int CompareTo(object o) { throw new NotImplementedException("pending: DuplicateFinder.CompareTo (file list)"); }
		public bool IsBetterThen(DuplicateFinder o) { throw new NotImplementedException("pending: DuplicateFinder.IsBetterThen (file list)"); }
	}

	class ImagePickerTimeLine : IComparable
	{
		public ImagePickerLine line_;
		public DateTime time_;
		public ImagePickerTimeLine() { throw new NotImplementedException("pending: ImagePickerTimeLine (file list)"); }
		public int CompareTo(object o) { throw new NotImplementedException("pending: ImagePickerTimeLine.CompareTo (file list)"); }
	}

	class PropertyTextTag
	{
		public ImagePickerLine[] selected_;
		public int propnum_;
		public PropertyTextTag(ImagePickerLine[] selected, int propnum) { throw new NotImplementedException("pending: PropertyTextTag (file list)"); }
	}

	partial class Form1
	{
		void screencapmen_Click(object sender, EventArgs e) { throw new NotImplementedException("pending: Form1.screencapmen_Click (screen capture)"); }
	}

	partial class ColorCorrectTool
	{
		void xButton_Click(object sender, EventArgs e) { throw new NotImplementedException("pending: ColorCorrectTool.xButton_Click (mouse tools)"); }
		void frombutton_Click(object sender, EventArgs e) { throw new NotImplementedException("pending: ColorCorrectTool.frombutton_Click (mouse tools)"); }
		void tobutton_Click(object sender, EventArgs e) { throw new NotImplementedException("pending: ColorCorrectTool.tobutton_Click (mouse tools)"); }
		void applybut_Click(object sender, EventArgs e) { throw new NotImplementedException("pending: ColorCorrectTool.applybut_Click (mouse tools)"); }
		void ColorCorrectTool_Text_Enter(object sender, EventArgs e) { throw new NotImplementedException("pending: ColorCorrectTool_Text_Enter (mouse tools)"); }
		void ColorCorrectTool_Text_Activate(object sender, EventArgs e) { throw new NotImplementedException("pending: ColorCorrectTool_Text_Activate (mouse tools)"); }
		void drawPreview() { throw new NotImplementedException("pending: ColorCorrectTool.drawPreview (mouse tools)"); }
	}

	public partial class ColorControl { void drawPreview() { throw new NotImplementedException("pending: ColorControl.drawPreview (mouse tools)"); } }
	partial class ColorSampleTool { unsafe void GenerateMagImage(PointF where, RawLayer* image) { throw new NotImplementedException("pending: ColorSampleTool.GenerateMagImage (mouse tools)"); } }
	partial class OverlayTool { unsafe void renderOverlay(RawLayer* image, ImageViewer viewer) { throw new NotImplementedException("pending: OverlayTool.renderOverlay (mouse tools)"); } }

	class GenRotationTool : Form, ImageTransform
	{
		public bool ok_;
		public GenRotationTool(ImageViewer viewer) { throw new NotImplementedException("pending: GenRotationTool (effects)"); }
		public unsafe RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: GenRotationTool (effects)"); }
	}

	class ResizeTool : Form, ImageTransform
	{
		public bool ok_;
		public ResizeTool(ImageViewer viewer) { throw new NotImplementedException("pending: ResizeTool (effects)"); }
		public unsafe RawLayer* perform(RawLayer* l) { throw new NotImplementedException("pending: ResizeTool (effects)"); }
	}

	class NewImageTool : Form
	{
		public bool ok_;
		public Size SelectedSize;
		public Color SelectedColor;
		public NewImageTool() { throw new NotImplementedException("pending: NewImageTool (new image)"); }
	}

	class OptionsForm : Form
	{
		public OptionsForm(Form1 main) { throw new NotImplementedException("pending: OptionsForm (options)"); }
	}

	class ImagePropForm : Form
	{
		public bool modified_;
		public unsafe ImagePropForm(RawLayer* layer) { throw new NotImplementedException("pending: ImagePropForm (image properties)"); }
	}

	partial class PrintTool { void doc_PrintPage(object sender, PrintPageEventArgs e) { throw new NotImplementedException("pending: PrintTool.doc_PrintPage (printing)"); } }

	class PrintLayoutComponent
	{
		public Size origsize_, cropsize_;
		public int destpage_, destx_, desty_, destwidth_, destheight_;
		public PrintLayoutComponent() { throw new NotImplementedException("pending: PrintLayoutComponent (printing)"); }
	}

	class PrintLayoutDlg : Form
	{
		public PageSettings page_;
		public PrintLayoutComponent[] comps_;
		public bool Crop { get { throw new NotImplementedException("pending: PrintLayoutDlg.Crop (printing)"); } }
		public PrintLayoutDlg(PageSettings page, PrintLayoutComponent[] comps) { throw new NotImplementedException("pending: PrintLayoutDlg (printing)"); }
	}
}

partial class Module1
{
	internal unsafe static void ov(light.ColorCorrectModel* model) { throw new NotImplementedException("pending: Module1.ov (colour correction)"); }
}
