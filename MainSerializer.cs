/*
 * Maps the main window's settings and its open images onto one XML root. Each getter builds a
 * snapshot from live state in Form1.mainform, MyStyle, ImageViewer and ImagePicker, and each
 * setter pushes the value back, so Form1.mainform must exist before either happens. XmlSerializer
 * calls the setters as elements are read, so a setting missing from the file leaves the current
 * value unchanged.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace light {
// Root of neglight.xml: its properties read the main window's state when
// Form1.SaveState writes the file and set it back when Form1.LoadState reads it.
// The settings come first, then the image records, then the lists and viewers
// that show them.
public class MainSerializer {
    /// <summary>
    /// Property names are the XML element names, so renaming one makes files written earlier lose
    /// that setting.
    /// </summary>
    public PointSerializer location {
        get { return new PointSerializer(Form1.mainform.Location); }
        set { Form1.mainform.Location = value.getpoint(); }
    }
    public FontSerializer basefont {
        get { return new FontSerializer(MyStyle.BaseFont); }
        // ResetFonts follows SetBaseFont so that controls already on screen take the new base
        // font.
        set { MyStyle.SetBaseFont(value.getfont()); Form1.mainform.ResetFonts(); }
    }
    public FontSerializer pickerfont {
        get { return new FontSerializer(MyStyle.PickerFont); }
        set { MyStyle.PickerFont = value.getfont(); }
    }
    public ColorSerializer pickerforecolor {
        get { return new ColorSerializer(MyStyle.PickerForeColor); }
        set { MyStyle.PickerForeColor = value.getcolor(); }
    }
    public ColorSerializer pickerbackcolor {
        get { return new ColorSerializer(MyStyle.PickerBackColor); }
        set { MyStyle.PickerBackColor = value.getcolor(); }
    }
    public ColorSerializer pickerheadercolor {
        get { return new ColorSerializer(MyStyle.PickerHeaderColor); }
        set { MyStyle.PickerHeaderColor = value.getcolor(); }
    }
    public ColorSerializer viewerbackcolor {
        get { return new ColorSerializer(MyStyle.ViewerBackColor); }
        set { MyStyle.ViewerBackColor = value.getcolor(); }
    }
    public bool reuseviewer {
        get { return Form1.mainform.reuseViewer_; }
        set { Form1.mainform.reuseViewer_ = value; }
    }
    public bool confirmsave {
        get { return ImageViewer.confirm_; }
        set { ImageViewer.confirm_ = value; }
    }
    public bool fixorientation {
        get { return ImageViewer.fixOrientation_; }
        set { ImageViewer.fixOrientation_ = value; }
    }
    public string savesuffix {
        get { return ImageViewer.saveSuffix_; }
        set { ImageViewer.saveSuffix_ = value; }
    }
    public int savequality {
        get { return ImageViewer.saveQuality_; }
        set { ImageViewer.saveQuality_ = value; }
    }
    public bool confirmmove {
        get { return ImagePicker.confirm_; }
        set { ImagePicker.confirm_ = value; }
    }
    public int groupthreshold {
        get { return ImagePicker.groupThreshold_; }
        set { ImagePicker.groupThreshold_ = value; }
    }
    /// <summary>
    /// Each bookmark is written as its own bookmark element.
    /// </summary>
    [XmlArrayItem("bookmark")]
    public string[] bookmarks {
        get { return Form1.mainform.GetBookmarks(); }
        set { Form1.mainform.SetBookmarks(value); }
    }
    public string workingdir {
        get { return ImageViewer.WorkingDirectory; }
        set { ImageViewer.WorkingDirectory = value; }
    }
    public ImageDatabaseSerializer database {
        get {
            ImageDatabaseSerializer s = new ImageDatabaseSerializer();
            // The database is saved as a copy of imageData_'s values, in the dictionary's order.
            s.files = new List<ImageFile>(Form1.mainform.imageData_.Values).ToArray();
            return s;
        }
        // resetProps_ is passed through to ReadSerializer unchanged.
        set { Form1.mainform.imageData_.ReadSerializer(value, Form1.mainform.resetProps_); }
    }
    [XmlArrayItem("list")]
    public ImagePickerSerializer[] lists {
        get {
            ImagePicker[] pickers = Form1.mainform.findAllPickers();
            ImagePickerSerializer[] s = new ImagePickerSerializer[pickers.Length];
            for (int i = 0; i < pickers.Length; i++) {
                s[i] = new ImagePickerSerializer();
                // Each picker fills its own fresh serializer through WriteSerializer.
                pickers[i].WriteSerializer(s[i]);
            }
            return s;
        }
        set {
            // Loading creates a new picker for every saved list; existing pickers are not reused.
            foreach (ImagePickerSerializer s in value) {
                Form1.mainform.createPicker().ReadSerializer(s);
            }
        }
    }
    [XmlArrayItem("viewer")]
    public ImageViewerSerializer[] viewers {
        get {
            ImageViewer[] viewers = Form1.mainform.findAllViewers();
            ImageViewerSerializer[] s = new ImageViewerSerializer[viewers.Length];
            for (int i = 0; i < viewers.Length; i++) {
                s[i] = new ImageViewerSerializer();
                viewers[i].WriteSerializer(s[i]);
            }
            return s;
        }
        set {
            foreach (ImageViewerSerializer s in value) {
                // A new viewer is created for each saved one. The database element comes earlier
                // in the file, so it is loaded before any viewer is created.
                Form1.mainform.createViewer().ReadSerializer(s);
            }
        }
    }
};
}
