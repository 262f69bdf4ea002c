/*
 * Holds fill tool settings in static fields, shared by every instance and kept between uses.
 */
using System.Windows.Forms;

namespace light
{
	class FillToolState : MouseToolState
	{
		static public float tolerancescrollvalue_=0.05f;
		static public float aperturescrollvalue_=1.0f;
		static public float bleedscrollvalue_=1.0f;
		static public int[] keygroupindex_=new int[] {0};
	}
}
