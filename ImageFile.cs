using System;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace light
{
    /// <summary>
    /// ImageFile holds information about an image file.
    /// </summary>
    public partial class ImageFile : IEquatable<ImageFile>, IDisposable
    {
        /// <summary>
        /// Determines if current cached values for modification times are valid.
        /// </summary>
        [XmlIgnore]
        public bool validtimes;

        /// <summary>
        /// Determines if cached thumbnail format properties are valid.
        /// </summary>
        [XmlAttribute("validprops")]
        public bool validprops;

        /// <summary>
        /// Cached file creation time, in FILETIME format.
        /// </summary>
        [XmlAttribute("creationtime")]
        public ulong creationtime;

        /// <summary>
        /// Cached file access time, in FILETIME format.
        /// </summary>
        [XmlAttribute("accesstime")]
        public ulong accesstime;

        /// <summary>
        /// Cached file modification time, in FILETIME format.
        /// </summary>
        [XmlAttribute("writetime")]
        public ulong writetime;

        /// <summary>
        /// Cached file length.
        /// </summary>
        [XmlAttribute("length")]
        public ulong length;

        /// <summary>
        /// Image width.
        /// </summary>
        [XmlAttribute("width")]
        public uint width;

        /// <summary>
        /// Image height.
        /// </summary>
        [XmlAttribute("height")]
        public uint height;

        /// <summary>
        /// Thumbnail width.
        /// </summary>
        [XmlAttribute("thumbwidth")]
        public uint thumbwidth;

        /// <summary>
        /// Thumbnail height.
        /// </summary>
        [XmlAttribute("thumbheight")]
        public uint thumbheight;

        /// <summary>
        /// Original file name before being indexed/converted/whatever.
        /// </summary>
        [XmlAttribute("original")]
        public string original;

        /// <summary>
        /// Crop X offset.
        /// </summary>
        [XmlAttribute("cropx")]
        public float cropx;

        /// <summary>
        /// Crop Y offset.
        /// </summary>
        [XmlAttribute("cropy")]
        public float cropy;

        /// <summary>
        /// Crop width.
        /// </summary>
        [XmlAttribute("cropwidth")]
        public float cropwidth;

        /// <summary>
        /// Crop height.
        /// </summary>
        [XmlAttribute("cropheight")]
        public float cropheight;

        /// <summary>
        /// If image is moved to trash
        /// </summary>
        [XmlAttribute("trashed")]
        public bool trashed;

       /// <summary>
        /// Cached file hash.
        /// </summary>
        [XmlAttribute("hash")]
        public string hash;

        /// <summary>
        /// User string #1.
        /// </summary>
        [XmlAttribute("user1")]
        public string user1;

        /// <summary>
        /// User string #2.
        /// </summary>
        [XmlAttribute("user2")]
        public string user2;

        /// <summary>
        /// User string #3.
        /// </summary>
        [XmlAttribute("user3")]
        public string user3;

        /// <summary>
        /// User string #4.
        /// </summary>
        [XmlAttribute("user4")]
        public string user4;

        /// <summary>
        /// User string #5.
        /// </summary>
        [XmlAttribute("user5")]
        public string user5;

        /// <summary>
        /// Image date and time.
        /// </summary>
        [XmlAttribute("datetime")]
        public string datetime;

        /// <summary>
        /// Image digitization date and time.
        /// </summary>
        [XmlAttribute("datetimedig")]
        public string datetimedig;

        /// <summary>
        /// Image capture date and time.
        /// </summary>
        [XmlAttribute("datetimeorig")]
        public string datetimeorig;

        /// <summary>
        /// Document name.
        /// </summary>
        [XmlAttribute("docname")]
        public string docname;

        /// <summary>
        /// Image description.
        /// </summary>
        [XmlAttribute("description")]
        public string description;

        /// <summary>
        /// Camera manufacturer's name.
        /// </summary>
        [XmlAttribute("cameramake")]
        public string cameramake;

        /// <summary>
        /// Camera model name.
        /// </summary>
        [XmlAttribute("cameramodel")]
        public string cameramodel;

        /// <summary>
        /// Image orientation value.
        /// </summary>
        [XmlAttribute("orientation")]
        public int orientation;

        /// <summary>
        /// Software real name and version.
        /// </summary>
        [XmlAttribute("software")]
        public string software;

        /// <summary>
        /// Person who created the image.
        /// </summary>
        [XmlAttribute("artist")]
        public string artist;

        /// <summary>
        /// Person holding the copyright.
        /// </summary>
        [XmlAttribute("copyright")]
        public string copyright;

        /// <summary>
        /// Image x-resolution.
        /// </summary>
        [XmlAttribute("xresolution")]
        public float xresolution;

        /// <summary>
        /// Image y-resolution.
        /// </summary>
        [XmlAttribute("yresolution")]
        public float yresolution;

        /// <summary>
        /// Image pixel format.
        /// </summary>
        [XmlAttribute("pixelformat")]
        public int pixelformat;

        /// <summary>
        /// Name of image compression algorithm.
        /// </summary>
        [XmlAttribute("compression")]
        public string compression;

        /// <summary>
        /// Determines if m_fullname will be rehashed.
        /// </summary>
        [XmlIgnore]
        public bool bad;

        /// <summary>
        /// Path and name to use when loading the image.
        /// </summary>
        [XmlText]
        public string fullname;

        /// <summary>
        /// PropertyNumber for m_fullname.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_fullname;

        /// <summary>
        /// PropertyNumber for Name.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_Name;

        /// <summary>
        /// PropertyNumber for Directory.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_Directory;

        /// <summary>
        /// PropertyNumber for Suffix.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_Suffix;

        /// <summary>
        /// PropertyNumber for m_creationtime.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_creationtime;

        /// <summary>
        /// XmlSerializer writes creationtime only while this is true, so a zero time is left out of
        /// the file. The setter ignores the value the deserializer assigns, and the getter always
        /// derives it from the field. The same pattern holds for each ...Specified property below.
        /// </summary>
        [XmlIgnore]
        public bool creationtimeSpecified { get { return this.creationtime != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_accesstime.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_accesstime;

        [XmlIgnore]
        public bool accesstimeSpecified { get { return this.accesstime != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_writetime.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_writetime;

        [XmlIgnore]
        public bool writetimeSpecified { get { return this.writetime != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_length.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_length;

        [XmlIgnore]
        public bool lengthSpecified { get { return this.length != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_width.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_width;

        [XmlIgnore]
        public bool widthSpecified { get { return this.width != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_height.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_height;

        [XmlIgnore]
        public bool heightSpecified { get { return this.height != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_thumbwidth.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_thumbwidth;

        [XmlIgnore]
        public bool thumbwidthSpecified { get { return this.thumbwidth != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_thumbheight.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_thumbheight;

        [XmlIgnore]
        public bool thumbheightSpecified { get { return this.thumbheight != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_original.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_original;

        /// <summary>
        /// Strings are written only when non-null; an empty string is still written.
        /// </summary>
        [XmlIgnore]
        public bool originalSpecified { get { return this.original != null; } set { } }

        /// <summary>
        /// PropertyNumber for the total number of pixels
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_PixelCount;

        [XmlIgnore]
        public bool cropSpecified { get { return this.cropwidth > 0.0F && this.cropheight > 0.0F; } set { } }
        /// <summary>
        /// All four crop attributes share this test. They are written only when both sizes are
        /// positive, so the default -1 leaves the whole crop out.
        /// </summary>
        [XmlIgnore]
        public bool cropxSpecified { get { return this.cropwidth > 0.0F && this.cropheight > 0.0F; } set { } }
        [XmlIgnore]
        public bool cropySpecified { get { return this.cropwidth > 0.0F && this.cropheight > 0.0F; } set { } }
        [XmlIgnore]
        public bool cropwidthSpecified { get { return this.cropwidth > 0.0F && this.cropheight > 0.0F; } set { } }
        [XmlIgnore]
        public bool cropheightSpecified { get { return this.cropwidth > 0.0F && this.cropheight > 0.0F; } set { } }

        /// <summary>
        /// Not serialized itself; the four crop fields carry it. Setting a rectangle with zero
        /// width or height turns the crop off for GetImageSize and for serialization.
        /// </summary>
        [XmlIgnore]
        public RectangleF CropRectangle
        {
            get { return new RectangleF(this.cropx, this.cropy, this.cropwidth, this.cropheight); }
            set { this.cropx = value.X; this.cropy = value.Y; this.cropwidth = value.Width; this.cropheight = value.Height; }
        }

        /// <summary>
        /// Only true is written; a missing attribute reads back as false.
        /// </summary>
        [XmlIgnore]
        public bool trashedSpecified { get { return this.trashed != false; } set { } }

        [XmlIgnore]
        public bool hashSpecified { get { return this.hash != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_user1.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_user1;

        [XmlIgnore]
        public bool user1Specified { get { return this.user1 != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_user2.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_user2;

        [XmlIgnore]
        public bool user2Specified { get { return this.user2 != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_user3.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_user3;

        [XmlIgnore]
        public bool user3Specified { get { return this.user3 != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_user4.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_user4;

        [XmlIgnore]
        public bool user4Specified { get { return this.user4 != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_user5.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_user5;

        [XmlIgnore]
        public bool user5Specified { get { return this.user5 != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_datetime.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_datetime;

        [XmlIgnore]
        public bool datetimeSpecified { get { return this.datetime != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_datetimedig.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_datetimedig;

        [XmlIgnore]
        public bool datetimedigSpecified { get { return this.datetimedig != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_datetimeorig.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_datetimeorig;

        [XmlIgnore]
        public bool datetimeorigSpecified { get { return this.datetimeorig != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_docname.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_docname;

        [XmlIgnore]
        public bool docnameSpecified { get { return this.docname != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_description.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_description;

        [XmlIgnore]
        public bool descriptionSpecified { get { return this.description != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_cameramake.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_cameramake;

        [XmlIgnore]
        public bool cameramakeSpecified { get { return this.cameramake != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_cameramodel.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_cameramodel;

        [XmlIgnore]
        public bool cameramodelSpecified { get { return this.cameramodel != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_orientation.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_orientation;

        /// <summary>
        /// Orientation 0 counts as unset and is left out.
        /// </summary>
        [XmlIgnore]
        public bool orientationSpecified { get { return this.orientation != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_software.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_software;

        [XmlIgnore]
        public bool softwareSpecified { get { return this.software != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_artist.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_artist;

        [XmlIgnore]
        public bool artistSpecified { get { return this.artist != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_copyright.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_copyright;

        [XmlIgnore]
        public bool copyrightSpecified { get { return this.copyright != null; } set { } }

        /// <summary>
        /// PropertyNumber for m_xresolution.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_xresolution;

        /// <summary>
        /// 0.0F counts as unset and is left out.
        /// </summary>
        [XmlIgnore]
        public bool xresolutionSpecified { get { return this.xresolution != 0.0F; } set { } }

        /// <summary>
        /// PropertyNumber for m_yresolution.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_yresolution;

        [XmlIgnore]
        public bool yresolutionSpecified { get { return this.yresolution != 0.0F; } set { } }

        /// <summary>
        /// PropertyNumber for m_pixelformat.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_pixelformat;

        [XmlIgnore]
        public bool pixelformatSpecified { get { return this.pixelformat != 0; } set { } }

        /// <summary>
        /// PropertyNumber for m_compression.
        /// </summary>
        [XmlIgnore]
        public static int PROPNUM_compression;

        [XmlIgnore]
        public bool compressionSpecified { get { return this.compression != null; } set { } }

        /// <summary>
        /// Handler notified when the contents of an image file change.
        /// </summary>
        public static ImageFileUpdateHandler updateHandler_;

        /// <summary>
        /// Remembers each lowercased extension asked for, valid or not, so each is checked against
        /// fileFamilies_ only once.
        /// </summary>
        private static Dictionary<string, bool> extentionResults_;

        /// <summary>
        /// Null until GetFileNameFilter first builds it.
        /// </summary>
        private static string fileNameFilter_;

        /// <summary>
        /// The numbers 0..33 are the case values of the indexer, get_PropertyLabel, PropertyLabels
        /// and get_PropertyNumber. Renumbering one means changing all four and PropertyCount.
        /// </summary>
        static ImageFile()
        {
            PROPNUM_fullname = 0;
            PROPNUM_Name = 1;
            PROPNUM_Directory = 2;
            PROPNUM_Suffix = 3;
            PROPNUM_creationtime = 4;
            PROPNUM_accesstime = 5;
            PROPNUM_writetime = 6;
            PROPNUM_length = 7;
            PROPNUM_width = 8;
            PROPNUM_height = 9;
            PROPNUM_thumbwidth = 10;
            PROPNUM_thumbheight = 11;
            PROPNUM_original = 12;
            PROPNUM_PixelCount = 13;
            PROPNUM_user1 = 14;
            PROPNUM_user2 = 15;
            PROPNUM_user3 = 16;
            PROPNUM_user4 = 17;
            PROPNUM_user5 = 18;
            PROPNUM_datetime = 19;
            PROPNUM_datetimedig = 20;
            PROPNUM_datetimeorig = 21;
            PROPNUM_docname = 22;
            PROPNUM_description = 23;
            PROPNUM_cameramake = 24;
            PROPNUM_cameramodel = 25;
            PROPNUM_orientation = 26;
            PROPNUM_software = 27;
            PROPNUM_artist = 28;
            PROPNUM_copyright = 29;
            PROPNUM_xresolution = 30;
            PROPNUM_yresolution = 31;
            PROPNUM_pixelformat = 32;
            PROPNUM_compression = 33;
            updateHandler_ = null;
            extentionResults_ = new Dictionary<string, bool>();
            fileNameFilter_ = null;
        }

        // The image files the program reads: a name and its suffixes, each family.
        private static readonly string[] fileFamilies_ = {
            "JPEG", "jpg;jpeg;jpe;jfif", "BMP", "bmp;dib;rle", "GIF", "gif",
            "TIFF", "tif;tiff", "PNG", "png", "Negative Light", "nlt" };

        /// <summary>
        /// fileFamilies_ alternates a family name at even indexes with its ';'-separated suffixes
        /// at odd indexes. For JPEG the suffixes become "*.jpg;*.jpeg;*.jpe;*.jfif". That pattern
        /// joins the combined "Image Files" entry and also gets its own "|JPEG|" entry, with "All
        /// Files|*.*" last. This is the display|pattern layout of FileDialog.Filter. The result is
        /// cached after the first call.
        /// </summary>
        public static string GetFileNameFilter()
        {
            if (fileNameFilter_ == null)
            {
                string all = "", each = "";
                for (int i = 0; i < fileFamilies_.Length; i += 2)
                {
                    // The prefix supplies "*." for the first suffix and Replace supplies it for
                    // the rest: "tif;tiff" becomes "*.tif;*.tiff".
                    string suffixes = "*." + fileFamilies_[i + 1].Replace(";", ";*.");
                    // The ';' goes only between families, so the combined pattern neither starts
                    // nor ends with one.
                    all += (all.Length == 0 ? "" : ";") + suffixes;
                    each += "|" + fileFamilies_[i] + "|" + suffixes;
                }
                fileNameFilter_ = "Image Files|" + all + each + "|All Files|*.*";
            }
            return fileNameFilter_;
        }

        /// <summary>
        /// ext is compared without a leading dot: "JPG" is valid, ".jpg" is not. Case is ignored
        /// because ext is lowered first. A null ext throws NullReferenceException.
        /// </summary>
        public static bool ValidFileNameExtention(string ext)
        {
            bool valid;
            ext = ext.ToLowerInvariant();
            if (!extentionResults_.TryGetValue(ext, out valid))
            {
                // Starting at 1 and stepping by 2 searches only suffix lists, never family names.
                // The loop stops at the first family that holds ext.
                for (int i = 1; i < fileFamilies_.Length && !valid; i += 2)
                    valid = Array.IndexOf(fileFamilies_[i].Split(';'), ext) >= 0;
                // Negative results are cached too.
                extentionResults_[ext] = valid;
            }
            return valid;
        }

        /// <summary>
        /// Initializes a new ImageFile object by copying another.
        /// </summary>
        /// <param name="f">Another ImageFile object to clone.</param>
        public ImageFile(ImageFile f)
        {
            // Every field, validity flags included, is taken over, so the copy needs no reload and
            // equals f under Equals. Strings are shared references; strings are immutable. f must
            // not be null.
            this.validtimes = f.validtimes;
            this.validprops = f.validprops;
            this.creationtime = f.creationtime;
            this.accesstime = f.accesstime;
            this.writetime = f.writetime;
            this.length = f.length;
            this.width = f.width;
            this.height = f.height;
            this.thumbwidth = f.thumbwidth;
            this.thumbheight = f.thumbheight;
            this.original = f.original;
            this.cropx = f.cropx;
            this.cropy = f.cropy;
            this.cropwidth = f.cropwidth;
            this.cropheight = f.cropheight;
            this.trashed = f.trashed;
            this.hash = f.hash;
            this.user1 = f.user1;
            this.user2 = f.user2;
            this.user3 = f.user3;
            this.user4 = f.user4;
            this.user5 = f.user5;
            this.datetime = f.datetime;
            this.datetimedig = f.datetimedig;
            this.datetimeorig = f.datetimeorig;
            this.docname = f.docname;
            this.description = f.description;
            this.cameramake = f.cameramake;
            this.cameramodel = f.cameramodel;
            this.orientation = f.orientation;
            this.software = f.software;
            this.artist = f.artist;
            this.copyright = f.copyright;
            this.xresolution = f.xresolution;
            this.yresolution = f.yresolution;
            this.pixelformat = f.pixelformat;
            this.compression = f.compression;
            this.bad = f.bad;
            this.fullname = f.fullname;
        }

        /// <summary>
        /// Initializes a new empty ImageFile object.
        /// </summary>
        public ImageFile()
        {
            this.validtimes = false;
            this.validprops = false;
            this.creationtime = 0;
            this.accesstime = 0;
            this.writetime = 0;
            this.length = 0;
            this.width = 0;
            this.height = 0;
            this.thumbwidth = 0;
            this.thumbheight = 0;
            this.original = null;
            this.cropx = 0.0F;
            this.cropy = 0.0F;
            // -1 marks "no crop", since every crop test in this class needs both sizes above zero.
            this.cropwidth = -1.0F;
            this.cropheight = -1.0F;
            this.trashed = false;
            this.hash = null;
            this.user1 = null;
            this.user2 = null;
            this.user3 = null;
            this.user4 = null;
            this.user5 = null;
            this.datetime = null;
            this.datetimedig = null;
            this.datetimeorig = null;
            this.docname = null;
            this.description = null;
            this.cameramake = null;
            this.cameramodel = null;
            this.orientation = 0;
            this.software = null;
            this.artist = null;
            this.copyright = null;
            this.xresolution = 0.0F;
            this.yresolution = 0.0F;
            this.pixelformat = 0;
            this.compression = null;
            this.bad = false;
            // Empty rather than null, because the indexer's path scans and GetRandomKey read
            // fullname.Length.
            this.fullname = "";
        }

        /// <summary>
        /// Gets one of the user tags by index.
        /// </summary>
        /// <param name="i">Index of the user tag.</param>
        /// <returns>The value of the requested user tag.</returns>
        public string get_UserTag(int i)
        {
            string val;

            // Index 0..4 maps to user1..user5.
            switch (i)
            {
            case 0: val = this.user1; break;
            case 1: val = this.user2; break;
            case 2: val = this.user3; break;
            case 3: val = this.user4; break;
            case 4: val = this.user5; break;
            default: val = ""; break;
            }

            // Callers always get a string, never null: unset tags and out-of-range indexes both
            // give "".
            if (val == null)
                val = "";

            return val;
        }

        /// <summary>
        /// Sets one of the user tags by index.
        /// </summary>
        /// <param name="i">Index of the user tag.</param>
        /// <param name="t">New value for the user tag.</param>
        public void set_UserTag(int i, string t)
        {
            // An index outside 0..4 changes nothing.
            switch (i)
            {
            case 0: this.user1 = t; break;
            case 1: this.user2 = t; break;
            case 2: this.user3 = t; break;
            case 3: this.user4 = t; break;
            case 4: this.user5 = t; break;
            }

            // The handler is notified even when i matched no tag, with reloadview false.
            if (updateHandler_ != null)
                updateHandler_.UpdateNotify(this, false);
        }

        /// <summary>
        /// Gets the number of property types.
        /// </summary>
        [XmlIgnore]
        public static int PropertyCount
        {
            // One more than the highest property number, 33. The loops in PropertyLabels and
            // get_PropertyNumber run from 0 up to this value.
            get { return 34; }
        }

        /// <summary>
        /// Gets a property type label by index.
        /// </summary>
        /// <param name="i">The property type to get.</param>
        /// <returns>A string array containing the property type name.</returns>
        public static string get_PropertyLabel(int i)
        {
            // Returns null for a number outside 0..33.
            switch (i)
            {
            case 0: return "Full Name";
            case 1: return "Name";
            case 2: return "Directory";
            case 3: return "Suffix";
            case 4: return "Creation Time";
            case 5: return "Last Access Time";
            case 6: return "Last Write Time";
            case 7: return "File Length";
            case 8: return "Width";
            case 9: return "Height";
            case 10: return "Thumbnail Width";
            case 11: return "Thumbnail Height";
            case 12: return "Original Name";
            case 13: return "Pixel Count";
            case 14: return "User 1";
            case 15: return "User 2";
            case 16: return "User 3";
            case 17: return "User 4";
            case 18: return "User 5";
            case 19: return "Date Time";
            case 20: return "Date Time Digitized";
            case 21: return "Date Time Original";
            case 22: return "Document Name";
            case 23: return "Description";
            case 24: return "Camera Make";
            case 25: return "Camera Model";
            case 26: return "Orientation";
            case 27: return "Software";
            case 28: return "Artist";
            case 29: return "Copyright";
            case 30: return "X Resolution";
            case 31: return "Y Resolution";
            case 32: return "Pixel Format";
            case 33: return "Compression";
            default: return null;
            }
        }

        /// <summary>
        /// Gets an array of all the possible property types.
        /// </summary>
        [XmlIgnore]
        public static string[] PropertyLabels
        {
            get
            {
                string[] labels = new string[PropertyCount];
                int i;

                // The label texts in this switch, in get_PropertyLabel and in get_PropertyNumber
                // must stay identical.
                for (i = 0; i != labels.Length; i++)
                {
                    switch (i)
                    {
                    case 0: labels[i] = "Full Name"; break;
                    case 1: labels[i] = "Name"; break;
                    case 2: labels[i] = "Directory"; break;
                    case 3: labels[i] = "Suffix"; break;
                    case 4: labels[i] = "Creation Time"; break;
                    case 5: labels[i] = "Last Access Time"; break;
                    case 6: labels[i] = "Last Write Time"; break;
                    case 7: labels[i] = "File Length"; break;
                    case 8: labels[i] = "Width"; break;
                    case 9: labels[i] = "Height"; break;
                    case 10: labels[i] = "Thumbnail Width"; break;
                    case 11: labels[i] = "Thumbnail Height"; break;
                    case 12: labels[i] = "Original Name"; break;
                    case 13: labels[i] = "Pixel Count"; break;
                    case 14: labels[i] = "User 1"; break;
                    case 15: labels[i] = "User 2"; break;
                    case 16: labels[i] = "User 3"; break;
                    case 17: labels[i] = "User 4"; break;
                    case 18: labels[i] = "User 5"; break;
                    case 19: labels[i] = "Date Time"; break;
                    case 20: labels[i] = "Date Time Digitized"; break;
                    case 21: labels[i] = "Date Time Original"; break;
                    case 22: labels[i] = "Document Name"; break;
                    case 23: labels[i] = "Description"; break;
                    case 24: labels[i] = "Camera Make"; break;
                    case 25: labels[i] = "Camera Model"; break;
                    case 26: labels[i] = "Orientation"; break;
                    case 27: labels[i] = "Software"; break;
                    case 28: labels[i] = "Artist"; break;
                    case 29: labels[i] = "Copyright"; break;
                    case 30: labels[i] = "X Resolution"; break;
                    case 31: labels[i] = "Y Resolution"; break;
                    case 32: labels[i] = "Pixel Format"; break;
                    case 33: labels[i] = "Compression"; break;
                    // Never reached, since i stays below PropertyCount.
                    default: labels[i] = null; break;
                    }
                }

                // Sorting uses the culture-aware string comparison, so an array position no longer
                // equals the property number. Use get_PropertyNumber to map a label back.
                Array.Sort(labels);
                return labels;
            }
        }

        /// <summary>
        /// Gets the property type number for a given property name.
        /// </summary>
        /// <param name="l">The property type name to find.</param>
        public static int get_PropertyNumber(string l)
        {
            string label;
            int i;

            for (i = 0; i != PropertyCount; i++)
            {
                switch (i)
                {
                case 0: label = "Full Name"; break;
                case 1: label = "Name"; break;
                case 2: label = "Directory"; break;
                case 3: label = "Suffix"; break;
                case 4: label = "Creation Time"; break;
                case 5: label = "Last Access Time"; break;
                case 6: label = "Last Write Time"; break;
                case 7: label = "File Length"; break;
                case 8: label = "Width"; break;
                case 9: label = "Height"; break;
                case 10: label = "Thumbnail Width"; break;
                case 11: label = "Thumbnail Height"; break;
                case 12: label = "Original Name"; break;
                case 13: label = "Pixel Count"; break;
                case 14: label = "User 1"; break;
                case 15: label = "User 2"; break;
                case 16: label = "User 3"; break;
                case 17: label = "User 4"; break;
                case 18: label = "User 5"; break;
                case 19: label = "Date Time"; break;
                case 20: label = "Date Time Digitized"; break;
                case 21: label = "Date Time Original"; break;
                case 22: label = "Document Name"; break;
                case 23: label = "Description"; break;
                case 24: label = "Camera Make"; break;
                case 25: label = "Camera Model"; break;
                case 26: label = "Orientation"; break;
                case 27: label = "Software"; break;
                case 28: label = "Artist"; break;
                case 29: label = "Copyright"; break;
                case 30: label = "X Resolution"; break;
                case 31: label = "Y Resolution"; break;
                case 32: label = "Pixel Format"; break;
                case 33: label = "Compression"; break;
                default: label = null; break;
                }

                // string.Equals is ordinal and case-sensitive, so "name" does not match "Name". A
                // null l matches nothing.
                if (String.Equals(label, l))
                    return i;
            }

            // Returned for any text that is not one of the 34 labels.
            return -1;
        }

        /// <summary>
        /// Gets the value of a property by the property type number.
        /// </summary>
        /// <param name="i">Property type number to get.</param>
        /// <returns>The selected property.</returns>
        [IndexerName("PropertyValue")]
        [XmlIgnore]
        public IComparable this[int i]
        {
            get
            {
                switch (i)
                {
                case 0: return new FileNameComparer(this.fullname);
                case 1:
                {
                    string path = this.fullname;
                    int i2;

                    // Scans from the end for the last '/' or '\', and both kinds count. The name
                    // starts just past it, so "C:\pics\a.jpg" gives "a.jpg". With no separator the
                    // whole path is the name.
                    for (i2 = path.Length - 1; i2 >= 0; i2--)
                    {
                        if (path[i2] == '/' || path[i2] == '\\')
                            return new FileNameComparer(path, i2 + 1);
                    }

                    return new FileNameComparer(path);
                }
                case 2:
                {
                    string path = this.fullname;
                    int i2;

                    for (i2 = path.Length - 1; i2 >= 0; i2--)
                    {
                        if (path[i2] == '/' || path[i2] == '\\')
                        {
                            // A separator at index 0, or at index 2 after a drive colon, is the
                            // root itself and is kept: "/a.jpg" gives "/" and "C:\a.jpg" gives
                            // "C:\". Otherwise the trailing separator is dropped, so
                            // "C:\pics\a.jpg" gives "C:\pics".
                            if (i2 == 0 || (i2 == 2 && path[1] == ':'))
                                return new FileNameComparer(path, 0, i2 + 1);
                            return new FileNameComparer(path, 0, i2);
                        }
                    }

                    // A bare file name with no separator reports "." as its directory.
                    return new FileNameComparer(".", 0, 1);
                }
                case 3:
                {
                    string path = this.fullname;
                    int i2;

                    // The scan stops at a separator, so a dot inside a directory name is never
                    // taken for a suffix: "pics.v2\file" has none. Only the last dot counts and
                    // the dot itself is excluded, so "a.tar.gz" gives "gz".
                    for (i2 = path.Length - 1; i2 >= 0; i2--)
                    {
                        if (path[i2] == '/' || path[i2] == '\\')
                            break;
                        if (path[i2] == '.')
                            return new FileNameComparer(path, i2 + 1);
                    }

                    // A file name without a dot gives an empty suffix.
                    return new FileNameComparer("", 0, 0);
                }
                // File times are converted to local time. A zero time gives the FILETIME epoch.
                // FromFileTime throws ArgumentOutOfRangeException when the long cast is negative.
                case 4: return DateTime.FromFileTime((long)this.creationtime);
                case 5: return DateTime.FromFileTime((long)this.accesstime);
                case 6: return DateTime.FromFileTime((long)this.writetime);
                // A boxed number compares only with its own type, so values should be compared
                // only with values of the same property number.
                case 7: return this.length;
                case 8: return (IComparable)this.width;
                case 9: return (IComparable)this.height;
                case 10: return (IComparable)this.thumbwidth;
                case 11: return (IComparable)this.thumbheight;
                case 12: return new FileNameComparer(this.original);
                // Computed in uint: 4000 x 3000 gives 12000000.
                case 13: return (IComparable)(this.height * this.width);
                // Null strings become "", so comparisons never meet null.
                case 14: return (this.user1 == null) ? "" : this.user1;
                case 15: return (this.user2 == null) ? "" : this.user2;
                case 16: return (this.user3 == null) ? "" : this.user3;
                case 17: return (this.user4 == null) ? "" : this.user4;
                case 18: return (this.user5 == null) ? "" : this.user5;
                case 19: return (this.datetime == null) ? "" : this.datetime;
                case 20: return (this.datetimedig == null) ? "" : this.datetimedig;
                case 21: return (this.datetimeorig == null) ? "" : this.datetimeorig;
                case 22: return (this.docname == null) ? "" : this.docname;
                case 23: return (this.description == null) ? "" : this.description;
                case 24: return (this.cameramake == null) ? "" : this.cameramake;
                case 25: return (this.cameramodel == null) ? "" : this.cameramodel;
                case 26: return (IComparable)this.orientation;
                case 27: return (this.software == null) ? "" : this.software;
                case 28: return (this.artist == null) ? "" : this.artist;
                case 29: return (this.copyright == null) ? "" : this.copyright;
                case 30: return (IComparable)this.xresolution;
                case 31: return (IComparable)this.yresolution;
                case 32: return new PixelFormatComparer(this.pixelformat);
                case 33: return (this.compression == null) ? "" : this.compression;
                }

                // Any other number gives "", never null.
                return "";
            }
        }

        /// <summary>
        /// Gets the m_name property.
        /// </summary>
        [XmlIgnore]
        public string Name
        {
            get { return this[PROPNUM_Name].ToString(); }
        }

        /// <summary>
        /// Gets the m_directory property.
        /// </summary>
        [XmlIgnore]
        public string Directory
        {
            get { return this[PROPNUM_Directory].ToString(); }
        }

        /// <summary>
        /// Gets the m_suffix property.
        /// </summary>
        [XmlIgnore]
        public string Suffix
        {
            // Repeats the scan of indexer case 3. The two must stay in step, or Suffix and sorting
            // by suffix disagree.
            get
            {
                string path = this.fullname;
                int i;

                for (i = path.Length - 1; i >= 0; i--)
                {
                    if (path[i] == '/' || path[i] == '\\')
                        break;
                    if (path[i] == '.')
                        return new FileNameComparer(path, i + 1).ToString();
                }

                return new FileNameComparer("", 0, 0).ToString();
            }
        }

        /// <summary>
        /// Compares two ImageFile objects.
        /// </summary>
        /// <param name="f">The ImageFile object to compare with this one.</param>
        /// <returns>true if both ImageFile objects are equal, else false.</returns>
        public virtual bool Equals(ImageFile f)
        {
            // Equality is an ordinal, case-sensitive comparison of fullname alone. "C:\A.jpg" and
            // "c:\a.jpg" differ, while two objects with the same path but different metadata are
            // equal.
            return object.ReferenceEquals(this, f) || !object.ReferenceEquals(this, null) &&
                !object.ReferenceEquals(f, null) && string.Equals(this.fullname, f.fullname);
        }

        /// <summary>
        /// Compares two ImageFile objects.
        /// </summary>
        /// <param name="o">The ImageFile object to compare with this one.</param>
        /// <returns>true if both ImageFile objects are equal, else false.</returns>
        public override bool Equals(Object o)
        {
            ImageFile f = o as ImageFile;
            // A non-null object of another type gives false, and so does null.
            return (f != null || o == null) && (object.ReferenceEquals(this, f) ||
                !object.ReferenceEquals(this, null) && !object.ReferenceEquals(f, null) &&
                string.Equals(this.fullname, f.fullname));
        }

        /// <summary>
        /// Compares two ImageFile objects.
        /// </summary>
        /// <param name="f1">One of the ImageFile objects to compare.</param>
        /// <param name="f2">One of the ImageFile objects to compare.</param>
        /// <returns>true if both ImageFile objects are equal, else false.</returns>
        public static bool Equals(ImageFile f1, ImageFile f2)
        {
            // Two null references are equal; one null and one non-null are not.
            if (object.ReferenceEquals(f1, f2))
                return true;
            if (!object.ReferenceEquals(f1, null) && !object.ReferenceEquals(f2, null))
                return string.Equals(f1.fullname, f2.fullname);
            return false;
        }

        /// <summary>
        /// Gets a hashed key using the full name string.
        /// </summary>
        /// <param name="key">Seed for the hashing algorithm.</param>
        /// <returns>The new hashed key.</returns>
        public int GetRandomKey(ulong key)
        {
            // fullname must not be null, or s.Length throws NullReferenceException. The same seed
            // and fullname always give the same key.
            string s = this.fullname;
            int i, l;

            l = s.Length;
            for (i = 0; i != l; i++)
            {
                // The product is computed in int and wraps in the default unchecked context: 'a'
                // (97) times 1544113253 gives -544869819. A negative product then widens to ulong
                // with its high bits set.
                key += (ulong)(s[i] * 1544113253);
                // Shifts bind tighter than ^, so this is (key >> 5) ^ (key << 5). Bits move both
                // ways, and the top five bits shifted out on the left are lost at each step.
                key = key >> 5 ^ key << 5;
            }

            // Only the low 32 bits of the mixed key are returned.
            return (int)key;
        }

        /// <summary>
        /// Gets a consistent hash code for this ImageFile instance.
        /// </summary>
        /// <returns>A hash code for this instance.</returns>
        public override int GetHashCode()
        {
            // Seed 0 and fullname alone decide the code, matching Equals, which compares only
            // fullname. Changing fullname while the object is a key in a hashed collection leaves
            // it unfindable there.
            return this.GetRandomKey(0UL);
        }

        /// <summary>
        /// Gets the full name property.
        /// </summary>
        /// <returns>The full name property.</returns>
        public override string ToString()
        {
            return this.fullname;
        }

        /// <summary>
        /// Calculates the size of an image.
        /// </summary>
        /// <param name="imageData">The ImageDatabase object to use to get information like the grid size.</param>
        /// <param name="crop">If true, calculates the size of the cropped image.
        /// If false, calculates the size of the whole image.</param>
        /// <returns>The calculated image size.</returns>
        public Size GetImageSize(ImageDatabase imageData, bool crop)
        {
            // PreloadFile is expected to lead to validprops being set. Until it is, this call
            // blocks the calling thread, checking every 50 ms.
            if (!this.validprops)
            {
                imageData.PreloadFile(this);
                do Thread.Sleep(50); while (!this.validprops);
            }

            // The crop size is used only when it is asked for and present. The float-to-int cast
            // truncates: 100.7 gives 100.
            if (crop && this.cropwidth > 0.0F && this.cropheight > 0.0F)
                return new Size((int)this.cropwidth, (int)this.cropheight);

            return new Size((int)this.width, (int)this.height);
        }

        /// <summary>
        /// Renders the image for printing without opening a viewer.
        /// </summary>
        /// <param name="imageData">The ImageDatabase object that loads the image.</param>
        /// <param name="target">The 24-bit target that receives the image.</param>
        /// <param name="flip">If true, the image is turned clockwise.</param>
        /// <param name="crop">If true, only the file's crop rectangle is rendered.</param>
        public unsafe void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, bool flip, bool crop)
        {
            RawLayer* layer = imageData.LoadFile(this);
            // A file that fails to load renders nothing and leaves target untouched.
            if (layer == null)
                return;

            ImageViewer.RenderLayer(layer, this.CropRectangle, target, flip, crop);
            // Release runs before delete, and layer must not be used after delete.
            Module1.RawLayerRelease(layer);
            Module1.delete(layer);
        }

        /// <summary>
        /// Notifies the ImageFile update handler that the contents of this image file has changed.
        /// </summary>
        /// <param name="reloadview">
        /// If true, then the update handler is instructed to update the entire view in addition to this image.
        /// </param>
        public void UpdateNotify(bool reloadview)
        {
            // Without a handler nothing happens.
            if (updateHandler_ != null)
                updateHandler_.UpdateNotify(this, reloadview);
        }

        /// <summary>
        /// Copys various properties from another ImageFile instance to this one.
        /// </summary>
        /// <param name="f">Another ImageFile instance containing the properties to copy.</param>
        public void CopyPropertiesFrom(ImageFile f)
        {
            int i;

            // This is a merge. Only values set in f (nonzero, non-null, or a positive crop)
            // overwrite this object, nothing is cleared, and the validity flags are only ever
            // raised. fullname, trashed and bad are never copied. f must not be null.
            if (f.validtimes)
                this.validtimes = true;

            if (f.validprops)
                this.validprops = true;

            if (f.creationtime != 0)
                this.creationtime = f.creationtime;

            if (f.accesstime != 0)
                this.accesstime = f.accesstime;

            // A changed write time drops the cached hash along with the old time. An equal or zero
            // write time keeps the hash.
            if (f.writetime != 0 && f.writetime != this.writetime)
            {
                this.hash = null;
                this.writetime = f.writetime;
            }

            if (f.length != 0)
                this.length = f.length;

            if (f.width != 0)
                this.width = f.width;
            if (f.height != 0)
                this.height = f.height;

            if (f.thumbwidth != 0)
                this.thumbwidth = f.thumbwidth;
            if (f.thumbheight != 0)
                this.thumbheight = f.thumbheight;

            if (f.original != null)
                this.original = f.original;

            // The crop is taken as a whole and only when f has one, so its offset and size are
            // never mixed with this object's.
            if (f.cropwidth > 0.0F && f.cropheight > 0.0F)
            {
                this.cropx = f.cropx;
                this.cropy = f.cropy;
                this.cropwidth = f.cropwidth;
                this.cropheight = f.cropheight;
            }

            if (f.user1 != null)
                this.user1 = f.user1;
            if (f.user2 != null)
                this.user2 = f.user2;
            if (f.user3 != null)
                this.user3 = f.user3;
            if (f.user4 != null)
                this.user4 = f.user4;
            if (f.user5 != null)
                this.user5 = f.user5;

            if (f.datetime != null)
                this.datetime = f.datetime;
            if (f.datetimedig != null)
                this.datetimedig = f.datetimedig;
            if (f.datetimeorig != null)
                this.datetimeorig = f.datetimeorig;
            if (f.docname != null)
                this.docname = f.docname;
            if (f.description != null)
                this.description = f.description;
            if (f.cameramake != null)
                this.cameramake = f.cameramake;
            if (f.cameramodel != null)
                this.cameramodel = f.cameramodel;
            if ((i = f.orientation) != 0)
                this.orientation = i;
            if (f.software != null)
                this.software = f.software;
            if (f.artist != null)
                this.artist = f.artist;
            if (f.copyright != null)
                this.copyright = f.copyright;

            if (f.xresolution != 0.0F)
                this.xresolution = f.xresolution;
            if (f.yresolution != 0.0F)
                this.yresolution = f.yresolution;

            if ((i = f.pixelformat) != 0)
                this.pixelformat = i;
            if (f.compression != null)
                this.compression = f.compression;

            // One notification after all fields have changed, with reloadview false.
            if (updateHandler_ != null)
                updateHandler_.UpdateNotify(this, false);
        }

        /// <summary>
        /// Calculates an appropriate date and time to group images together in one date range.
        /// </summary>
        ///  <returns>A DateTime structure with the appropriate date and time.</returns>
        public DateTime GetGroupingTime()
        {
            // The order of preference is datetimeorig, then datetime, then the cached write time;
            // datetimedig is never consulted. A present string that fails to parse yields
            // DateTime.MinValue and does not fall back to the next source.
            return (this.datetimeorig != null) ? ParseJPEGDateTime(this.datetimeorig) : (this.datetime != null) ?
                ParseJPEGDateTime(this.datetime) : DateTime.FromFileTime((long)this.writetime);
        }

        /// <summary>
        /// Parses an EXIF date and time, "yyyy:MM:dd HH:mm:ss".
        /// </summary>
        /// <returns>The date and time, or DateTime.MinValue when the text holds no valid one.</returns>
        static unsafe DateTime ParseJPEGDateTime(string s)
        {
            int pos = 0;
            // Holds year, month, day, hour, minute and second, in that order.
            int[] v = new int[6];
            for (int i = 0; i < 6; i++)
            {
                // Every number after the year is preceded by a separator skip. Passing &pos lets
                // both helpers advance the shared position in place.
                if (i != 0)
                    Module1.SkipSeparator(s, &pos);
                int start = pos;
                v[i] = Module1.ParseNumber(s, &pos);
                // A field is rejected when the helper consumed nothing, or when the last character
                // it consumed is a space. Either way the whole text yields DateTime.MinValue
                // rather than a partial date.
                if (pos == start || s[pos - 1] == ' ')
                    return DateTime.MinValue;
            }
            // Year and month are tested first in this || chain because DateTime.DaysInMonth throws
            // ArgumentOutOfRangeException for a month outside 1..12 or a year outside 1..9999.
            // Short-circuiting keeps such values from reaching it. An all-zero text fails the year
            // test and yields DateTime.MinValue.
            if (v[0] < 1 || v[0] > 9999 || v[1] < 1 || v[1] > 12 || v[2] < 1 || v[2] > DateTime.DaysInMonth(v[0], v[1]) ||
                v[3] > 23 || v[4] > 59 || v[5] > 59)
                return DateTime.MinValue;
            // Reached only after every range check has passed.
            return new DateTime(v[0], v[1], v[2], v[3], v[4], v[5]);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            // No resources are held; this only suppresses finalization.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
