/*
 * Declares the sequential, blittable layouts, interfaces and enums that C# code shares with
 * Module1's native routines, so pointers to them can be passed across. Many types are opaque
 * blocks: the Size in StructLayout reserves the bytes, while the lone private field only sets
 * alignment. Job and target structs repeat a base struct's fields at their start, in the same
 * order, so the same pointer can be read as either. RawLayer ties pixel data to a property list,
 * which is searched by tag.
 */
using System.Runtime.InteropServices;

namespace light {
	/// <summary>
	/// Each PixelMixer struct is one int, transparency, at offset 0; Size = 4 matches that int
	/// exactly, and the mixing targets further down begin with the same field.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerOverlay
	{
		internal int transparency;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplace
	{
		internal int transparency;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithA
	{
		internal int transparency;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithB
	{
		internal int transparency;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithG
	{
		internal int transparency;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerReplaceAWithR
	{
		internal int transparency;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerSubtract
	{
		internal int transparency;
	};
	
	
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal unsafe struct PixelMixerUnderlay
	{
		internal int transparency;
	};
	
	
	/// <summary>
	/// Size = 32 makes sizeof report 32 bytes although only one 8-byte long is declared; the long
	/// gives 8-byte alignment, and the remaining bytes can only be reached through a pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	internal unsafe struct PixelBuffer32
	{
		private long data;
	};
	
	
	/// <summary>
	/// RawBitmapSourceJob begins with width, height, stride and orient in this same order, so a
	/// pointer to that job can be read as this base.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct PixelSourceBitmapBase
	{
		internal int width, height, stride;
		/// <summary>
		/// OrientationList has int as its underlying type, so this struct is four ints, 16 bytes,
		/// with no padding.
		/// </summary>
		internal OrientationList orient;
	};
	
	
	/// <summary>
	/// The four 40-byte types A to D have the same layout but are distinct types, so copying one
	/// into another needs a pointer cast.
	/// </summary>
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
	
	
	/// <summary>
	/// Seven 24-byte opaque types, A to G, with the same pattern: sizeof is 24 and alignment is 8.
	/// </summary>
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
	
	
	/// <summary>
	/// First of the 48-byte opaque types. The series goes on past this point, and more of them (Y,
	/// Z, AA to AG) follow PixelTarget24bppRGB.
	/// </summary>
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
	
	
	/// <summary>
	/// The scale jobs below copy these ten fields first. The pointer makes the layout depend on
	/// pointer size: on 64-bit, srcdata sits at offset 8, after the two ints, and the six view ints
	/// follow at offset 16.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct PixelSourceScaleBase
	{
		internal int srcwidth, srcheight;
		internal RawLayerPixel* srcdata;
		internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy;
	};
	
	
	/// <summary>
	/// Public layout that PrintSource.RenderImage receives by pointer and the Target24 jobs point
	/// at. Its ushort background fields hold 16 bits each, the same width as a RawLayerPixel
	/// channel.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct PixelTarget24bppRGB
	{
		internal int width, height, pitch;
		/// <summary>
		/// The void pointer and the two byte pointers take 4 or 8 bytes each depending on the
		/// process, so this struct's size differs between 32-bit and 64-bit builds.
		/// </summary>
		internal void* screenbitmap;
		internal byte* bitmapbase, writebitmap;
		internal ushort backR, backG, backB;
	};
	
	
	/// <summary>
	/// More 48-byte opaque types, declared the same way as the series above.
	/// </summary>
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
	
	
	/// <summary>
	/// The destination of the Raw jobs and of RawScaleJob. ptr points at RawLayerPixel data, 8
	/// bytes per pixel.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct PixelTargetRaw
	{
		internal int width, height;
		internal void* screenbitmap;
		internal RawLayerPixel* ptr;
	};
	
	
	/// <summary>
	/// Implementations take two pixel pointers, one for input and one for output, and work on a
	/// single 8-byte RawLayerPixel per call.
	/// </summary>
	internal unsafe interface PixelTransform
	{
		void perform(RawLayerPixel* inpixel, RawLayerPixel* outpixel);
	};
	
	
	/// <summary>
	/// PointList has the same first three fields, pbase, pindex and nmax. This struct adds width
	/// and height after them, so a PointStack pointer can also be read as a PointList.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct PointStack
	{
		internal void* pbase;
		internal int pindex, nmax;
		internal int width, height;
	};
	
	
	/// <summary>
	/// 12-byte opaque type; the int field gives it 4-byte alignment.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal unsafe struct PointValue
	{
		private int data;
	};
	
	
	/// <summary>
	/// The U1 marshalling makes each bool cross as a single byte rather than a 4-byte value.
	/// </summary>
	internal unsafe interface PrintSource
	{
		System.Drawing.Size GetImageSize(ImageDatabase imageData, [MarshalAs(UnmanagedType.U1)] bool crop);
		void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, [MarshalAs(UnmanagedType.U1)] bool flip, [MarshalAs(UnmanagedType.U1)] bool crop);
	};
	
	
	/// <summary>
	/// Public layer layout: its size, a pointer to its pixels, and its property list held inline.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct RawLayer
	{
		internal int width_, height_;
		internal RawLayerPixel* target_;
		internal RawLayerProperties props_;

		// Deep copy of source into this layer (pixels and properties).
		internal RawLayer* op_assign(RawLayer* source)
		{
			// Inside a struct method, this is a movable reference, so its address has to be taken
			// in a fixed block before the pointer goes to Module1.RawLayerAssign.
			fixed (RawLayer* self = &this)
			{
				Module1.RawLayerAssign(self, source);
				return self;
			}
		}
	};
	
	
	/// <summary>
	/// 8-byte opaque type with 8-byte alignment.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal unsafe struct RawLayerException
	{
		private long data;
	};
	
	
	/// <summary>
	/// Four 16-bit channels in red, green, blue, alpha order, 8 bytes per pixel; Size = 8 equals
	/// the four ushorts.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal unsafe struct RawLayerPixel
	{
		internal ushort red_, green_, blue_, alpha_;
	};
	
	
	/// <summary>
	/// list_ points at count_ consecutive RawLayerProperty entries; nothing in the struct keeps
	/// them ordered or unique.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct RawLayerProperties
	{
		internal RawLayerProperty* list_;
		internal int count_;

		/// <summary>
		/// A linear scan that returns a pointer to the first entry whose tag_ matches. If tags are
		/// duplicated, the first one wins: with tags [274, 282, 274], find(274) returns list_ + 0.
		/// If count_ is 0 or negative, the loop does not run and the result is null.
		/// </summary>
		internal RawLayerProperty* find(uint tag)
		{
			for (int i = 0; i < count_; i++)
				if (list_[i].tag_ == tag) return list_ + i;
			return null;
		}

		/// <summary>
		/// True only when find locates an entry. With an empty list this is false for every tag.
		/// </summary>
		internal bool hasProperty(uint tag)
		{
			return find(tag) != null;
		}

		/// <summary>
		/// A missing tag and a stored value1_ of 0 both return 0u, so call hasProperty to tell them
		/// apart.
		/// </summary>
		internal uint get(uint tag)
		{
			RawLayerProperty* p = find(tag);
			return p == null ? 0u : p->value1_;
		}
	};
	
	
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct RawLayerProperty
	{
		/// <summary>
		/// The key that find compares against.
		/// </summary>
		internal uint tag_;
		/// <summary>
		/// The value that get returns; the full raw value is kept in the fields below.
		/// </summary>
		internal uint value1_;
		// The raw EXIF value: its type (2 ASCII, 3 short, 5 rational, 11 float...),
		// its byte count and its bytes (little-endian, allocated with Module1.malloc).
		internal ushort type_;
		internal int length_;
		internal byte* value_;
	};
	
	
	/// <summary>
	/// 12-byte opaque type; the float field gives it 4-byte alignment.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal unsafe struct RecolorDrawer
	{
		private float data;
	};
	
	
	/// <summary>
	/// ScopedMutex and ScopedRelease are each 8 bytes with 8-byte alignment.
	/// </summary>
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

	// Module1's job structs; a job that is cast to
	// a base struct starts with that struct's fields.
	internal unsafe struct PixelMixerAdd { internal int transparency; };
	/// <summary>
	/// erasemode comes first, then four signed 16-bit channel values, 12 bytes in all.
	/// </summary>
	internal unsafe struct PixelDrawer { internal int erasemode; internal short r16, g16, b16, a16; };
	internal unsafe struct PointList { internal void* pbase; internal int pindex, nmax; };
	/// <summary>
	/// The five Raw rotate, flip and mirror jobs share one layout: target pointer, width, height,
	/// source pointer.
	/// </summary>
	internal unsafe struct RawRotateClockwiseJob { internal PixelTargetRaw* target; internal int width, height; internal RawLayerPixel* source; };
	internal unsafe struct RawRotate180Job { internal PixelTargetRaw* target; internal int width, height; internal RawLayerPixel* source; };
	internal unsafe struct RawRotateCounterClockwiseJob { internal PixelTargetRaw* target; internal int width, height; internal RawLayerPixel* source; };
	internal unsafe struct RawFlipVerticalJob { internal PixelTargetRaw* target; internal int width, height; internal RawLayerPixel* source; };
	internal unsafe struct RawMirrorJob { internal PixelTargetRaw* target; internal int width, height; internal RawLayerPixel* source; };
	/// <summary>
	/// Same start as the jobs above, followed by destx, desty, tw and th for the crop.
	/// </summary>
	internal unsafe struct RawCropJob { internal PixelTargetRaw* target; internal int width, height; internal RawLayerPixel* source; internal int destx, desty, tw, th; };
	/// <summary>
	/// fill is held by value, 8 bytes inline, not behind a pointer. It comes after the new size.
	/// </summary>
	internal unsafe struct RawCenterResizeJob { internal PixelTargetRaw* target; internal int width, height; internal RawLayerPixel* source; internal int newwidth, newheight; internal RawLayerPixel fill; };
	/// <summary>
	/// The Target24 jobs use the same field order as the Raw jobs, but their target is a
	/// PixelTarget24bppRGB.
	/// </summary>
	internal unsafe struct Target24CropRotateJob { internal PixelTarget24bppRGB* target; internal int width, height; internal RawLayerPixel* source; internal int destx, desty, tw, th; };
	internal unsafe struct Target24CropJob { internal PixelTarget24bppRGB* target; internal int width, height; internal RawLayerPixel* source; internal int destx, desty, tw, th; };
	internal unsafe struct Target24RotateClockwiseJob { internal PixelTarget24bppRGB* target; internal int width, height; internal RawLayerPixel* source; };
	internal unsafe struct Target24CopyJob { internal PixelTarget24bppRGB* target; internal int width, height; internal RawLayerPixel* source; };
	/// <summary>
	/// The first four fields match PixelSourceBitmapBase. The source bytes and the raw target
	/// follow them.
	/// </summary>
	internal unsafe struct RawBitmapSourceJob { internal int width, height, stride; internal OrientationList orient; internal byte* data; internal PixelTargetRaw* target; };
	/// <summary>
	/// Three untyped pointers, read by the native side.
	/// </summary>
	internal unsafe struct FileMap { internal void* file_handle, mapping_handle, view_base; };
	/// <summary>
	/// Holds one untyped pointer.
	/// </summary>
	internal unsafe struct GcRoot { internal void* root; };

	// Mixing targets: PixelMixer fields first, then the destination layer.
	internal unsafe struct OverlayTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct UnderlayTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct AddTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct SubtractTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct ReplaceTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct ReplaceRedTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct ReplaceGreenTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct ReplaceBlueTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };
	internal unsafe struct ReplaceAlphaTarget { internal int transparency, width, height; internal RawLayerPixel* data; internal int destx, desty, offsetx, offsety; internal RawLayerPixel* pixeloffset; };

	// Scale jobs: PixelSourceScaleBase fields first, then the target.
	internal unsafe struct RawScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal PixelTargetRaw* target; };
	internal unsafe struct Target24ScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal PixelTarget24bppRGB* target; };
	/// <summary>
	/// ReplaceScaleSource has the same layout as ReplaceScaleJob; the two differ only in name.
	/// </summary>
	internal unsafe struct ReplaceScaleSource { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceTarget* target; };
	internal unsafe struct ReplaceRedScaleSource { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceRedTarget* target; };
	internal unsafe struct ReplaceGreenScaleSource { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceGreenTarget* target; };
	internal unsafe struct ReplaceBlueScaleSource { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceBlueTarget* target; };
	internal unsafe struct ReplaceAlphaScaleSource { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceAlphaTarget* target; };
	internal unsafe struct OverlayScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal OverlayTarget* target; };
	internal unsafe struct UnderlayScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal UnderlayTarget* target; };
	internal unsafe struct AddScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal AddTarget* target; };
	internal unsafe struct SubtractScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal SubtractTarget* target; };
	internal unsafe struct ReplaceScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceTarget* target; };
	internal unsafe struct ReplaceRedScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceRedTarget* target; };
	internal unsafe struct ReplaceGreenScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceGreenTarget* target; };
	internal unsafe struct ReplaceBlueScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceBlueTarget* target; };
	internal unsafe struct ReplaceAlphaScaleJob { internal int srcwidth, srcheight; internal RawLayerPixel* srcdata; internal int viewx1, viewy1, viewx2, viewy2, viewincx, viewincy; internal ReplaceAlphaTarget* target; };

	// Opaque native types named in Module1's signatures.
	internal unsafe struct ColorCorrectMap { internal int size, count; internal ushort* values; };
	internal unsafe struct ColorCorrectModel { internal int count; internal float* points; };
	/// <summary>
	/// sizeof reports 4 for each of these four, so they carry none of the layout of the Windows
	/// structures with these names.
	/// </summary>
	internal unsafe struct _WIN32_FIND_DATAW { private int data; };
	internal unsafe struct _SECURITY_ATTRIBUTES { private int data; };
	internal unsafe struct _SHFILEOPSTRUCTW { private int data; };
	internal unsafe struct _s__ThrowInfo { private int data; };

	// EXIF orientation (tag 274) values as Module1.BitmapOrientation reads them:
	// 1 as stored, 2 mirrored, 3 turned 180, 4 flipped, 5 transposed,
	// 6 turned clockwise, 7 transversed, 8 turned counterclockwise.
	internal enum OrientationList { BOTTOM_LEFT = 1, LEFT_TOP, RIGHT_BOTTOM, TOP_RIGHT, TOP_LEFT, LEFT_BOTTOM, BOTTOM_RIGHT, RIGHT_TOP };
	/// <summary>
	/// No members are declared, so the only values are 0 and values produced by casting integers.
	/// </summary>
	internal enum SamplingMode { };
}
