using System.Runtime.InteropServices;

namespace light {
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerOverlay
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplace
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithA
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithB
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithG
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithR
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerSubtract
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerUnderlay
	{
		private int data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	internal unsafe struct PixelBuffer32
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelSourceBitmapBase
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal unsafe struct PixelBuffer40A
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal unsafe struct PixelBuffer40B
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal unsafe struct PixelBuffer40C
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal unsafe struct PixelBuffer40D
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelBuffer24A
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelBuffer24B
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelBuffer24C
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelBuffer24D
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelBuffer24E
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelBuffer24F
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelBuffer24G
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48A
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48B
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48C
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48D
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48E
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48F
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48G
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48H
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48I
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48J
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48K
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48L
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48M
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48N
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48O
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48P
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48Q
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48R
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48S
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48T
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48U
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48V
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48W
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48X
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	internal unsafe struct PixelSourceScaleBase
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	public unsafe struct PixelTarget24bppRGB
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48Y
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48Z
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48AA
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48AB
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48AC
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48AD
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48AE
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48AF
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct PixelBuffer48AG
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PixelTargetRaw
	{
		private long data;
	};
	
	
	internal unsafe interface PixelTransform
	{
		void perform(RawLayerPixel* inpixel, RawLayerPixel* outpixel);
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct PointStack
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal unsafe struct PointValue
	{
		private int data;
	};
	
	
	internal unsafe interface PrintSource
	{
		System.Drawing.Size GetImageSize(ImageDatabase imageData, [MarshalAs(UnmanagedType.U1)] bool crop);
		void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, [MarshalAs(UnmanagedType.U1)] bool flip, [MarshalAs(UnmanagedType.U1)] bool crop);
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 40)]
	public unsafe struct RawLayer
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal unsafe struct RawLayerException
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal unsafe struct RawLayerPixel
	{
		private short data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal unsafe struct RawLayerProperties
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal unsafe struct RawLayerProperty
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal unsafe struct RecolorDrawer
	{
		private float data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal unsafe struct ScopedMutex
	{
		private long data;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal unsafe struct ScopedRelease
	{
		private long data;
	};
}
