/*
 * Carries the file list that XmlSerializer reads or writes, naming each array element file.
 */
namespace light
{
using System.Xml.Serialization;



public class ImageDatabaseSerializer : System.IDisposable
{
	[XmlArrayItem("file")]
	public ImageFile[] files;
	
	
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
