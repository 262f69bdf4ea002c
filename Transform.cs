/*
 * Small commands that act on an image viewer, plus the XML form of viewer settings. Each
 * ImageViewer transform keeps one value from its constructor, and perform either writes that value
 * to the viewer or derives a viewer property from it. ImageViewerSerializer keeps the settings in
 * fields hidden from XML and exposes them through wrapper-typed properties. The paired Specified
 * properties tell XmlSerializer to omit an element whose value is at its default.
 */
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace light
{
  /* Change resize mode to something */
  class ImageViewerSetResizeMode : ImageViewerTransform
  {
    private ResizeModeList mode_;

    public ImageViewerSetResizeMode(ResizeModeList mode)
    {
      mode_ = mode;
    }

    public virtual void perform(ImageViewer viewer)
    {
      viewer.ResizeMode = mode_;
    }
  }

  /* Change scaling method */
  class ImageViewerSetScalingMethod : ImageViewerTransform
  {
    private ScalingMethodList method_;

    public ImageViewerSetScalingMethod(ScalingMethodList method)
    {
      method_ = method;
    }

    public virtual void perform(ImageViewer viewer)
    {
      viewer.ScalingMethod = method_;
    }
  }

  /* Multiply scaling factors by something */
  class ImageViewerTweakScaling : ImageViewerTransform
  {
    private float mult_;
    public ImageViewerTweakScaling(float mult)
    {
      mult_ = mult;
    }

    public virtual void perform(ImageViewer viewer)
    {
      // Both axes are multiplied by the same factor, so 1.5x1.5 with mult_ 2 becomes 3x3. SizeF is
      // a struct copy, so it must be assigned back for the viewer to see the change.
      SizeF scale = viewer.ScalingFactors;
      scale.Width *= mult_;
      scale.Height *= mult_;
      viewer.ScalingFactors = scale;
    }
  }

  class ImageViewerSetPosition : ImageViewerTransform
  {
    private PositionList pos_;
    public ImageViewerSetPosition(PositionList pos)
    {
      pos_ = pos;
    }

    public virtual void perform(ImageViewer viewer)
    {
      // Maps the nine named positions onto CenterLimitRectangle: X picks the left edge, middle or
      // right edge, and Y picks the top, middle or bottom. For example, rect (10, 20, 100, 50)
      // with RightMiddle gives center (110, 45). A value matched by neither switch leaves that
      // coordinate at 0.
      RectangleF rect = viewer.CenterLimitRectangle;
      float width_2 = 0.5f * rect.Width;
      float height_2 = 0.5f * rect.Height;
      
      PointF center = new PointF();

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
        center.X = rect.X + width_2;
        break;
      case PositionList.RightTop:
      case PositionList.RightMiddle:
      case PositionList.RightBottom:
        center.X = rect.X + rect.Width;
        break;
      }
        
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
        center.Y = rect.Y + height_2;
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

  public class ImageViewerSerializer :
    FocusableControlSerializer
  {
    /// <summary>
    /// These fields hold the values, and XML reads and writes them only through the wrapper
    /// properties below.
    /// </summary>
    [XmlIgnore]
    public string file_;

    [XmlIgnore]
    public int resizeMode_;
    [XmlIgnore]
    public int scalingMethod_;
    /// <summary>
    /// Starts at 1x1, so a document without a scale element yields unit scale, matching the test in
    /// scaleSpecified.
    /// </summary>
    [XmlIgnore]
    public SizeF scale_ = new SizeF(1f, 1f);
    [XmlIgnore]
    public PointF center_;
    [XmlIgnore]
    public RectangleF croprect_;

    public StringSerializer file
    {
      get {
        return new StringSerializer( file_ );
      }
      set {
        file_ = value.v;
      }
    }
    /// <summary>
    /// XmlSerializer checks a NameSpecified property and omits the element when it is false. The
    /// setters are empty, so reading XML leaves the flags computed from the fields.
    /// </summary>
    [XmlIgnore]
    public bool fileSpecified
    {
      get {
        return file_ != null;
      }
      set {}
    }

    /// <summary>
    /// resizemode and center have no Specified partner, so they are always written.
    /// </summary>
    public IntSerializer resizemode
    {
      get {
        return new IntSerializer(resizeMode_);
      }
      set {
        resizeMode_ = value.v;
      }
    }

    public IntSerializer scalingmethod
    {
      get {
        return new IntSerializer(scalingMethod_);
      }
      set {
        scalingMethod_ = value.v;
      }
    }
    [XmlIgnore]
    public bool scalingmethodSpecified
    {
      get {
        // Method 0 is treated as the default and left out.
        return scalingMethod_ != 0;
      }
      set {}
    }

    public SizeFSerializer scale
    {
      get {
        return new SizeFSerializer(scale_);
      }
      set {
        scale_ = value.getsize();
      }
    }
    [XmlIgnore]
    public bool scaleSpecified
    {
      get {
        return scale_.Width != 1f || scale_.Height != 1f;
      }
      set {
      }
    }

    public PointFSerializer center
    {
      get {
        return new PointFSerializer(center_);
      }
      set {
        center_ = value.getpoint();
      }
    }

    public RectFSerializer croprect
    {
      get {
        return new RectFSerializer(croprect_);
      }
      set {
        croprect_ = value.getrect();
      }
    }
    [XmlIgnore]
    public bool croprectSpecified
    {
      get {
        // A crop rectangle is written only when both sides are positive. Otherwise it is omitted
        // and reads back as the default RectangleF.
        return croprect_.Width > 0 &&
               croprect_.Height > 0;
      }
      set {}
    }
    
    [HandleProcessCorruptedStateExceptions]
    protected override void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
    {
      // Both branches forward the disposing flag unchanged to the base class.
      if (disposing)
      {
        try
        {
        }
        finally
        {
          base.Dispose(true);
        }
      }
      else
      {
        base.Dispose(false);
      }
    }
  }
}
