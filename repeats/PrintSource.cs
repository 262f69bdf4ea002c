/*
 * Draws an image from an ImageDatabase into a 24-bit RGB target and reports its size; both bool
 * flags marshal as single bytes.
 */
namespace light
{
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal interface PrintSource
    {
        unsafe void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, [MarshalAs(UnmanagedType.U1)] bool flip, [MarshalAs(UnmanagedType.U1)] bool crop);

        Size GetImageSize(ImageDatabase imageData, [MarshalAs(UnmanagedType.U1)] bool crop);
    }
}
