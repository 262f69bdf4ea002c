/*
 * Wraps drawing values, plain values and strings in small classes whose public fields
 * XmlSerializer writes as XML attributes, or as element text for strings. Each class pairs a
 * constructor that copies the live value with the parameterless constructor XmlSerializer needs.
 * Most also offer a get method that rebuilds the value. Their Dispose methods have empty bodies.
 */
using System;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;

namespace light {
/// <summary>
/// Only red, green and blue are stored, so getcolor always returns a fully opaque color whatever
/// alpha the source had.
/// </summary>
public class ColorSerializer : IDisposable {
    /// <summary>
    /// The attribute applies to all three fields declared on the next line, so each one becomes its
    /// own XML attribute.
    /// </summary>
    [XmlAttribute]
    public int r,g,b;
public ColorSerializer(Color c)
{
    r = c.R; g = c.G; b = c.B;
}
public ColorSerializer()
{
    b = 0; g = 0; r = 0;
}
    public Color getcolor() {
        return Color.FromArgb(r,g,b);
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
public class FontSerializer : IDisposable {
    [XmlAttribute]
    public string name;
    [XmlAttribute]
    public float size;
    [XmlAttribute]
    public int style;
public FontSerializer(Font f)
{
    name = f.Name; size = f.Size; style = (int)f.Style;
}
public FontSerializer()
{
    // The defaults match the face and size of MyStyle.PickerFont.
    name = "Courier New";
    size = 10.2f;
    style = 0;
}
    /// <summary>
    /// getfont always builds the font in points with character set 0, so the stored size is read as
    /// points.
    /// </summary>
    public Font getfont() {
        return new Font(name,size,(FontStyle)style,GraphicsUnit.Point,((byte)(0)));
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
public class PointSerializer : IDisposable {
    [XmlAttribute]
    public int x,y;
public PointSerializer(Point p)
{
    x = p.X; y = p.Y;
}
public PointSerializer()
{
    y = 0; x = 0;
}
    public Point getpoint() {
        return new Point(x,y);
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
public class PointFSerializer : IDisposable {
    [XmlAttribute]
    public float x,y;
public PointFSerializer(PointF p)
{
    x = p.X; y = p.Y;
}
public PointFSerializer()
{
    y = 0; x = 0;
}
    public PointF getpoint() {
        return new PointF(x,y);
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
public class SizeSerializer : IDisposable {
    [XmlAttribute]
    public int width,height;
public SizeSerializer(Size p)
{
    width = p.Width; height = p.Height;
}
public SizeSerializer()
{
    height = 0; width = 0;
}
    public Size getsize() {
        return new Size(width,height);
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
public class SizeFSerializer : IDisposable {
    [XmlAttribute]
    public float width,height;
public SizeFSerializer(SizeF p)
{
    width = p.Width; height = p.Height;
}
public SizeFSerializer()
{
    height = 0; width = 0;
}
    public SizeF getsize() {
        return new SizeF(width,height);
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
/// <summary>
/// The Bool, Int and String wrappers have no get method, so callers read v directly.
/// </summary>
public class BoolSerializer : IDisposable {
    [XmlAttribute]
    public bool v;
public BoolSerializer(bool value)
{
    v = value;
}
public BoolSerializer()
{
    v = false;
}
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
public class IntSerializer : IDisposable {
    [XmlAttribute]
    public int v;
public IntSerializer(int value)
{
    v = value;
}
public IntSerializer()
{
    v = 0;
}
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
public class StringSerializer : IDisposable {
    [XmlText]
    public string v;
public StringSerializer(string value)
{
    v = value;
}
public StringSerializer()
{
    // Defaults to an empty string rather than null, so a new instance always has a non-null v.
    v = "";
}
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
/// <summary>
/// Stores a rectangle's corner and extent as four float attributes, from which getrect rebuilds it.
/// </summary>
public class RectFSerializer : IDisposable {
    [XmlAttribute]
    public float x;
	[XmlAttribute]
    public float y;
	[XmlAttribute]
	public float width;
	[XmlAttribute]
	public float height;
public RectFSerializer(RectangleF p)
{
    x = p.X; y = p.Y; width = p.Width; height = p.Height;
}
public RectFSerializer()
{
    height = 0; width = 0; y = 0; x = 0;
}
    public RectangleF getrect() {
        return new RectangleF(x,y,width,height);
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};
}
