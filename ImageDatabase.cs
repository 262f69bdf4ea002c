/*
 * Keeps a dictionary of ImageFile records keyed by normalized full path, plus a 20-line cache of
 * decoded RawLayer images that a background loader thread partly fills. Adding a record reads or
 * queues a check of its file times, and names go onto two FilenameStack queues. Queue sets event_
 * so that LoaderThread wakes, and LoadQueued drains the time checks before the decodes. CacheFile
 * evicts the line that HighestPriority ranks lowest and decodes outside mutex_ while that line is
 * marked busy; FindLine makes other callers wait for it. SaveFile writes a layer as .nlt or
 * through System.Drawing, then drops the stale cache line and requeues the record.
 */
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

        /// <summary>
        /// One cache slot. filename_ is null when the slot is empty. priority_ is a recency rank
        /// where higher means used more lately. busy_ is set while a decode into the slot runs
        /// without holding mutex_.
        /// </summary>
        private class CacheLine {
            public string filename_;
            public unsafe RawLayer *layer_;
            public uint priority_;
            public bool busy_;
        }

        /// <summary>
        /// Besides sizing the cache, this value is the "none" result of FindLine and of the victim
        /// search in CacheFile.
        /// </summary>
        private static uint NUM_CACHE_LINES = 20;

        /// <summary>
        /// AddToDatabase(ImageFile) feeds needTimesCheck_; everything else feeds needPropsCheck_.
        /// LoadQueued pops from needTimesCheck_ first.
        /// </summary>
        private FilenameStack needTimesCheck_;
        private FilenameStack needPropsCheck_;

        /// <summary>
        /// Guards the dictionary changes, both stacks, the cache lines, stopflag_ and the event
        /// reset.
        /// </summary>
        private Mutex mutex_;
        private CacheLine[] lines_;
        private Thread thread_;
        private bool stopflag_;
        /// <summary>
        /// A manual-reset event. It stays set while work may be queued, and only LoadQueued resets
        /// it, under the mutex, once both stacks are empty.
        /// </summary>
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
            // A background thread does not keep the process alive once the foreground threads end.
            thread_.IsBackground = true;
            thread_.Start();
        }

        // The loader thread sleeps until event_ is set, then loads what is queued.
        private void LoaderThread() {
            while (!stopflag_) {
                event_.WaitOne();
                // Cleanup sets event_ to wake the thread for shutdown, so the flag is checked
                // again after each wake-up.
                if (stopflag_) {
                    return;
                }
                LoadQueued();
            }
        }

        /// <summary>
        /// stopflag_ is set and the thread is woken under the mutex. Join then waits for LoadQueued
        /// to return before the layers are freed, so the loader never decodes into a freed line.
        /// Setting thread_ to null makes a second call do nothing.
        /// </summary>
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
                        Module1.RawLayerRelease(line.layer_);
                        Module1.delete(line.layer_);
                        line.layer_ = null;
                    }
                    line.filename_ = null;
                }
                mutex_.Close();
                event_.Close();
            }
        }

        /// <summary>
        /// Gives line lineno a rank one above every other occupied line and shifts the others so
        /// the lowest becomes 1, which keeps ranks small. Example: other ranks 3, 5 and 9 give
        /// lowest 3 and highest 9; they become 1, 3 and 7, and lineno gets 9 - 3 + 2 = 8. With no
        /// other occupied line, lineno gets 1.
        /// </summary>
        private unsafe void HighestPriority(uint lineno) {
            uint i;
            uint priority;
            CacheLine line;
            uint highest = 0;
            uint lowest = 0;
            bool empty = true;
            i = 0;
            do {
                if (i != lineno) {
                    line = lines_[i];
                    if (line.filename_ != null) {
                        if (empty) {
                            priority = line.priority_;
                            lowest = priority;
                            highest = priority;
                            empty = false;
                        }
                        else {
                            priority = line.priority_;
                            if (priority < lowest) {
                                lowest = priority;
                            }
                            if (priority > highest) {
                                highest = priority;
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
                        line.priority_ = highest - lowest + 2;
                    }
                    else if (line.filename_ != null) {
                        // In unsigned arithmetic 1 - lowest wraps, but adding priority_ (never
                        // below lowest) gives the exact p - lowest + 1.
                        line.priority_ = 1 - lowest + line.priority_;
                    }
                } while (++i < NUM_CACHE_LINES);
            }
        }

        /// <summary>
        /// Splits the name after its last '/' or '\\'. Example: "a/b.jpg" gives i = 2, dir "a" and
        /// name "b.jpg". "/x.jpg" gives dir "/". A bare name with no separator is looked up in "/".
        /// </summary>
        private unsafe string NormalizeFileName(string filename) {
            string dir, name;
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
                name = filename;
            }
            else {
                if (i == 1) {
                    dir = "/";
                }
                else {
                    dir = filename.Substring(0, i - 1);
                }
                name = filename.Substring(i);
            }
            dir = NormalizeDirectory(dir);
            if (dir == null) {
                return null;
            }
            // NormalizeDirectory keeps a trailing '/' only on a one-character path, so the root
            // gets no second separator.
            if (dir[dir.Length - 1] == '/') {
                return dir + name;
            }
            return dir + "/" + name;
        }

        // A directory's one spelling: its full path, without a trailing "/"; null when it is not there.
        private string NormalizeDirectory(string dir) {
            string normal;
            // Results are kept under the spelling that was asked for. A failed lookup is not kept,
            // so it is tried again next time.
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

        /// <summary>
        /// Returns null when the path does not resolve or the file is missing. An existing record
        /// comes back without being queued again. A new record has its times read on the caller's
        /// thread, and its decode is queued for the loader.
        /// </summary>
        public ImageFile AddToDatabase(string filename) {
            string name = NormalizeFileName(filename);
            if (name == null || !File.Exists(name)) {
                return null;
            }
            ImageFile file;
            mutex_.WaitOne();
            try {
                if (TryGetValue(name, out file)) {
                    // Returning inside the try still runs the finally, so the mutex is released.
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
                    // An existing record takes the read-back record's properties rather than being
                    // replaced, so references held elsewhere stay valid.
                    file.CopyPropertiesFrom(f);
                }
            }
            finally {
                mutex_.ReleaseMutex();
            }
            // Only a time check is queued. LoadQueued queues a decode only if the file changed or
            // its properties were never read.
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
                    // Cache lines are matched on oldname as passed and take file.fullname, the
                    // spelling that CacheFile stores.
                    if (String.Equals(lines_[i].filename_, oldname)) {
                        lines_[i].filename_ = file.fullname;
                    }
                }
            }
            finally {
                mutex_.ReleaseMutex();
            }
        }

        /// <summary>
        /// Queues a decode into the cache. LoadQueued looks the name up in the dictionary and skips
        /// a name that has no record.
        /// </summary>
        public void PreloadFile(ImageFile file) {
            Queue(needPropsCheck_, file.fullname);
        }

        /// <summary>
        /// The push and the Set happen together under the mutex. LoadQueued's reset therefore comes
        /// either before the push (and Set follows it) or after it sees the pushed name (and then
        /// it does not reset), so no queued name waits unnoticed.
        /// </summary>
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
            // Only the write time and the length count as a change; differing creation or access
            // times do not.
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
                // Time checks come first; a changed file then lands on needPropsCheck_ for a later
                // pass.
                name = needTimesCheck_.pop();
                if (name != null) {
                    times = true;
                }
                else {
                    name = needPropsCheck_.pop();
                }
                // The event is reset only when both stacks are empty and no stop is asked. While
                // stopping it stays set, so LoaderThread's loop ends.
                if (name == null && !stopflag_) {
                    event_.Reset();
                }
                ImageFile file = null;
                if (name != null) {
                    TryGetValue(name, out file);
                }
                mutex_.ReleaseMutex();
                // Returning on an empty queue sends LoaderThread back to waiting on event_.
                if (name == null || stopflag_) {
                    return;
                }
                // The name has no record, for example because it was renamed away, so it is
                // skipped.
                if (file == null) {
                    continue;
                }
                try {
                    if (times) {
                        // A decode is requeued when the file changed or when its properties were
                        // never read.
                        if (CheckTimes(file) || !file.validprops) {
                            Queue(needPropsCheck_, name);
                        }
                    }
                    else {
                        // With copy false, CacheFile only fills the cache. It does nothing for a
                        // file that is already cached.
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
            // The copy belongs to the caller, so the cache line keeps its own layer and can still
            // be evicted.
            return CacheFile(file, true);
        }

        // Finds the file in the cache (a hit) or decodes it into the line used
        // least lately (a miss); a copy goes back when asked for.
        private unsafe RawLayer* CacheFile(ImageFile file, bool copy) {
            string name = file.fullname;
            CacheLine line;
            // FindLine returns holding mutex_, and the finally below releases it on every path out
            // of this try.
            uint i = FindLine(name);
            try {
                if (i < NUM_CACHE_LINES) {
                    if (!copy) {
                        // A preload of a file that is already cached needs no work.
                        return null;
                    }
                    // Hits are counted only for copy requests, while misses include the loader's
                    // preloads. Both counters change under the mutex.
                    ++hits_;
                    HighestPriority(i);
                    return CopyLayer(lines_[i].layer_);
                }
                ++misses_;
                uint victim = NUM_CACHE_LINES;
                for (i = 0; i < NUM_CACHE_LINES; ++i) {
                    line = lines_[i];
                    // An empty line is taken at once. Otherwise the non-busy line with the lowest
                    // rank is chosen.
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
                    Module1.RawLayerRelease(line.layer_);
                    Module1.delete(line.layer_);
                    line.layer_ = null;
                }
                line.filename_ = name;
                // busy_ makes FindLine callers wait and keeps the victim search off this line
                // while the decode runs unlocked.
                line.busy_ = true;
                // The new entry is ranked highest, so it is the last to be evicted.
                HighestPriority(i);
            }
            finally {
                mutex_.ReleaseMutex();
            }
            RawLayer* layer = null;
            try {
                // Decoding runs without the mutex so other threads can use the database meanwhile.
                layer = DecodeFile(file);
            }
            finally {
                mutex_.WaitOne();
                line.layer_ = layer;
                line.busy_ = false;
                // A failed decode empties the line, so every named line that is not busy holds a
                // layer. SaveFile relies on that when it frees a line.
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
            // Only the first 64 KiB are searched. The ASCII decoding maps each byte to one
            // character, so a string index is also a byte index.
            byte[] head = new byte[65536];
            int n;
            using (FileStream fs = File.OpenRead(filename)) {
                n = fs.Read(head, 0, head.Length);
            }
            int i = Encoding.ASCII.GetString(head, 0, n).IndexOf("Exif\0\0");
            // The byte after "Exif\0\0" starts the TIFF byte-order mark, either "II" or "MM". The
            // i + 6 < n test keeps the read inside the bytes read.
            return i >= 0 && i + 6 < n && head[i + 6] == 'M';
        }

        /// <summary>
        /// Reads size bytes at offset at as one unsigned number, big- or little-endian. Bytes {1,
        /// 0} with size 2 give 1 little-endian and 256 big-endian. A null or too-short array gives
        /// 0.
        /// </summary>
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

        // The number of the file's cache line once no one is loading into it, or
        // NUM_CACHE_LINES when it has none; returns holding mutex_.
        private uint FindLine(string name) {
            uint i;
            for (;;) {
                mutex_.WaitOne();
                for (i = 0; i < NUM_CACHE_LINES; ++i) {
                    if (String.Equals(lines_[i].filename_, name)) {
                        break;
                    }
                }
                if (i == NUM_CACHE_LINES || !lines_[i].busy_) {
                    return i;
                }
                // The mutex is released before waiting so the decoding thread can take it and
                // clear busy_. The search then starts over, since the line may have changed.
                mutex_.ReleaseMutex();
                Module1.Sleep(10);
            }
        }

        private static unsafe RawLayer* CopyLayer(RawLayer* source) {
            // Allocates and initializes a new RawLayer and assigns the source to it. The cache
            // frees its own layers with RawLayerRelease followed by delete.
            RawLayer* l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            return l->op_assign(source);
        }

        // Decodes the file with System.Drawing, upright by its EXIF orientation
        // (tag 274), its EXIF tags in the layer's props_ and the record's fields;
        // a file ending in .nlt is read back as SaveFile wrote it.
        private static unsafe RawLayer* DecodeFile(ImageFile file) {
            ImageFile info = new ImageFile();
            // The layer is allocated before the try. The catch below releases and deletes it
            // before rethrowing, so a failed decode keeps no layer.
            RawLayer* layer = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            try {
            // An .nlt file holds "NLT1", then width, height and property count as little-endian
            // Int32. Each property follows as tag UInt32, type UInt16, byte length Int32 and its
            // bytes. The raw pixels come last.
            if (file.fullname.EndsWith(".nlt", StringComparison.OrdinalIgnoreCase)) {
                using (FileStream fs = File.OpenRead(file.fullname)) {
                    BinaryReader r = new BinaryReader(fs);
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "NLT1") {
                        throw new InvalidDataException("Not a Negative Light file");
                    }
                    int width = r.ReadInt32();
                    int height = r.ReadInt32();
                    int count = r.ReadInt32();
                    // The list is sized to exactly count entries, because AddProperty appends
                    // without growing it.
                    layer->props_.list_ = (RawLayerProperty*)Module1.malloc((uint)(count * sizeof(RawLayerProperty)));
                    for (int i = 0; i < count; i++) {
                        uint tag = r.ReadUInt32();
                        ushort type = r.ReadUInt16();
                        AddProperty(&layer->props_, tag, type, r.ReadBytes(r.ReadInt32()));
                    }
                    Module1.RawLayerResize(layer, (uint)width, (uint)height);
                    long bytes = (long)width * height * sizeof(RawLayerPixel);
                    // The pixels are copied straight into target_, so a file that runs out before
                    // width × height pixels leaves Position short and is rejected.
                    using (UnmanagedMemoryStream pixels = new UnmanagedMemoryStream((byte*)layer->target_, 0, bytes, FileAccess.Write)) {
                        fs.CopyTo(pixels);
                        if (pixels.Position != bytes) {
                            throw new EndOfStreamException("Negative Light file too short");
                        }
                    }
                }
                info.pixelformat = (int)PixelFormat.Format64bppArgb;
            }
            else {
                using (Bitmap bm = new Bitmap(file.fullname)) {
                    // BOTTOM_LEFT stays in use when orientation fixing is off or the tag is
                    // missing or out of range.
                    OrientationList orient = OrientationList.BOTTOM_LEFT;
                    PropertyItem[] items = bm.PropertyItems;
                    bool big = bm.RawFormat.Equals(ImageFormat.Jpeg) && ExifIsBigEndian(file.fullname);
                    layer->props_.list_ = (RawLayerProperty*)Module1.malloc((uint)(items.Length * sizeof(RawLayerProperty)));
                    foreach (PropertyItem p in items) {
                        byte[] value = p.Value ?? new byte[0];
                        // A rational holds two 4-byte numbers, so each half is reversed on its
                        // own. Other types reverse per value. Example: a big-endian SHORT {0, 1}
                        // becomes {1, 0}, which is 1 little-endian.
                        int unit = p.Type == 5 || p.Type == 10 ? 4 : UnitSize(p.Type);
                        for (int k = 0; big && k + unit <= value.Length; k += unit) {
                            Array.Reverse(value, k, unit);
                        }
                        // An ASCII value gets a terminating zero byte when it lacks one.
                        if (p.Type == 2 && (value.Length == 0 || value[value.Length - 1] != 0)) {
                            Array.Resize(ref value, value.Length + 1);
                        }
                        AddProperty(&layer->props_, (uint)p.Id, (ushort)p.Type, value);
                    }
                    uint orientation = layer->props_.get(274);
                    if (ImageViewer.fixOrientation_ && orientation >= 1 && orientation <= 8) {
                        orient = (OrientationList)orientation;
                    }
                    BitmapToLayer(bm, orient, layer);
                    info.pixelformat = (int)bm.PixelFormat;
                }
            }
            }
            catch {
                Module1.RawLayerRelease(layer);
                Module1.delete(layer);
                throw;
            }
            // Once decoding succeeds, the record's fields are rebuilt from the properties and the
            // size, and validprops marks them as read.
            for (int i = 0; i < layer->props_.count_; i++) {
                PropertyInfo(info, layer->props_.list_ + i);
            }
            info.width = (uint)layer->width_;
            info.height = (uint)layer->height_;
            info.validprops = true;
            file.CopyPropertiesFrom(info);
            return layer;
        }

        // Bytes in one value of an EXIF type.
        private static int UnitSize(int type) {
            switch (type) {
            case 3: case 8: return 2;
            case 4: case 9: case 11: return 4;
            // A rational is two 4-byte numbers, hence 8 bytes per value.
            case 5: case 10: case 12: return 8;
            default: return 1;
            }
        }

        // Appends a property (its value little-endian) to a list with room for it.
        private static unsafe void AddProperty(RawLayerProperties* props, uint tag, ushort type, byte[] value) {
            // There is no bounds check; the caller must have sized list_ for one more entry. The
            // copied value lives in malloc'd memory held by the property.
            RawLayerProperty* prop = props->list_ + props->count_++;
            prop->tag_ = tag;
            prop->type_ = type;
            prop->length_ = value.Length;
            prop->value_ = (byte*)Module1.malloc((uint)value.Length);
            Marshal.Copy(value, 0, (IntPtr)prop->value_, value.Length);
            // value1_ holds the first SHORT or LONG as a number and is 0 for other types. Example:
            // a type 3 value {6, 0} gives 6.
            prop->value1_ = type == 3 ? Number(value, 0, 2, false) : type == 4 ? Number(value, 0, 4, false) : 0;
        }

        private static unsafe byte[] PropertyBytes(RawLayerProperty* prop) {
            byte[] value = new byte[prop->length_];
            Marshal.Copy((IntPtr)prop->value_, value, 0, value.Length);
            return value;
        }

        // The record's field that an EXIF property gives.
        private static unsafe void PropertyInfo(ImageFile info, RawLayerProperty* prop) {
            byte[] value = PropertyBytes(prop);
            // Only ASCII values give text, with trailing zeros trimmed. For other types the string
            // fields are set to null.
            string text = prop->type_ == 2 ? Encoding.ASCII.GetString(value).TrimEnd('\0') : null;
            // A rational's numerator and denominator are read little-endian, so {72, 0, 0, 0, 1,
            // 0, 0, 0} gives 72.0.
            float rational = prop->type_ == 5 ? Number(value, 0, 4, false) / (float)Number(value, 4, 4, false) : 0;
            switch (prop->tag_) {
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
            // value1_ is 0 unless the property was a SHORT or LONG.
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

        // A bitmap's pixels, turned by orient, into layer (a new one when null).
        internal static unsafe RawLayer* BitmapToLayer(Bitmap bm, OrientationList orient, RawLayer* layer) {
            if (layer == null) {
                layer = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            }
            // LockBits converts any source format to 32bpp ARGB, so the render job reads a single
            // layout. data.Stride gives the byte step between rows.
            BitmapData data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            PixelTargetRaw target = new PixelTargetRaw();
            RawBitmapSourceJob job;
            Module1.RawBitmapSourceInit(&job, &target, (uint)bm.Width, (uint)bm.Height, data.Stride, orient, (byte*)data.Scan0);
            Module1.RawBitmapSourceRender(&job);
            // The bits are unlocked only after the render has read them through Scan0.
            bm.UnlockBits(data);
            Module1.RawTargetMoveToLayer(&target, layer);
            return layer;
        }

        // Writes the layer by the file's suffix: .nlt as its 16-bit pixels and
        // properties, the others through System.Drawing (a JPEG with its EXIF
        // properties); then the database's record and cache follow the new file.
        public unsafe void SaveFile(ImageFile file, RawLayer* layer, int quality) {
            RawLayerProperties* props = &layer->props_;
            RawLayerProperty* orientation = props->find(274);
            // When fixOrientation_ is on, the pixels are already upright, so the orientation
            // property (its index found by pointer difference) is set to 1.
            if (ImageViewer.fixOrientation_ && orientation != null) {
                Module1.PropertySetShort(props, (uint)(orientation - props->list_), 1);
            }
            string ext = Path.GetExtension(file.fullname).ToLowerInvariant();
            if (ext == ".nlt") {
                using (FileStream fs = File.Create(file.fullname)) {
                    BinaryWriter w = new BinaryWriter(fs);
                    w.Write(Encoding.ASCII.GetBytes("NLT1"));
                    w.Write(layer->width_);
                    w.Write(layer->height_);
                    w.Write(props->count_);
                    for (int i = 0; i < props->count_; i++) {
                        w.Write(props->list_[i].tag_);
                        w.Write(props->list_[i].type_);
                        w.Write(props->list_[i].length_);
                        w.Write(PropertyBytes(props->list_ + i));
                    }
                    // The header is flushed before the pixel bytes are copied into the same
                    // stream.
                    w.Flush();
                    long bytes = (long)layer->width_ * layer->height_ * sizeof(RawLayerPixel);
                    using (UnmanagedMemoryStream pixels = new UnmanagedMemoryStream((byte*)layer->target_, bytes)) {
                        pixels.CopyTo(fs);
                    }
                }
            }
            else {
                using (Bitmap bm = new Bitmap(layer->width_, layer->height_, PixelFormat.Format32bppArgb)) {
                    BitmapData data = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    ushort* source = (ushort*)layer->target_;
                    for (int y = 0; y < bm.Height; y++) {
                        byte* dest = (byte*)data.Scan0 + y * data.Stride;
                        // Each source pixel is four 16-bit channels read as R, G, B, A. Each
                        // channel keeps its high byte, so 0xABCD becomes 0xAB. The bytes are
                        // stored B, G, R, A, the in-memory order of Format32bppArgb.
                        for (int x = 0; x < bm.Width; x++, source += 4, dest += 4) {
                            dest[0] = (byte)(source[2] >> 8);
                            dest[1] = (byte)(source[1] >> 8);
                            dest[2] = (byte)(source[0] >> 8);
                            dest[3] = (byte)(source[3] >> 8);
                        }
                    }
                    bm.UnlockBits(data);
                    switch (ext) {
                    case ".jpg": case ".jpeg": case ".jpe": case ".jfif":
                        SaveJpeg(bm, file.fullname, quality, ExifSegment(props));
                        break;
                    case ".bmp": case ".dib": case ".rle": bm.Save(file.fullname, ImageFormat.Bmp); break;
                    case ".gif": bm.Save(file.fullname, ImageFormat.Gif); break;
                    case ".tif": case ".tiff": bm.Save(file.fullname, ImageFormat.Tiff); break;
                    case ".png": bm.Save(file.fullname, ImageFormat.Png); break;
                    // Any other suffix throws before a file is written.
                    default: throw new ArgumentException("Cannot save images as \"" + ext + "\"");
                    }
                }
            }
            string name = NormalizeFileName(file.fullname);
            // The cache line still holds the old pixels, so it is freed. FindLine waits for any
            // decode in progress and returns holding mutex_.
            uint lineno = FindLine(name);
            ImageFile record;
            try {
                if (lineno < NUM_CACHE_LINES) {
                    CacheLine line = lines_[lineno];
                    Module1.RawLayerRelease(line.layer_);
                    Module1.delete(line.layer_);
                    line.layer_ = null;
                    line.filename_ = null;
                }
                TryGetValue(name, out record);
            }
            finally {
                mutex_.ReleaseMutex();
            }
            CheckTimes(file);
            // The database's record under this name may be a different object from file, so its
            // times are refreshed too and a new decode is queued.
            if (record != null) {
                CheckTimes(record);
                Queue(needPropsCheck_, name);
            }
        }

        // The JPEG with the EXIF segment after its SOI (and JFIF APP0) marker.
        private static void SaveJpeg(Bitmap bm, string filename, int quality, byte[] exif) {
            ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
            EncoderParameters param = new EncoderParameters(1);
            param.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            MemoryStream ms = new MemoryStream();
            bm.Save(ms, codec, param);
            byte[] jpeg = ms.ToArray();
            // SOI fills the first two bytes. An APP0 segment's big-endian length counts itself but
            // not its marker, so with length 16 the EXIF block goes at 2 + 2 + 16 = 20.
            int at = 2;
            if (jpeg[2] == 0xFF && jpeg[3] == 0xE0) {
                at += 2 + (jpeg[4] << 8 | jpeg[5]);
            }
            using (FileStream fs = File.Create(filename)) {
                fs.Write(jpeg, 0, at);
                // With no EXIF block, the encoded JPEG is written unchanged.
                if (exif != null) {
                    fs.Write(exif, 0, exif.Length);
                }
                fs.Write(jpeg, at, jpeg.Length - at);
            }
        }

        // The layer's EXIF properties as a JPEG APP1 segment, little-endian, null
        // when none can go: tags 33434..42239 in the EXIF directory, GPS tags
        // (0..31) in theirs, the others in the first; offsets and the thumbnail
        // that System.Drawing reports (0x5000..0x5FFF) are left out.
        private static unsafe byte[] ExifSegment(RawLayerProperties* props) {
            SortedDictionary<uint, KeyValuePair<ushort, byte[]>>[] dirs = new SortedDictionary<uint, KeyValuePair<ushort, byte[]>>[3];
            for (int k = 0; k < 3; k++) {
                dirs[k] = new SortedDictionary<uint, KeyValuePair<ushort, byte[]>>();
            }
            for (int i = 0; i < props->count_; i++) {
                RawLayerProperty* p = props->list_ + i;
                uint tag = p->tag_;
                // Properties are skipped when their type is outside 1..12, their length is not a
                // whole number of values, or their tag is one of those listed.
                if (p->type_ < 1 || p->type_ > 12 || p->length_ % UnitSize(p->type_) != 0 || tag == 0x8769 || tag == 0x8825
                    || tag == 0xA005 || tag == 259 || tag == 273 || tag == 279 || tag == 513 || tag == 514 || (tag >= 0x5000 && tag < 0x6000)) {
                    continue;
                }
                // Example: tag 2 goes to the GPS directory (2), tag 33434 to the EXIF directory
                // (1), and tag 271 to the first directory (0).
                int k = tag < 32 ? 2 : tag >= 33434 && tag < 42240 ? 1 : 0;
                // When a tag repeats, the first occurrence is kept.
                if (!dirs[k].ContainsKey(tag)) {
                    dirs[k][tag] = new KeyValuePair<ushort, byte[]>(p->type_, PropertyBytes(p));
                }
            }
            if (dirs[0].Count + dirs[1].Count + dirs[2].Count == 0) {
                return null;
            }
            uint[] pointers = { 0, 0x8769, 0x8825 };
            for (int k = 1; k < 3; k++) {
                if (dirs[k].Count > 0) {
                    // Placeholder pointer entries fill the 4 inline bytes, so the first directory
                    // already has its final size when the offsets are computed.
                    dirs[0][pointers[k]] = new KeyValuePair<ushort, byte[]>(4, new byte[4]);
                }
            }
            int at = 8 + ExifDirectory(dirs[0], 8).Length;
            MemoryStream sub = new MemoryStream();
            for (int k = 1; k < 3; k++) {
                if (dirs[k].Count > 0) {
                    // Offsets count from the "II" that starts the TIFF block, and the first
                    // directory sits at 8. Example: a first directory of 3 inline entries takes 2
                    // + 36 + 4 = 42 bytes, so the next directory starts at 50.
                    dirs[0][pointers[k]] = new KeyValuePair<ushort, byte[]>(4, BitConverter.GetBytes(at + (int)sub.Length));
                    byte[] d = ExifDirectory(dirs[k], at + (int)sub.Length);
                    sub.Write(d, 0, d.Length);
                }
            }
            byte[] first = ExifDirectory(dirs[0], 8);
            // The length counts its own 2 bytes, "Exif\0\0" and the 8-byte TIFF header, but not
            // the marker. A block over 65535 does not fit the 16-bit length, and the JPEG is then
            // saved without EXIF.
            int size = 2 + 6 + 8 + first.Length + (int)sub.Length;
            if (size > 65535) {
                return null;
            }
            MemoryStream seg = new MemoryStream();
            BinaryWriter w = new BinaryWriter(seg);
            // JPEG segment lengths are big-endian, unlike the little-endian TIFF contents that
            // follow.
            w.Write(new byte[] { 0xFF, 0xE1, (byte)(size >> 8), (byte)size });
            w.Write(Encoding.ASCII.GetBytes("Exif\0\0II"));
            w.Write((ushort)42);
            w.Write(8);
            w.Write(first);
            sub.WriteTo(seg);
            return seg.ToArray();
        }

        // One EXIF directory at offset 'at' of the TIFF block: its entries, then
        // the values longer than 4 bytes.
        private static byte[] ExifDirectory(SortedDictionary<uint, KeyValuePair<ushort, byte[]>> entries, int at) {
            MemoryStream values = new MemoryStream();
            MemoryStream dir = new MemoryStream();
            BinaryWriter w = new BinaryWriter(dir);
            // Values start after the count (2 bytes), 12 bytes per entry and the 4-byte
            // next-directory offset. With 3 entries at 8 that gives 8 + 2 + 36 + 4 = 50.
            int valuesAt = at + 2 + 12 * entries.Count + 4;
            w.Write((ushort)entries.Count);
            // The SortedDictionary yields entries in ascending tag order, which TIFF directories
            // require.
            foreach (KeyValuePair<uint, KeyValuePair<ushort, byte[]>> e in entries) {
                byte[] v = e.Value.Value;
                w.Write((ushort)e.Key);
                w.Write(e.Value.Key);
                // The count is in values, not bytes, so an 8-byte rational counts as 1.
                w.Write(v.Length / UnitSize(e.Value.Key));
                if (v.Length <= 4) {
                    w.Write(v);
                    w.Write(new byte[4 - v.Length]);
                }
                else {
                    w.Write(valuesAt + (int)values.Length);
                    values.Write(v, 0, v.Length);
                    // Values are padded so that each later value starts on an even offset.
                    if (values.Length % 2 == 1) {
                        values.WriteByte(0);
                    }
                }
            }
            // A next-directory offset of 0 ends the chain.
            w.Write(0);
            values.WriteTo(dir);
            return dir.ToArray();
        }

        /// <summary>
        /// With resetprops true, only the paths are kept: times are read now and a decode is
        /// queued. With false, the stored properties are kept and a time check is queued. Records
        /// whose files are gone are dropped.
        /// </summary>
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

        /// <summary>
        /// Maps a directory spelling to its normalized full path, filled by NormalizeDirectory.
        /// </summary>
        Dictionary<string, string> normaldirs_;

        #region IDisposable Members

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            if (disposing) {
                // Cleanup runs only for an explicit Dispose.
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
