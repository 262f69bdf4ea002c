/*
 * Carries an array of ImageFile records for XML serialization and has no other state.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace light {
    public class ImageDatabaseSerializer : IDisposable {
        private void Cleanup() { }

        #region IDisposable Members

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// XmlSerializer writes each record as a "file" element inside the array's element.
        /// </summary>
        [XmlArrayItem("file")]
        public ImageFile[] files;
    }
}
