using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace light {
    public partial class ImageDatabase : System.Collections.Generic.Dictionary<string, ImageFile>, IDisposable {

        private class CacheLine {
            public string filename_;
            public unsafe RawLayer *layer_;
            public uint priority_;
            public bool busy_;
        }

        private static uint NUM_CACHE_LINES = 20;

        private FilenameStack needTimesCheck_;
        private FilenameStack needPropsCheck_;

        private Mutex mutex_;
        private CacheLine[] lines_;
        private Thread thread_;
        private bool stopflag_;
        private ManualResetEvent event_;

        public ImageDatabase() {
            lines_ = new CacheLine[NUM_CACHE_LINES];
            for (uint i = 0; i < NUM_CACHE_LINES; ++i) {
                lines_[i] = new CacheLine();
            }
            needTimesCheck_ = new FilenameStack();
            needPropsCheck_ = new FilenameStack();
            normaldirs_ = new Dictionary<string, string>();
            mutex_ = new Mutex();
            event_ = new ManualResetEvent(false);
            stopflag_ = false;
            thread_ = new Thread(new ThreadStart(LoaderThread));
            thread_.IsBackground = true;
            thread_.Start();
        }

        // The loader thread sleeps until event_ is set, then loads what is queued.
        private void LoaderThread() {
            for (;;) {
                event_.WaitOne();
                if (stopflag_) {
                    return;
                }
                LoadQueued();
            }
        }

        private unsafe void Cleanup() {
            if (thread_ != null) {
                mutex_.WaitOne();
                stopflag_ = true;
                event_.Set();
                mutex_.ReleaseMutex();
                thread_.Join();
                thread_ = null;
                for (uint i = 0; i < NUM_CACHE_LINES; ++i) {
                    CacheLine line = lines_[i];
                    if (line.layer_ != null) {
                        Module1.ow(line.layer_);
                        Module1.delete(line.layer_);
                        line.layer_ = null;
                    }
                    line.filename_ = null;
                }
                mutex_.Close();
                event_.Close();
            }
        }

        private unsafe void HighestPriority(uint lineno) {
            uint i;
            uint x;
            CacheLine line;
            uint low = 0;
            uint lowest = 0;
            bool empty = true;
            i = 0;
            do {
                if (i != lineno) {
                    line = lines_[i];
                    if (line.filename_ != null) {
                        if (empty) {
                            x = line.priority_;
                            lowest = x;
                            low = x;
                            empty = false;
                        }
                        else {
                            x = line.priority_;
                            if (x < lowest) {
                                lowest = x;
                            }
                            if (x > low) {
                                low = x;
                            }
                        }
                    }
                }
            } while (++i < NUM_CACHE_LINES);
            if (empty) {
                lines_[lineno].priority_ = 1;
            }
            else {
                i = 0;
                do {
                    line = lines_[i];
                    if (i == lineno) {
                        line.priority_ = low - lowest + 2;
                    }
                    else if (line.filename_ != null) {
                        line.priority_ = 1 - lowest + line.priority_;
                    }
                } while (++i < NUM_CACHE_LINES);
            }
        }

        private unsafe string NormalizeFileName(string filename) {
            string dir, nam;
            int i, j;
            i = filename.Length;
            while (i > 0) {
                char c = filename[i - 1];
                if (c == '/' || c == '\\') {
                    break;
                }
                --i;
            }
            if (i == 0) {
                dir = "/";
                nam = filename;
            }
            else {
                if (i == 1) {
                    dir = "/";
                }
                else {
                    dir = filename.Substring(0, i - 1);
                }
                nam = filename.Substring(i);
            }
            dir = NormalizeDirectory(dir);
            if (dir == null) {
                return null;
            }
            if (dir[dir.Length - 1] == '/') {
                return dir + nam;
            }
            return dir + "/" + nam;
        }

        // A directory's one spelling: its full path, without a trailing "/"; null when it is not there.
        private string NormalizeDirectory(string dir) {
            string normal;
            if (normaldirs_.TryGetValue(dir, out normal)) {
                return normal;
            }
            try {
                normal = Path.GetFullPath(dir);
            }
            catch (SystemException) {
                return null;
            }
            if (normal.Length > 1 && normal[normal.Length - 1] == '/') {
                normal = normal.Substring(0, normal.Length - 1);
            }
            if (!Directory.Exists(normal)) {
                return null;
            }
            normaldirs_[dir] = normal;
            return normal;
        }

        public ImageFile AddToDatabase(string filename) {
            string name = NormalizeFileName(filename);
            if (name == null || !File.Exists(name)) {
                return null;
            }
            ImageFile file;
            mutex_.WaitOne();
            try {
                if (TryGetValue(name, out file)) {
                    return file;
                }
                file = new ImageFile();
                file.fullname = name;
                this[name] = file;
            }
            finally {
                mutex_.ReleaseMutex();
            }
            CheckTimes(file);
            Queue(needPropsCheck_, name);
            return file;
        }

        // A record read back from neglight.xml: its times are checked, and its
        // properties read again when the file changed, by the loader thread.
        public ImageFile AddToDatabase(ImageFile f) {
            string name = NormalizeFileName(f.fullname);
            if (name == null || !File.Exists(name)) {
                return null;
            }
            ImageFile file;
            mutex_.WaitOne();
            try {
                if (!TryGetValue(name, out file)) {
                    file = new ImageFile(f);
                    file.fullname = name;
                    this[name] = file;
                }
                else {
                    file.CopyPropertiesFrom(f);
                }
            }
            finally {
                mutex_.ReleaseMutex();
            }
            Queue(needTimesCheck_, name);
            return file;
        }

        // The file was renamed to file.fullname: its record and cache line follow it.
        public void FileRenamed(string oldname, ImageFile file) {
            string oldkey = NormalizeFileName(oldname);
            string newkey = NormalizeFileName(file.fullname);
            mutex_.WaitOne();
            try {
                if (oldkey != null) {
                    Remove(oldkey);
                }
                if (newkey != null) {
                    this[newkey] = file;
                }
                for (uint i = 0; i < NUM_CACHE_LINES; ++i) {
                    if (String.Equals(lines_[i].filename_, oldname)) {
                        lines_[i].filename_ = file.fullname;
                    }
                }
            }
            finally {
                mutex_.ReleaseMutex();
            }
        }

        public void PreloadFile(ImageFile file) {
            Queue(needPropsCheck_, file.fullname);
        }

        private void Queue(FilenameStack stack, string name) {
            mutex_.WaitOne();
            stack.push(name);
            event_.Set();
            mutex_.ReleaseMutex();
        }

        // The file's times and length; true when it changed since they were read.
        private bool CheckTimes(ImageFile file) {
            FileInfo fi = new FileInfo(file.fullname);
            ImageFile t = new ImageFile();
            t.validtimes = true;
            if (fi.Exists) {
                t.creationtime = (ulong)fi.CreationTime.ToFileTime();
                t.accesstime = (ulong)fi.LastAccessTime.ToFileTime();
                t.writetime = (ulong)fi.LastWriteTime.ToFileTime();
                t.length = (ulong)fi.Length;
            }
            bool changed = t.writetime != file.writetime || t.length != file.length;
            file.CopyPropertiesFrom(t);
            return changed;
        }

        // The loader thread's work: times to check, then files to read into the cache.
        private unsafe void LoadQueued() {
            for (;;) {
                string name;
                bool times = false;
                mutex_.WaitOne();
                name = needTimesCheck_.pop();
                if (name != null) {
                    times = true;
                }
                else {
                    name = needPropsCheck_.pop();
                }
                if (name == null && !stopflag_) {
                    event_.Reset();
                }
                ImageFile file = null;
                if (name != null) {
                    TryGetValue(name, out file);
                }
                mutex_.ReleaseMutex();
                if (name == null || stopflag_) {
                    return;
                }
                if (file == null) {
                    continue;
                }
                try {
                    if (times) {
                        if (CheckTimes(file) || !file.validprops) {
                            Queue(needPropsCheck_, name);
                        }
                    }
                    else {
                        CacheFile(file, false);
                    }
                }
                catch (Exception) {
                    // A file that cannot be read keeps no properties; waiting for them ends.
                    file.validprops = true;
                }
            }
        }

        // A copy of the file's image, upright, for the caller to keep and delete.
        public unsafe RawLayer* LoadFile(ImageFile file) {
            return CacheFile(file, true);
        }

        // Finds the file in the cache (a hit) or decodes it into the line used
        // least lately (a miss); a copy goes back when asked for.
        private unsafe RawLayer* CacheFile(ImageFile file, bool copy) {
            string name = file.fullname;
            CacheLine line;
            uint i;
            for (;;) {
                mutex_.WaitOne();
                for (i = 0; i < NUM_CACHE_LINES; ++i) {
                    if (String.Equals(lines_[i].filename_, name)) {
                        break;
                    }
                }
                if (i == NUM_CACHE_LINES || !lines_[i].busy_) {
                    break;
                }
                mutex_.ReleaseMutex();
                Module1.Sleep(10);
            }
            try {
                if (i < NUM_CACHE_LINES) {
                    if (!copy) {
                        return null;
                    }
                    ++hits_;
                    HighestPriority(i);
                    return CopyLayer(lines_[i].layer_);
                }
                ++misses_;
                uint victim = NUM_CACHE_LINES;
                for (i = 0; i < NUM_CACHE_LINES; ++i) {
                    line = lines_[i];
                    if (line.filename_ == null) {
                        victim = i;
                        break;
                    }
                    if (!line.busy_ && (victim == NUM_CACHE_LINES || line.priority_ < lines_[victim].priority_)) {
                        victim = i;
                    }
                }
                i = victim;
                line = lines_[i];
                if (line.layer_ != null) {
                    Module1.ow(line.layer_);
                    Module1.delete(line.layer_);
                    line.layer_ = null;
                }
                line.filename_ = name;
                line.busy_ = true;
                HighestPriority(i);
            }
            finally {
                mutex_.ReleaseMutex();
            }
            RawLayer* layer = null;
            try {
                layer = DecodeFile(file);
            }
            finally {
                mutex_.WaitOne();
                line.layer_ = layer;
                line.busy_ = false;
                if (layer == null) {
                    line.filename_ = null;
                }
                mutex_.ReleaseMutex();
            }
            return copy ? CopyLayer(layer) : null;
        }

        // libgdiplus hands a JPEG's EXIF values over in the byte order of the
        // file's EXIF block: "MM" after its "Exif" header is big-endian.
        private static bool ExifIsBigEndian(string filename) {
            byte[] head = new byte[65536];
            int n;
            using (FileStream fs = File.OpenRead(filename)) {
                n = fs.Read(head, 0, head.Length);
            }
            int i = Encoding.ASCII.GetString(head, 0, n).IndexOf("Exif\0\0");
            return i >= 0 && i + 6 < n && head[i + 6] == 'M';
        }

        private static uint Number(byte[] value, int at, int size, bool big) {
            uint x = 0;
            if (value == null || value.Length < at + size) {
                return 0;
            }
            for (int k = 0; k < size; k++) {
                x = x << 8 | value[at + (big ? k : size - 1 - k)];
            }
            return x;
        }

        private static unsafe RawLayer* CopyLayer(RawLayer* source) {
            RawLayer* l = Module1.ol((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            return l->op_assign(source);
        }

        // Decodes the file with System.Drawing, upright by its EXIF orientation
        // (tag 274), its EXIF tags in the layer's props_ and the record's fields.
        private static unsafe RawLayer* DecodeFile(ImageFile file) {
            using (Bitmap bm = new Bitmap(file.fullname)) {
                ImageFile info = new ImageFile();
                OrientationList orient = OrientationList.BOTTOM_LEFT;
                PropertyItem[] items = bm.PropertyItems;
                bool big = bm.RawFormat.Equals(ImageFormat.Jpeg) && ExifIsBigEndian(file.fullname);
                RawLayer* layer = Module1.ol((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
                layer->props_.list_ = (RawLayerProperty*)Module1.malloc((uint)(items.Length * sizeof(RawLayerProperty)));
                foreach (PropertyItem p in items) {
                    RawLayerProperty* prop = layer->props_.list_ + layer->props_.count_++;
                    prop->tag_ = (uint)p.Id;
                    prop->value1_ = p.Type == 3 ? Number(p.Value, 0, 2, big) : p.Type == 4 ? Number(p.Value, 0, 4, big) : 0;
                    string text = p.Type == 2 ? Encoding.ASCII.GetString(p.Value).TrimEnd('\0') : null;
                    float rational = p.Type == 5 ? Number(p.Value, 0, 4, big) / (float)Number(p.Value, 4, 4, big) : 0;
                    switch (p.Id) {
                    case 306: info.datetime = text; break;
                    case 36867: info.datetimeorig = text; break;
                    case 36868: info.datetimedig = text; break;
                    case 269: info.docname = text; break;
                    case 270: info.description = text; break;
                    case 271: info.cameramake = text; break;
                    case 272: info.cameramodel = text; break;
                    case 305: info.software = text; break;
                    case 315: info.artist = text; break;
                    case 33432: info.copyright = text; break;
                    case 282: info.xresolution = rational; break;
                    case 283: info.yresolution = rational; break;
                    case 274: info.orientation = (int)prop->value1_; break;
                    case 259:
                        switch (prop->value1_) {
                        case 1: info.compression = "Uncompressed"; break;
                        case 5: info.compression = "LZW"; break;
                        case 6: case 7: info.compression = "JPEG"; break;
                        case 32773: info.compression = "PackBits"; break;
                        default: info.compression = prop->value1_.ToString(); break;
                        }
                        break;
                    }
                }
                if (ImageViewer.fixOrientation_ && info.orientation >= 1 && info.orientation <= 8) {
                    orient = (OrientationList)info.orientation;
                }
                BitmapData data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                PixelTargetRaw target = new PixelTargetRaw();
                cj job;
                Module1.RawBitmapSourceInit(&job, &target, (uint)bm.Width, (uint)bm.Height, data.Stride, orient, (byte*)data.Scan0);
                Module1.RawBitmapSourceRender(&job);
                bm.UnlockBits(data);
                Module1.RawTargetMoveToLayer(&target, layer);
                info.width = (uint)layer->width_;
                info.height = (uint)layer->height_;
                info.pixelformat = (int)bm.PixelFormat;
                info.validprops = true;
                file.CopyPropertiesFrom(info);
                return layer;
            }
        }

        public unsafe void ReadSerializer(ImageDatabaseSerializer s, [MarshalAs(UnmanagedType.U1)] bool resetprops) {
            ImageFile[] f = s.files;
            int i;
            if (resetprops) {
                for (i = 0; i < f.Length; ++i) {
                    AddToDatabase(f[i].fullname);
                }
            }
            else {
                for (i = 0; i < f.Length; ++i) {
                    AddToDatabase(f[i]);
                }
            }
        }

        Dictionary<string, string> normaldirs_;

        #region IDisposable Members

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool a) {
            if (a) {
                Cleanup();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        public uint hits_;
        public uint misses_;
    }
}
