/*
 * Wraps one native service-port handle created on an AccessPort's handle, and turns each device
 * service into one native call checked by ThrowIfNotOk. Reads hand the library a fixed-size buffer
 * together with its capacity, then trim it to the length the library reports. Close releases the
 * handle early and marks it with -1, so a later Dispose does not release a handle number that may
 * by then belong to another service port.
 */
using System;
using System.Linq;

namespace kdrive.express.bindings
{
    public partial class ServicePort : IDisposable
    {
        /// <summary>
        /// Buffer capacities handed to the library: at most 25 addresses from a programming-mode
        /// read and 15 bytes from a property read.
        /// </summary>
        static int maxDevicesInProgMode = 25;
        static int maxDataLength = 15;

        public ServicePort(AccessPort accessPort)
        {
            // Only the numeric handle from GetId is passed on to the library.
            sp_ = kdriveExpressInterop.kdrive_sp_create(accessPort.GetId());
        }

        private void dispose()
        {
            kdriveExpressInterop.kdrive_sp_release(sp_);
        }
        public void Close()
        {
            kdriveExpressInterop.kdrive_sp_release(sp_);
            // -1 marks the handle as released, and Dispose checks for it.
            sp_ = -1;
        }

        public void SetConnectionOriented(bool connectionOriented)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_set_co(sp_, connectionOriented == true ? 1 : 0));
        }

        public bool IsConnectionOriented()
        {
            return kdriveExpressInterop.kdrive_sp_is_co(sp_) != 0;
        }

        public void RestartDeviceType0(int individualAddress)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_restart_device_type0(sp_, (ushort)individualAddress));
        }

        public void SwitchProgMode(int individualAddress, bool enable)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_switch_prog_mode(sp_, (ushort)individualAddress, enable == true ? 1 : 0));
        }

        public void SwitchProgModePropertyBased(int individualAddress, bool enable)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_switch_prog_mode_property_based(sp_, (ushort)individualAddress, enable == true ? 1 : 0));
        }

        public void SwitchProgModeMemoryMapped(int individualAddress, bool enable)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_switch_prog_mode_memory_mapped(sp_, (ushort)individualAddress, enable == true ? 1 : 0));
        }

        public void PropertyValueWrite(int individualAddress, int objectIndex, int propertyId, int count, int startIndex, byte[] data)
        {
            // Each argument is narrowed to the width the native call takes: address and start
            // index to 16 bits, and object index, property id and count to 8 bits.
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_prop_value_write(sp_, (ushort)individualAddress, (byte)objectIndex, (byte)propertyId, (byte)count, (ushort)startIndex, data, (uint)data.Length));
        }

        public byte[] PropertyValueRead(int individualAddress, int objectIndex, int propertyId, int count, int startIndex)
        {
            byte[] data = new byte[maxDataLength];
            // Passed by reference: it goes in as the capacity, 15, and comes back as the number of
            // bytes written.
            uint dataLength = (uint)data.Length;
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_prop_value_read(sp_, (ushort)individualAddress, (byte)objectIndex, (byte)propertyId, (byte)count, (ushort)startIndex, data, ref dataLength));
            // Trims the buffer to the reported length, for example from 15 bytes to 1 for the
            // single-element read in the tests.
            Array.Resize(ref data, (int)dataLength);
            return data;
        }

        public int[] IndividualAddressProgModeRead(int timeout)
        {
            ushort[] addresses = new ushort[maxDevicesInProgMode];
            // Goes in as the capacity of 25 and comes back as the number of addresses found.
            uint count = (uint)addresses.Length;
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_ind_addr_prog_mode_read(sp_, (uint)timeout, addresses, ref count));
            // Keeps only the found entries and widens them to int, for example {0x1105, 0x1106};
            // when no device is found, the result is an empty array.
            return addresses.Take((int)count).Select(address => (int)address).ToArray();
        }

        public byte[] MemoryBlockRead(int individualAddress, ref int memoryAddress, int number)
        {
            byte[] data = new byte[number];
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_memory_read(sp_, (ushort)individualAddress, (ushort)memoryAddress, data, (uint)number));
            // The address is advanced only after a successful read, because a failure throws
            // first: reading 3 bytes at 0x0101 leaves 0x0104.
            memoryAddress += number;
            return data;
        }

        public int MemoryBlockRead(int individualAddress, int memoryAddress, int number, out byte[] data)
        {
            // Works on a copy, so the caller's address stays unchanged and the advanced address is
            // returned instead.
            int param_memoryAddress = memoryAddress;
            data = MemoryBlockRead(individualAddress, ref param_memoryAddress, number);
            return param_memoryAddress;
        }

        public void IndividualAddressProgModeWrite(int newIndividualAddress)
        {
            kdriveExpressInterop.ThrowIfNotOk(kdriveExpressInterop.kdrive_sp_ind_addr_prog_mode_write(sp_, (ushort)newIndividualAddress));
        }

        unsafe private static bool validate(int x, std.StdString* strError)
        {
            return kdriveExpressInterop.ThrowIfNotOk(x, strError);
        }
        private static bool validate(int x)
        {
            return kdriveExpressInterop.ThrowIfNotOk(x);
        }


        private int sp_;

        protected virtual void Dispose(bool disposing)
        {
            // Skips a handle that Close already released, because the library may have given that
            // number to a newer service port.
            if (disposing && sp_ != -1)
                kdriveExpressInterop.kdrive_sp_release(sp_);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
