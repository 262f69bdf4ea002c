using System.Drawing;

namespace light {
    // One image's place on the printed pages, in hundredths of an inch.
    internal class PrintLayoutComponent {
        public Size origsize_;
        public Size cropsize_;
        /// <summary>
        /// Zero-based page; destx_ and desty_ already include the printable-area offset.
        /// </summary>
        public int destpage_;
        public int destx_;
        public int desty_;
        public int destwidth_;
        public int destheight_;
    }
}
