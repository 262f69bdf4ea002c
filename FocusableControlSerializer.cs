using System;
using System.Xml.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace light {
public class FocusableControlSerializer : IDisposable {

    public FocusableControlSerializer() {
    }

	public PointSerializer location {
		get {
			return
				new PointSerializer(location_);
		}
		set {
			Point p = new Point(value.x, value.y);
			
			location_ = p;
		}
	}

	[XmlIgnore]
	public Point location_;

	public SizeSerializer size {
		get {
			return
				new SizeSerializer(size_);
		}
		set {
			Size s = new Size(value.width, value.height);

			size_ = s;
		}
	}

	[XmlIgnore]
	public Size size_;

	protected virtual void Dispose(Boolean disposing) {
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

}

}
