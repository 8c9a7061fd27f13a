/*
 * Keeps a stack of EventHandler callbacks in one static instance and runs them when the
 * application domain unloads or the process exits. The static constructor creates that instance.
 * Its constructor subscribes a single handler to both AppDomain events. AddHandler pushes
 * callbacks under a static lock. The unload handler takes the same lock and walks the stack. Both
 * methods use constrained execution regions, so the lock is released even under runtime stress.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;
using System.Collections;

namespace Lifecycle
{
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool tookLock = false;

            // Marks the following try as a constrained execution region, so its finally block is
            // prepared ahead of time and the lock release cannot fail for lack of compiled code.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Monitor.Enter sets tookLock only once the lock is really held, so the finally
                // block exits only a lock this call acquired.
                Monitor.Enter(ModuleUninitializer.@lock, ref tookLock);
                // Prepares the handler's target method in advance, so it can run inside the unload
                // callback's constrained region.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (tookLock)
                    Monitor.Exit(ModuleUninitializer.@lock);
            }
        }

        /// <summary>
        /// Guards the stack for both AddHandler and the unload callback. Its initializer runs
        /// before the static constructor body, so the lock exists before the instance is built.
        /// </summary>
        private static Object @lock = new Object();

        [SecurityCritical]
        static ModuleUninitializer()
        {
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate serves both events, so the same SingletonDomainUnload runs for
            // whichever of them fires.
            EventHandler handler = new EventHandler(SingletonDomainUnload);

            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool tookLock = false;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(ModuleUninitializer.@lock, ref tookLock);
                // Stack enumeration starts at the most recently pushed item. Handlers therefore
                // run in reverse order of registration: if A then B were added, B runs first.
                IEnumerator enumerator = GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EventHandler handler = (EventHandler)enumerator.Current;
                        handler(source, arguments);
                    }
                }
                finally
                {
                    // IEnumerator does not extend IDisposable, so the enumerator is disposed only
                    // if it happens to implement that interface.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
            }
            finally
            {
                if (tookLock)
                    Monitor.Exit(ModuleUninitializer.@lock);
            }
        }
    }

}
