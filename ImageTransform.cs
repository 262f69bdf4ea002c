/*
 * Produces a raw layer from one; CropTransform returns null when empty.
 */
namespace light
{
    using System.Runtime.CompilerServices;

    public interface ImageTransform
    {
        unsafe RawLayer* perform(RawLayer* l);
    }
}
