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

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref tookLock);
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (tookLock)
                    Monitor.Exit(ModuleUninitializer.@lock);
            }
        }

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
            EventHandler EventHandler = new EventHandler(SingletonDomainUnload);

            AppDomain.CurrentDomain.DomainUnload += EventHandler;
            AppDomain.CurrentDomain.ProcessExit += EventHandler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool tookLock = false;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref tookLock);
                IEnumerator EventHandlerIEnumerator1 = GetEnumerator();
                try
                {
                    while (EventHandlerIEnumerator1.MoveNext())
                    {
                        EventHandler EventHandler = (EventHandler)EventHandlerIEnumerator1.Current;
                        EventHandler(source, arguments);
                    }
                }
                finally
                {
                    IDisposable IDisposableEventHandlerIEnumerator1 = EventHandlerIEnumerator1 as IDisposable;
                    if (IDisposableEventHandlerIEnumerator1 != null)
                        IDisposableEventHandlerIEnumerator1.Dispose();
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
