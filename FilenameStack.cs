/*
 * A growable last-in-first-out stack of strings. push doubles the array when it is full, and pop
 * returns null when the stack is empty.
 */
using System;
using System.Runtime.InteropServices;

namespace light {
    internal class FilenameStack : IDisposable {
        string[] stack_;
        uint stacklen_;

        public FilenameStack() {
            stack_ = new string[8];
            stacklen_ = 0;
        }

        private void Cleanup() { }
        public void push(string f) {
            uint s = stacklen_;
            if (stack_.Length == s) {
                // The capacity doubles when the array is full, so the initial 8 slots become 16 on
                // the ninth push.
                Array.Resize(ref stack_, (int)s * 2);
            }
            stack_[stacklen_++] = f;
        }
        public string pop() {
            uint n;
            uint l = stacklen_;
            if (l == 0) {
                return null;
            }
            n = l - 1;
            // The count drops by one before the slot is read, so the top string comes back and the
            // slot is reused by the next push.
            return stack_[stacklen_ = n];
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
            if (disposing) {
                Cleanup();
            }
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
