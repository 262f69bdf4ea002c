/*
 * Two viewer transforms, each applied by calling perform with the target viewer. One multiplies
 * the viewer's scaling factors by a fixed amount. The other moves the viewer's center to a corner,
 * an edge midpoint or the middle of the viewer's center-limit rectangle.
 */
namespace light
{
    internal class ImageViewerTweakScaling: ImageViewerTransform
    {
        private float mult_;
        public ImageViewerTweakScaling(float mult)
        {
            mult_ = mult;
        }
        public void perform(ImageViewer viewer)
        {
            // The factors are read, scaled on both axes and assigned back through the setter; with
            // mult 1.25 and factors (2, 0.8) the viewer gets (2.5, 1.0).
            var scalefactors = viewer.ScalingFactors;
            scalefactors.Width *= mult_;
            scalefactors.Height *= mult_;
            viewer.ScalingFactors = scalefactors;
        }
    }

    internal class ImageViewerSetPosition: ImageViewerTransform
    {
        private PositionList pos_;
        public ImageViewerSetPosition(PositionList pos)
        {
            pos_ = pos;
        }
        public void perform(ImageViewer viewer)
        {
            var rect = viewer.CenterLimitRectangle;
            float w, h;
            var center = new System.Drawing.PointF();
            // Horizontal placement picks the left edge, middle or right edge of the rectangle; for
            // X 10 and Width 100 that is 10, 60 or 110.
            switch (pos_)
            {
                case PositionList.LeftTop:
                case PositionList.LeftMiddle:
                case PositionList.LeftBottom:
                    center.X = rect.X;
                    break;
                case PositionList.CenterTop:
                case PositionList.CenterMiddle:
                case PositionList.CenterBottom:
                    w = rect.Width * 0.5f;
                    center.X = rect.X + w;
                    break;
                case PositionList.RightTop:
                case PositionList.RightMiddle:
                case PositionList.RightBottom:
                    center.X = rect.X + rect.Width;
                    break;
            }
            // Vertical placement is chosen separately from the same value, so X and Y are set
            // independently; for Y 20 and Height 40 that is 20, 40 or 60. An axis that matches no
            // case stays at 0 from the new PointF.
            switch (pos_)
            {
                case PositionList.LeftTop:
                case PositionList.CenterTop:
                case PositionList.RightTop:
                    center.Y = rect.Y;
                    break;
                case PositionList.LeftMiddle:
                case PositionList.CenterMiddle:
                case PositionList.RightMiddle:
                    h = rect.Height * 0.5f;
                    center.Y = rect.Y + h;
                    break;
                case PositionList.LeftBottom:
                case PositionList.CenterBottom:
                case PositionList.RightBottom:
                    center.Y = rect.Y + rect.Height;
                    break;
            }
            viewer.Center = center;
        }
    }
}
