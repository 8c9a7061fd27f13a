/*
 * Wraps one native access-port handle. The constructor creates the handle and hooks up a
 * notification callback, OpenUsb registers a telegram callback once the port is open, and Close or
 * Dispose remove what was registered. Native code calls back through function pointers made from
 * delegates that GCHandles keep alive, and those callbacks raise NotificationEvent and
 * TelegramEvent on this object. Calls that return a native error code go through ThrowIfNotOk, so
 * a failure surfaces as KdriveException.
 */
using System;
using System.Runtime.InteropServices;

namespace kdrive.express.bindings
{


    public partial class AccessPort : IDisposable
    {
        public delegate void TelegramEventHandler(object sender, byte[] telegram);

        static int maxTelegramLength = 128;
        static int maxDataLength = 15;
        static int maxAdditionalIndividualAddresses = 25;
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe private delegate void CallbackDelegate(byte* telegram, uint telegram_len);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void NotificationCallbackDelegate(int ap, uint e);
        /// <summary>
        /// These delegates are handed to native code as function pointers; the fields and GCHandles
        /// keep them from being collected while they are registered.
        /// </summary>
        CallbackDelegate callbackDelegate_;
        NotificationCallbackDelegate notificationCallbackDelegate_;
        GCHandle gchCallback_;
        GCHandle gchNotificationCallback_;
        /// <summary>
        /// Key of the registered telegram callback, 0 while none is registered; disconnectCallback
        /// relies on this to remove each registration only once.
        /// </summary>
        private int key_;
        public delegate void NotificationEventHandler(object sender, AccessPortEvent e);

        public AccessPort()
        {
            key_ = 0;
            ap_ = kdriveExpressInterop.kdrive_ap_create();
            // Hooked up at construction, so open and close notifications reach handlers added
            // before OpenUsb.
            connectNotificationCallback();
        }

        unsafe private void dispose()
        {
            disconnectCallback();
            // The notification callback is cleared with 0 before its GCHandle is freed, and both
            // happen before the handle is closed and released, so native code is not left holding
            // a pointer to a delegate that may be collected.
            kdriveExpressInterop.kdrive_set_event_callback(ap_, 0);
            gchNotificationCallback_.Free();
            notificationCallbackDelegate_ = null;
            kdriveExpressInterop.kdrive_ap_close(ap_);
            kdriveExpressInterop.kdrive_ap_release(ap_);
        }

        public int GetId()
        {
            return ap_;
        }

        public int EnumerateUsb()
        {
            // Returns how many USB interfaces the library found; OpenUsb takes an index below this
            // count, as the failed OpenUsb(1) after a count of 1 shows.
            return (int)kdriveExpressInterop.kdrive_ap_enum_usb(ap_);
        }

        public void OpenUsb(int interfaceIndex)
        {
            int ret = kdriveExpressInterop.kdrive_ap_open_usb(ap_, (uint)interfaceIndex);
            // ThrowIfNotOk throws on failure and otherwise returns true, so the telegram callback
            // is registered only after a successful open.
            if (kdriveExpressInterop.ThrowIfNotOk(ret))
                connectCallback();
        }

        public void Close()
        {
            // The callback is removed before the port closes, so it is already gone even when the
            // close then fails and throws.
            disconnectCallback();
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_close(ap_));
        }

        public bool IsOpen()
        {
            return kdriveExpressInterop.kdrive_ap_is_open(ap_) != 0;
        }

        public void GroupValueRead(int address)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_group_read(ap_, (ushort)address));
        }

        public void EnableQueue(bool enabled)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_enable_queue(ap_, enabled == true ? 1 : 0));
        }

        public void SetAccessPortIndividualAddress(int address)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_set_ind_addr(ap_, (ushort)address));
        }

        public void SetAccessPortTunnelIndividualAddress(int address)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_set_tunnel_ind_addr(ap_, (ushort)address));
        }

        public void ConnectPacketTrace()
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_packet_trace_connect(ap_));
        }

        public void DisconnectPacketTrace()
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_packet_trace_disconnect(ap_));
        }

        public event TelegramEventHandler TelegramEvent;
        NotificationEventHandler inner_NotificationEvent;

        public event NotificationEventHandler NotificationEvent
        {
            add
            {
                // Handlers are kept in a private multicast delegate that onNotificationCallback
                // invokes; removing a handler that was never added leaves the list unchanged.
                inner_NotificationEvent = (NotificationEventHandler)Delegate.Combine(inner_NotificationEvent, value);
            }
            remove
            {
                inner_NotificationEvent = (NotificationEventHandler)Delegate.Remove(inner_NotificationEvent, value);
            }
        }



        private void connectNotificationCallback()
        {
            notificationCallbackDelegate_ = new NotificationCallbackDelegate(onNotificationCallback);
            gchNotificationCallback_ = GCHandle.Alloc(notificationCallbackDelegate_);
            // The delegate is turned into a native function pointer and passed as a 64-bit number.
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_set_event_callback(ap_, Marshal.GetFunctionPointerForDelegate(notificationCallbackDelegate_).ToInt64()));
        }

        unsafe private void connectCallback()
        {
            uint key;
            callbackDelegate_ = new CallbackDelegate(onTelegramCallback);
            gchCallback_ = GCHandle.Alloc(callbackDelegate_);
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_register_telegram_callback(ap_, Marshal.GetFunctionPointerForDelegate(callbackDelegate_).ToInt64(), out key));
            // The library's key is stored so that disconnectCallback can later remove exactly this
            // registration.
            key_ = (int)key;
        }

        private void disconnectCallback()
        {
            // A zero key means nothing is registered, so Close after Close, or Dispose after
            // Close, does not remove the callback twice.
            if (key_ != 0)
            {
                kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_ap_remove_telegram_callback(ap_, (uint)key_));
                gchCallback_.Free();
                callbackDelegate_ = null;
                key_ = 0;
            }
        }

        unsafe private void disconnectNotificationCallback()
        {
            kdriveExpressInterop.kdrive_set_event_callback(ap_, 0);
            gchNotificationCallback_.Free();
            notificationCallbackDelegate_ = null;
        }

        unsafe private void onTelegramCallback(byte* telegram, uint telegram_len)
        {
            // Copies telegram_len bytes into a new managed array, so handlers receive an ordinary
            // byte[] rather than the native pointer.
            byte[] param_telegram = new byte[telegram_len];

            for (int i = 0; i < telegram_len; ++i)
                param_telegram[i] = telegram[i];
            if (TelegramEvent != null)
                TelegramEvent(this, param_telegram);
        }

        private void onNotificationCallback(int ap, uint e)
        {
            if (inner_NotificationEvent != null)
                inner_NotificationEvent(this, (AccessPortEvent)e);
        }

        /// <summary>
        /// Native access-port handle from kdrive_ap_create, also handed to ServicePort through
        /// GetId.
        /// </summary>
        private int ap_;


        unsafe private static bool validate(int x, std.StdString* strError)
        {
            return kdriveExpressInterop.ThrowIfNotOk(x, strError);
        }
        private static bool validate(int x)
        {
            return kdriveExpressInterop.ThrowIfNotOk(x);
        }







        protected virtual void Dispose(bool disposing)
        {
            // Native resources are released only when disposing is true, that is, through
            // Dispose().
            if (disposing)
                dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
