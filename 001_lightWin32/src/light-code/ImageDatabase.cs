using System;
using System.Collections.Generic;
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
                stopflag_ = true;
                event_.Set();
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
            string dr = null;
            if (filename.Length > 2 && filename[1] == ':') {
                dr = filename.Substring(0, 2).ToLower();
                filename = filename.Substring(2);
            }
            i = filename.Length;
            while (i > 0) {
                char c = filename[i - 1];
                if (c == '/' || c == '\\') {
                    break;
                }
                --i;
            }
            if (i == 0) {
                dir = "\\";
                nam = filename;
            }
            else {
                if (i == 1) {
                    dir = "\\";
                }
                else {
                    dir = filename.Substring(0, i - 1);
                }
                nam = filename.Substring(i);
            }
            if (dr != null) {
                dir = dr + dir;
            }
            dir = NormalizeDirectory(dir);
            if (dir == null) {
                return null;
            }
            j = nam.Length;
            if (j > 0) {
                do {
                    uint k = (uint)(j - 1);
                    if (nam[(int)k] == '.') {
                        nam = nam.Substring(0, j) + nam.Substring(j).ToLower();
                        break;
                    }
                    j = (int)k;
                } while (j > 0);
            }
            if (dir[dir.Length - 1] == '\\') {
                return dir + nam;
            }
            return dir + "\\" + nam;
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
