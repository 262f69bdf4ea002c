/*
 * Applies an operation to the ImageViewer it is given.
 */
namespace light
{
    using System.Windows.Forms;

    internal interface ImageViewerTransform
    {
        void perform(ImageViewer viewer);
    }
}
