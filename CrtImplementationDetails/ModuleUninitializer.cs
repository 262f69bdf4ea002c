/*
 * Keeps a process-wide stack of cleanup handlers and runs them when the application domain unloads
 * or the process exits. The static constructor creates the lock and the single instance, and that
 * instance's private constructor subscribes SingletonDomainUnload to both events. AddHandler
 * pushes under the lock, and SingletonDomainUnload invokes every stored handler under the same
 * lock, so registration and cleanup never interleave.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Threading;

    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Preparing the delegate now readies it for the constrained execution region in
                // which it is later invoked.
                RuntimeHelpers.PrepareDelegate(handler);
                base.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // The same delegate is attached to both events, so the handlers run on either one.
            EventHandler eventHandler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [SecurityCritical, PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                IEnumerator enumerator = GetEnumerator();
                try
                {
                    // Stack enumerates from the top, so handlers run in reverse order of
                    // registration: the last one added runs first.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
