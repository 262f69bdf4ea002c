/*
 * Maps input in 0..1 through a line pinned at (0.5, 0.5) whose slope is cos/sin of an angle in
 * degrees, clamped to 0..1.
 */
using System;

namespace light {
	internal class AngularFunction : GraphFunction, IDisposable {

		public float
			s_;

		public AngularFunction(double angle)
		{
			const double to_rad = 3.14159265/180.0;
			angle = angle*to_rad;
			double d = Math.Sin(angle);
			// Near 0 or 180 degrees the sine is held at ±0.001 so the slope stays finite.
			if (d > -0.001 && d < 0.001) d = (d<0) ? -0.001 : 0.001;
			s_ = (float)(Math.Cos(angle)/d);
		}

		public virtual float f(float x)
		{
			float y = s_*(x-0.5F)+0.5F;
			if (y < 0F) y = 0F;
			if (y > 1F) y = 1F;
			return y;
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
