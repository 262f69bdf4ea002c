/*
 * Orders pixel format values by their integer code and gives each one a short display name.
 * CompareTo subtracts the raw codes, so sorting follows the numeric PixelFormat values. ToString
 * maps the known formats to labels and any other value to an empty string.
 */
using System;
using System.Drawing.Imaging;

namespace light
{
	internal class PixelFormatComparer : IComparable, IDisposable
	{
		/// <summary>
		/// Matched in ToString as a plain int alongside the PixelFormat members.
		/// </summary>
		private const int Format8bppGrayScale = 0x0803;

		private int v_;

		public PixelFormatComparer(int v)
		{
			v_ = v;
		}

		public virtual int CompareTo(Object o)
		{
			// o is cast without a check, so anything but a PixelFormatComparer throws.
			return v_ - ((PixelFormatComparer)o).v_;
		}

		public override string ToString()
		{
			switch(v_)
		{
		case	(int)PixelFormat.Format1bppIndexed:	return "1bppIndexed";
		case	(int)PixelFormat.Format4bppIndexed:	return "4bppIndexed";
		case	(int)PixelFormat.Format8bppIndexed:	return "8bppIndexed";
		case	(int)PixelFormat.Format32bppRgb:	return "32bppRGB";

		case	(int)PixelFormat.Format16bppGrayScale:	return "16bppGray";
		case	(int)PixelFormat.Format48bppRgb:	return "48bppRGB";
		case	(int)PixelFormat.Format16bppRgb555:	return "16bppRGB555";
		case	(int)PixelFormat.Format16bppRgb565:	return "16bppRGB565";
		case	(int)PixelFormat.Format16bppArgb1555:	return "16bppARGB1555";

		case	Format8bppGrayScale:	return "8bppGray";
		case	(int)PixelFormat.Format24bppRgb:	return "24bppRGB";
		case	(int)PixelFormat.Format32bppPArgb:	return "32bppPARGB";
		case	(int)PixelFormat.Format32bppArgb:	return "32bppARGB";
		case	(int)PixelFormat.Format64bppPArgb:	return "64bppPARGB";
		case	(int)PixelFormat.Format64bppArgb:	return "64bppARGB";

			}

			// Unlisted values, including other PixelFormat members, fall through to an empty name.
			return "";
		}

		protected virtual void Dispose(bool disposing)
		{
		}
		public void Dispose()
		{
			// This calls the above function with disposing=true,
			// meaning do the full clean up .. 
			//
			Dispose(true);

			// Tell the garbage collector that the finalizer need not run.
			System.GC.SuppressFinalize(this);
		}
	}
}
