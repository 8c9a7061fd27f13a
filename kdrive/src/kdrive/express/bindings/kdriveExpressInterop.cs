/*
 * Declares the entry points of the native kdriveExpress library with cdecl calling, plus the
 * translation of their integer error codes into KdriveException. Access-port and service-port
 * handles cross as plain ints. Output buffers are managed arrays whose capacity is passed beside
 * them, and several calls report the used length back through a ref or out parameter. Both wrapper
 * classes send each returned error code through ThrowIfNotOk.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace kdrive.express.bindings
{
    // The calls into the native kdriveExpress library. A function pointer is passed as a number, 0 for none.
    internal static class kdriveExpressInterop
    {
        const string dll = "kdriveExpress";
        /// <summary>
        /// Capacity, in characters, of the buffer that receives a library error message.
        /// </summary>
        static int errorMessageLength = 128;

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void kdrive_get_error_message(int error, StringBuilder message, uint messageLength);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_set_event_callback(int ap, long callback);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_create();

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_release(int ap);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint kdrive_ap_enum_usb(int ap);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_open_usb(int ap, uint interfaceIndex);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_close(int ap);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_is_open(int ap);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_group_read(int ap, ushort address);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_enable_queue(int ap, int enabled);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_set_ind_addr(int ap, ushort address);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_set_tunnel_ind_addr(int ap, ushort address);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_packet_trace_connect(int ap);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_packet_trace_disconnect(int ap);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_register_telegram_callback(int ap, long callback, out uint key);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_ap_remove_telegram_callback(int ap, uint key);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_create(int ap);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_release(int sp);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_set_co(int sp, int connectionOriented);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_is_co(int sp);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_restart_device_type0(int sp, ushort address);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_switch_prog_mode(int sp, ushort address, int enable);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_switch_prog_mode_property_based(int sp, ushort address, int enable);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_switch_prog_mode_memory_mapped(int sp, ushort address, int enable);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_ind_addr_prog_mode_read(int sp, uint timeout, ushort[] addresses, ref uint count);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_ind_addr_prog_mode_write(int sp, ushort address);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_prop_value_read(int sp, ushort address, byte objectIndex, byte propertyId, byte count, ushort startIndex, byte[] data, ref uint dataLength);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_prop_value_write(int sp, ushort address, byte objectIndex, byte propertyId, byte count, ushort startIndex, byte[] data, uint dataLength);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int kdrive_sp_memory_read(int sp, ushort address, ushort memoryAddress, byte[] data, uint number);

        public static bool ThrowIfNotOk(int error)
        {
            // 0 means success. Any other code is looked up for its message, which the tests see
            // as, for example, "no USB interface at this index".
            if (error != 0)
            {
                StringBuilder message = new StringBuilder(errorMessageLength);
                kdrive_get_error_message(error, message, (uint)message.Capacity);
                throw new KdriveException(message.ToString());
            }
            // Returns true so that callers can use the call as a condition, as OpenUsb does; a
            // failure always throws instead of returning.
            return true;
        }

        unsafe public static bool ThrowIfNotOk(int error, std.StdString* strError)
        {
            if (error != 0)
                throw new KdriveException(new string(strError->Text));
            return true;
        }
    }
}
