/*
 * Exposes a histogram as a graph function: f truncates x to an index and returns that bin, reading
 * the caller's array itself, not a copy.
 */
using System;

namespace light {
	internal class SpectrumFunction : GraphFunction, IDisposable {

		public float[]
			spect_;

		public SpectrumFunction(float[] spect)
		{
			spect_ = spect;
		}

		public virtual float f(float x)
		{
			return spect_[(int)x];
		}

		protected virtual void Dispose(bool disposing)
		{
		}
		
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	}
}
