/*
 * Reads one RawLayerPixel and writes another; the colour classes implement it.
 */
namespace light
{
    using System.Runtime.CompilerServices;

    internal interface PixelTransform
    {
        unsafe void perform(RawLayerPixel* inpixel, RawLayerPixel* outpixel);
    }
}
