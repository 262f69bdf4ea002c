/*
 * Carries a control's location and size in a form XmlSerializer can write, through PointSerializer
 * and SizeSerializer wrappers. Code uses the location_ and size_ fields, which are marked
 * XmlIgnore.
 */
using System;
using System.Xml.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace light {
public class FocusableControlSerializer : IDisposable {

    public FocusableControlSerializer() {
    }

	/// <summary>
	/// Each get builds a new wrapper, so only assigning the property changes location_.
	/// </summary>
	public PointSerializer location {
		get {
			return
				new PointSerializer(location_);
		}
		set {
			location_ = new Point(value.x, value.y);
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
			size_ = new Size(value.width, value.height);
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
