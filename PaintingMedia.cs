/*
 * Starts drawing with a tool and returns an unsigned pressure at a point.
 */
namespace light
{
    using System.Runtime.CompilerServices;

    internal interface PaintingMedia
    {
        void StartDraw(PaintingTool tool);

        uint GetPressure(PaintingTool tool, int x, int y, float dy, float de);
    }
}
