/*
 * Holds layout margins, colors and fonts as static fields shared across the program. Most fonts
 * stay null until SetBaseFont runs, so it must be called before any control reads them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace light {
public class MyStyle {
    public static int DialogMargin=8;
    public static int SmallMargin=3;
    public static Font BaseFont=null;
    public static Font SmallButtonFont=null;
    public static Font BigButtonFont=null;
    public static Size BigButtonSize=new Size();
    public static Font ListFont=null;
    public static Font SmallLabelFont=null;
    public static Font LabelFont=null;
    public static Font TextFont=null;
    public static Color PickerForeColor=Color.Black;
    public static Color PickerBackColor=Color.FromArgb(255,255,225);
    public static Color PickerHeaderColor=Color.FromArgb(255,255,128);
    public static Font PickerFont=new Font("Courier New",10.2f,FontStyle.Regular,GraphicsUnit.Point,((byte)(0)));
    public static Color ViewerBackColor=Color.Indigo;

    public static void SetBaseFont(Font f) {
        BaseFont = f; 
        // From a 10-point base font, the small font is 9 points and the big button font is 12
        // points. The big button height is the big font's line height plus 15 pixels.
        SmallButtonFont = new Font(f.FontFamily,f.SizeInPoints-1,FontStyle.Regular,GraphicsUnit.Point);
        BigButtonFont = new Font(f.FontFamily,f.SizeInPoints+2,FontStyle.Regular,GraphicsUnit.Point);
        BigButtonSize = new Size(100,BigButtonFont.Height+15);
        ListFont = SmallButtonFont;
        SmallLabelFont = SmallButtonFont;
        LabelFont = f;
        TextFont = f;
    }
	public static void MakeToolTip(Control but,string text) {
		// Each call creates a new ToolTip that appears after half a second and stays for five
		// seconds, even while the form is inactive.
		ToolTip t = new ToolTip();
		t.AutoPopDelay = 5000;
		t.InitialDelay = 500;
		t.ReshowDelay = 500;
		t.ShowAlways = true;
		t.SetToolTip(but,text);
	}
};

}
