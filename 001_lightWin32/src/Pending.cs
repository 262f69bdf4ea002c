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
}
