/*
 * Describes an image picker's saved layout as XML: its randomization, its column and sort lists
 * and the lines it holds. Column and sort entries store a property as its label text. That text is
 * converted to and from a number through ImageFile as the XML is read or written.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace light
{
	public unsafe class ImagePickerColumnSerializer : IDisposable
	{
		public ImagePickerColumnSerializer()
		{
			propnum = 0;
			width = 100;
		}

		[XmlAttribute]
		public string prop
		{
			get { return ImageFile.get_PropertyLabel(propnum); }
			set { propnum = ImageFile.get_PropertyNumber(value); }
		}

		[XmlIgnore]
		public int propnum;

		[XmlAttribute] public int width;

		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public unsafe class ImagePickerSortSerializer : IDisposable
	{
		public ImagePickerSortSerializer()
		{
			propnum = 0;
			reverse = false;
		}

		[XmlAttribute]
		public string prop
		{
			get { return ImageFile.get_PropertyLabel(propnum); }
			set { propnum = ImageFile.get_PropertyNumber(value); }
		}

		[XmlAttribute] public bool reverse;

		[XmlIgnore]
		public int propnum;

		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public unsafe class ImagePickerLineSerializer : IDisposable
	{
		public ImagePickerLineSerializer()
		{
			file = null;
			select = 0;
		}

		/// <summary>
		/// XmlSerializer writes select only when this returns true, so a zero selection is left
		/// out. The empty setter ignores assignments, and select keeps its constructor value of 0.
		/// </summary>
		[XmlIgnore]
		public bool selectSpecified
		{
			get { return select != 0; }
			set { }
		}

		/// <summary>
		/// The file name is the element's text, not an attribute.
		/// </summary>
		[XmlText] public string file;
		[XmlAttribute] public int select;

		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public unsafe class ImagePickerSerializer : FocusableControlSerializer
	{
		[XmlAttribute]
		public bool randomized;
		[XmlAttribute]
		public UInt64 randomkey;

		/// <summary>
		/// Columns and sorts both use col items; their array element names tell them apart.
		/// </summary>
		[XmlArrayItem("col")]
		public ImagePickerColumnSerializer[] columns;

		[XmlArrayItem("col")]
		public ImagePickerSortSerializer[] sorts;

		[XmlArrayItem("line")]
		public ImagePickerLineSerializer[] lines;

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				base.Dispose(true);
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
