/*
 * Builds a one-dimensional profile of pressure values at the start of each stroke, and GetPressure
 * then reads a value from it for each point. StartDraw frees the previous profile. It then fills
 * unmanaged memory with either one constant entry or random values that are smoothed by repeated
 * pair averaging and scaled so the largest equals the chosen pressure. StartDraw must run before
 * GetPressure, and Dispose releases the profile.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace light
{
	internal class PaintingOilMedia : PaintingMedia, IDisposable
	{
	// atributes

	public unsafe uint *brush_;			// the oil painting brush dictates pressure placements to be
	public uint brushsize_;
	public float brushm_;
	public float brusho_;

	// methods
	unsafe public PaintingOilMedia() : base()
	{
		brush_ = (uint *) 0;
		brushsize_ = 0;
	}

	unsafe private static void *malloc(uint size)
	{
		return (void *) Marshal.AllocHGlobal((int) size);
	}

	unsafe private static void free(void *block)
	{
		Marshal.FreeHGlobal((IntPtr) block);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Frees the profile only when called with disposing true; with false it does nothing.
	/// </summary>
	unsafe protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (brush_ != (uint *) 0)
			{
				free((void *) brush_);
				brush_ = (uint *) 0;
			}
		}
	}

	// this method uses a diamond step recursive subdivision technique to generate an appropriate brush
	unsafe public virtual void StartDraw(PaintingTool tool)
	{
		uint *brush;
		uint i;
		uint j;
		int k;
		int pressure;

		// Each stroke gets a new profile, so the old block is released first.
		if (brush_ != (uint *) 0)
		{
			free(brush_);
			brush_ = (uint *) 0;
		}

		// Scrollbar value times 655.35, rounded: 100 gives 65535.5, truncated to 65535, then
		// clamped to the tool's range.
		pressure = (int) ((uint) ((double) (tool.pressurescroll.Value * 655.35F + 0.5F)));
		if (pressure < 0) pressure = 0;
		else if (pressure > PaintingTool.MAX_VALUE) pressure = PaintingTool.MAX_VALUE;

		if (tool.brushgroup.SelectedIndex == 0)		// solid
		{
			brushsize_ = 1;
			brush_ = (uint *) malloc(sizeof(uint));
			*brush_ = (uint) pressure;
			return;
		}

		float diam = tool.sizescroll.Value;
		// A diameter of 10 gives 21 entries, brushm_ 2.1 and brusho_ 5.
		brushsize_ = (uint) ((double) (diam * 2 + 1));
		if (brushsize_ > 100) brushsize_ = 100;
		brushm_ = (float) brushsize_ / diam;
		brusho_ = diam / 2;

		float *oilflow = (float *) malloc(brushsize_ * sizeof(uint));
		if (tool.random_ == null)
			tool.random_ = new Random();
		Random random = tool.random_;
		for (i = 0; i < brushsize_; i++)
			oilflow[i] = (float) random.NextDouble();

		uint steps;
		float offset;
		switch (tool.brushgroup.SelectedIndex)
		{
		case 1:
			offset = 2F;
			steps = 8;
			break;
		case 2:
			offset = 0.5F;
			steps = 5;
			break;
		default:
			offset = 0F;
			steps = 2;
			break;
		};
		// A larger offset lifts all values, so they vary less after dividing by the maximum: with
		// offset 2 every entry stays between about two-thirds of the pressure and the full
		// pressure.
		for (i = 0; i < brushsize_; i++)
			oilflow[i] += offset;

		// the diamond step technique
		float *o;
		for (k = (int) steps; k > 0; k--)
		{
			for (j = 1, o = oilflow; j < brushsize_; j += 2, o += 2)	// vertical step
			{
				// Pulls each pair halfway toward its mean, so 0.2 and 1.0 become 0.4 and 0.8; the
				// second loop pairs entries shifted by one, so the smoothing crosses pair
				// boundaries.
				float f1 = (o[0] + o[1]) / 2;
				float f2 = (o[1] - o[0]) / 4;
				o[0] = f1 - f2;
				o[1] = f1 + f2;
			}
			for (j = 2, o = oilflow + 1; j < brushsize_; j += 2, o += 2)	// horizontal step
			{
				float f1 = (o[0] + o[1]) / 2;
				float f2 = (o[1] - o[0]) / 4;
				o[0] = f1 - f2;
				o[1] = f1 + f2;
			}
		}

		// now set up the brush using this gaussian data from the earlier generated flow map
		offset = oilflow[0];
		for (i = 1; i < brushsize_; i++)
		{
			if (oilflow[i] > offset)
				offset = oilflow[i];
		}

		brush_ = brush = (uint *) malloc(brushsize_ * sizeof(uint));
		for (i = 0; i < brushsize_; i++)
		{
			brush[i] = (uint) ((double) (oilflow[i] * pressure / offset));
		}

		free(oilflow);
	}

	unsafe public virtual uint GetPressure(PaintingTool tool, int x, int y, float dy, float dx)
	{
		uint size = brushsize_;
		uint* brush = brush_;
		if (size == 1) return *brush;

		// With size 21: dy 0 gives 5 × 2.1 = 10.5, index 10; dy -5 gives 0; dy 5 gives 21, clamped
		// to 20.
		int t = (int) ((double) ((brusho_ + dy) * brushm_));

		if (t < 0) t = 0;
		if (t >= size) t = (int) (size - 1);

		return *(brush + t);
	}
	};
}
