/*
 * Runs printing for a set of print sources: a print dialog first, then a layout dialog fed with
 * each source's original and cropped image size, then the print job.
 */
namespace light
{
using System.Drawing.Printing;
using System.Windows.Forms;




partial class PrintTool : System.IDisposable
{
	public PrintTool(ImageDatabase imageData, PrintSource[] srcs)
	{
		imageData_ = imageData;
		srcs_ = srcs;
	}

	
	ImageDatabase imageData_;
	
	
	PrintSource[] srcs_;
	
	
	PrintLayoutComponent[] comps_;
	
	PrintDocument doc_;
	
	bool crop_;
	
	
	int pagenum_;
	
	
	public void Print()
	{
		var pdialog = new PrintDialog();
		pdialog.AllowPrintToFile = true;
		pdialog.AllowSelection = false;
		pdialog.AllowSomePages = false;
		var doc = new PrintDocument();
		this.doc_ = doc;
		pdialog.Document = doc;
		if (pdialog.ShowDialog() == DialogResult.OK)
		{
			var ps = this.doc_.PrinterSettings;
			var srcs = this.srcs_;
			// One layout component per source, in the same order as srcs_.
			this.comps_ = new PrintLayoutComponent[srcs.Length];
			int i = 0;
			if (0 < srcs.Length)
			{
				do
				{
					this.comps_[i] = new PrintLayoutComponent();
					var sz = this.srcs_[i].GetImageSize(this.imageData_, false);
					this.comps_[i].origsize_ = sz;
					sz = this.srcs_[i].GetImageSize(this.imageData_, true);
					this.comps_[i].cropsize_ = sz;
					i = i + 1;
				} while (i < srcs.Length);
			}
			var pdlg = new PrintLayoutDlg(ps.DefaultPageSettings, comps_);
			if (pdlg.ShowDialog() == DialogResult.OK)
			{
				this.crop_ = pdlg.Crop;
				// The page counter and crop choice are set before Print, which raises PrintPage
				// for each page.
				this.pagenum_ = 0;
				this.doc_.PrintPage += new PrintPageEventHandler(doc_PrintPage);
				this.doc_.Print();
			}
			pdlg.Dispose();
		}
		// The print dialog and the document are disposed whether or not printing went ahead.
		pdialog.Dispose();
		doc.Dispose();
	}
	
	
	protected virtual void Dispose(bool disposing)
	{
	}
	
	
	public void Dispose()
	{
		this.Dispose(true);
		System.GC.SuppressFinalize(this);
	}
}
}
