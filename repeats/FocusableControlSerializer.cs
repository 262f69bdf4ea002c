using System;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Serialization;

using Microsoft.Win32;

namespace light
{
	/// <summary>
	/// Point and Size are hidden from XmlSerializer and written through the wrapper properties
	/// below.
	/// </summary>
	public class FocusableControlSerializer : IDisposable
	{
		[XmlIgnore]
		public Point location_;
		[XmlIgnore]
		public Size size_;

		public PointSerializer location
		{
			// Each get returns a new wrapper, so set the property to change location_.
			get	{return new PointSerializer(location_);}
			set	{location_ = new Point(value.x, value.y);}
		}
		public SizeSerializer size
		{
			get	{return new SizeSerializer(size_);}
			set	{size_ = new Size(value.width, value.height);}
		}

		public FocusableControlSerializer()
		{
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			// Call the Dispose(bool) helper and indicate 
			// that we are explicitly disposing
			this.Dispose(true);

			// Tell the garbage collector that the object doesn't require any
			// cleanup when collected since Dispose was called explicitly.
            System.GC.SuppressFinalize(this);
		}
	}
}
