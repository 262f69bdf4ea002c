using System;
using System.Xml.Serialization;

namespace light {
// Root of neglight.xml: its properties read the main window's state when
// Form1.SaveState writes the file and set it back when Form1.LoadState reads it.
public class MainSerializer {
    public PointSerializer location {
        get { return new PointSerializer(Form1.mainform.Location); }
        set { Form1.mainform.Location = value.getpoint(); }
    }
    [XmlArrayItem("bookmark")]
    public string[] bookmarks {
        get { return Form1.mainform.GetBookmarks(); }
        set { Form1.mainform.SetBookmarks(value); }
    }
    public string workingdir {
        get { return ImageViewer.WorkingDirectory; }
        set { ImageViewer.WorkingDirectory = value; }
    }
};
}
