/*
 * Loads cursors, an icon and toolbar bitmaps from the resources tied to the Turds type and exposes
 * them as public fields. Constructing a Turds loads everything and then stores the object in
 * instance_. Code such as the about dialog reads instance_, so an instance must exist before those
 * reads.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace light {
class Turds {
    public static Turds instance_;
    public Cursor ColorSample_cur;
    public Cursor Deperspect_cur;
    public Cursor Fill_cur;
    public Cursor MeshWarp_cur;
    public Cursor MoveBox_cur;
    public Cursor Overlay_cur;
    public Cursor Paint_cur;
    public Cursor Pencil_cur;
    public Icon appicon_ico;
    public Bitmap pickfile_bmp;
    public Bitmap pickfolder_bmp;
    public Bitmap select_bmp;
    public Bitmap overlay_bmp;
    public Bitmap save_bmp;
    public Bitmap deperspect_bmp;
    public Bitmap undo_bmp;
    void loadTurds()
    {
   ComponentResourceManager resources = new ComponentResourceManager(typeof(Turds));
   // Each resource is cast to its expected type. A missing name yields null, and a resource of
   // another type throws InvalidCastException.
   this.ColorSample_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("ColorSampleBrush")));
   this.Deperspect_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("DeperspectBrush")));
   this.Fill_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("FillBrush")));
   this.MeshWarp_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("MeshWarpBrush")));
   this.MoveBox_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("MoveBox")));
   this.Overlay_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("OverlayBrush")));
   this.Paint_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("PaintBrush")));
   this.Pencil_cur = ((System.Windows.Forms.Cursor)(resources.GetObject("Pencil")));
   // The icon is made by asking a bitmap resource for an icon handle and wrapping that handle, so
   // a missing appicon resource throws at GetHicon.
   IntPtr appiconh = ((System.Drawing.Bitmap)(resources.GetObject("appicon"))).GetHicon();
   this.appicon_ico = System.Drawing.Icon.FromHandle(appiconh);
   this.pickfile_bmp = ((System.Drawing.Bitmap)(resources.GetObject("pickfile")));
   this.pickfolder_bmp = ((System.Drawing.Bitmap)(resources.GetObject("pickfolder")));
   this.select_bmp = ((System.Drawing.Bitmap)(resources.GetObject("select")));
   this.overlay_bmp = ((System.Drawing.Bitmap)(resources.GetObject("overlay")));
   this.save_bmp = ((System.Drawing.Bitmap)(resources.GetObject("save")));
   this.deperspect_bmp = ((System.Drawing.Bitmap)(resources.GetObject("deperspect")));
   this.undo_bmp = ((System.Drawing.Bitmap)(resources.GetObject("undo")));
   }
   
   public Turds() {
        loadTurds();
        // instance_ is set only after loadTurds returns, so a load that throws leaves instance_
        // unchanged.
        instance_ = this;
    }
};

}
