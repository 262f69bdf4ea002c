/*
 * Maps file names to ImageFile entries and holds a fixed array of cache lines of raw layers ranked
 * by priority. NormalizeFileName puts a path into one form (lowercased drive and extension, with a
 * backslash before the name), and ReadSerializer fills the map from a deserialized list.
 */
namespace light
{
using System.Reflection;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading;



[DefaultMember("Item")]
public partial class ImageDatabase : System.Collections.Generic.Dictionary<string, ImageFile>, System.IDisposable
{
	class CacheLine
	{
		
		public string filename_;
		
		public unsafe RawLayer* layer_;
		
		public uint priority_;
		
		public bool busy_;
	}
	
	
	const uint NUM_CACHE_LINES = 20;
	
	
	public uint hits_;
	
	public uint misses_;
	
	FilenameStack needTimesCheck_;
	
	FilenameStack needPropsCheck_;
	
	Mutex mutex_;
	
	
	CacheLine[] lines_;
	
	
	Thread thread_;
	
	bool stopflag_;
	
	ManualResetEvent event_;
	
	System.Collections.Generic.Dictionary<string, string> normaldirs_;
	
	
	/// <summary>
	/// Makes lineno outrank every occupied line: the others shift down so the lowest becomes 1, and
	/// lineno gets one above the new maximum. For example, others at 3, 5 and 7 become 1, 3 and 5,
	/// and lineno gets 6; with no other occupied line it gets 1.
	/// </summary>
	void HighestPriority(uint lineno)
	{
		uint lowest = 0;
		uint highest = 0;
		bool empty = true;
		for (uint i = 0; i < NUM_CACHE_LINES; i++)
		{
			if (i == lineno) continue;
			CacheLine line = lines_[i];
			if (line.filename_ == null)
			continue; 
			if (empty)
			{
				highest = line.priority_;
				lowest = highest;
				empty = false;
				continue;
			}
			uint priority = line.priority_;
			if (priority < lowest)
			lowest = priority;
			if (priority > highest)
			highest = priority;
		}
		if (empty)
		{
			lines_[lineno].priority_ = 1;
			return;
		}
		for (uint i = 0; i < NUM_CACHE_LINES; i++)
		{
			CacheLine line = lines_[i];
			if (i == lineno)
			line.priority_ = highest - lowest + 2;
			else if (line.filename_ != null)
			line.priority_ += 1 - lowest;
		}
	}
	
	
	string NormalizeFileName(string filename)
	{
		string drive = null;
		// A path of two characters or fewer is never split into a drive.
		if (filename.Length > 2 && filename[1] == ':')
		{
			drive = filename.Substring(0, 2).ToLower();
			filename = filename.Substring(2);
		}
		int i = filename.Length;
		while (i != 0)
		{
			if (filename[i - 1] == '/' || filename[i - 1] == '\\')
			break;
			i--;
		}
		string dir;
		string name;
		if (i == 0)
		{
			dir = "\\";
			name = filename;
		}
		else
		{
			if (i == 1)
			dir = "\\";
			else
			dir = filename.Substring(0, i - 1);
			name = filename.Substring(i);
		}
		if (drive != null)
		dir = drive + dir;
		dir = NormalizeDirectory(dir);
		if (dir == null)
		return null;
		int j = name.Length;
		if (j > 0)
		{
			// Lowercases only the text after the last dot, so IMG.JPG becomes IMG.jpg; a name with
			// no dot is left unchanged.
			while (j > 0)
			{
				int k = j - 1;
				if (name[k] == '.')
				{
					name = name.Substring(0, j) + name.Substring(j).ToLower();
					break;
				}
				j = k;
			}
		}
		string normal;
		if (dir[dir.Length - 1] == '\\')
		normal = dir + name;
		else
		normal = dir + "\\" + name;
		return normal;
	}
	
	
	public void ReadSerializer(ImageDatabaseSerializer s, bool resetprops)
	{
		ImageFile[] files = s.files;
		int i = 0;
		if (0 < files.Length)
		{
			do
			{
				// Passes only the full name, dropping the entry's other stored fields.
				if (resetprops)
				{
					this.AddToDatabase(files[i].fullname);
				}
				else
				{
					this.AddToDatabase(files[i]);
				}
				i = i + 1;
			} while (i < files.Length);
		}
	}
	
	
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		this.Cleanup();
	}
	
	
	public void Dispose()
	{
		this.Dispose(true);
		System.GC.SuppressFinalize(this);
	}
}
}
