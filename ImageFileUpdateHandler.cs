/*
 * Callback taking an ImageFile and a reloadview flag marshalled as one byte.
 */
namespace light
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    public interface ImageFileUpdateHandler
    {
        void UpdateNotify(ImageFile f, [MarshalAs(UnmanagedType.U1)] bool reloadview);
    }
}
