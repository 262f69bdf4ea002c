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
	}

	public partial class ImageFile
	{
		public unsafe void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, bool flip, bool crop) { throw new NotImplementedException("pending: ImageFile.RenderImage (printing)"); }
	}

	partial class Form1
	{
		void screencapmen_Click(object sender, EventArgs e) { throw new NotImplementedException("pending: Form1.screencapmen_Click (screen capture)"); }
	}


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
