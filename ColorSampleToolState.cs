namespace light
{
	using System.Windows.Forms;
	using System.Drawing.Drawing2D;
	
	class ColorSampleToolState : MouseToolState
	{
		public ColorSampleToolState()
		{
		}

		/// <summary>
		/// Static, so all instances share one value, starting at 2.0.
		/// </summary>
		public static float aperturescrollvalue_ = 2.0f;
	} // End of ColorSampleToolState class

} // End of 'light' namespace.
