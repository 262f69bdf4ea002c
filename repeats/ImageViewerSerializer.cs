/*
 * Maps image viewer settings to and from XML through XmlSerializer. The raw values sit in public
 * fields marked XmlIgnore, and each is exposed through a wrapper-typed property that the
 * serializer reads and writes instead. A bool property named after a member plus "Specified" tells
 * XmlSerializer whether to write that member, so settings left at their default are omitted.
 */
using System.Xml.Serialization;

namespace light
{
    /// <summary>
    /// We are basically abusing making this serializable to write the XML settings.
    /// </summary>
    public class ImageViewerSerializer : FocusableControlSerializer
    {
        /// <summary>
        /// Hidden from XML, so each value is written only through its wrapper property below.
        /// </summary>
        [XmlIgnore]
        public string file_;
        [XmlIgnore]
        public int resizeMode_;
        [XmlIgnore]
        public int scalingMethod_;
        [XmlIgnore]
        public System.Drawing.SizeF scale_;
        [XmlIgnore]
        public System.Drawing.PointF center_;
        [XmlIgnore]
        public System.Drawing.RectangleF croprect_;

        public StringSerializer file
        {
            get { return new StringSerializer(file_); }
            set { file_ = value.v; }
        }

        /// <summary>
        /// The file is omitted when null; the empty setter discards whatever the serializer
        /// assigns.
        /// </summary>
        [XmlIgnore]
        public bool fileSpecified
        {
            get { return file_ != null; }
            set { }
        }

        /// <summary>
        /// With no Specified flag, resize mode is written even when zero; center is likewise always
        /// written.
        /// </summary>
        public IntSerializer resizemode
        {
            get { return new IntSerializer(resizeMode_); }
            set { resizeMode_ = value.v; }
        }

        public IntSerializer scalingmethod
        {
            get { return new IntSerializer(scalingMethod_); }
            set { scalingMethod_ = value.v; }
        }

        [XmlIgnore]
        public bool scalingmethodSpecified
        {
            // A scaling method of 0 is not written.
            get { return !(scalingMethod_ == 0); }
            set { }
        }

        public SizeFSerializer scale
        {
            get { return new SizeFSerializer(scale_); }
            set { scale_ = value.getsize(); }
        }

        [XmlIgnore]
        public bool scaleSpecified
        {
            // Written when either axis differs from 1.0: scale (2, 1) is written, (1, 1) is not.
            get { return (scale_.Width!=1.0 || scale_.Height!=1.0); }
            set { }
        }

        public PointFSerializer center
        {
            get { return new PointFSerializer(center_); }
            set { center_ = value.getpoint(); }
        }

        public RectFSerializer croprect
        {
            get { return new RectFSerializer(croprect_); }
            set { croprect_ = value.getrect(); }
        }

        [XmlIgnore]
        public bool croprectSpecified
        {
            // Written only when both sides are positive, so an empty or zero-width crop rectangle
            // is left out.
            get { return croprect_.Width > 0 && croprect_.Height > 0; }
            set { }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing) try { } finally { base.Dispose(true); }
            else base.Dispose(false);
        }
    }
}
