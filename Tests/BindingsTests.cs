/*
 * Exercises the AccessPort and ServicePort bindings directly on the bus that KDRIVE_BUS names,
 * expecting one USB interface, 1.1.5 in programming mode and 1.1.6 not. Most tests go through
 * KNXcomTests.OnBus, which opens a port on interface 0 and a service port on it. Tests that change
 * the bus put it back before they end, because later tests read the same state.
 */
using System.Collections.Generic;
using kdrive;
using kdrive.express.bindings;
using Xunit;

namespace Tests
{
    public class BindingsTests
    {
        [Fact]
        public void OpenAndCloseAreNotified()
        {
            // Collects notifications in arrival order, so the final assertion also checks their
            // sequence.
            List<AccessPortEvent> events = new List<AccessPortEvent>();
            using (AccessPort accessPort = new AccessPort())
            {
                accessPort.NotificationEvent += (sender, e) => events.Add(e);
                Assert.Equal(1, accessPort.EnumerateUsb());
                // Index 1 is out of range when only one interface was enumerated; the final
                // assertion shows that this failed open raises no notification.
                KdriveException error = Assert.Throws<KdriveException>(() => accessPort.OpenUsb(1));
                Assert.Equal("no USB interface at this index", error.Message);
                accessPort.OpenUsb(0);
                Assert.True(accessPort.IsOpen());
                accessPort.Close();
                Assert.False(accessPort.IsOpen());
            }
            // Checked after the using block, so it also shows that disposing the already closed
            // port adds no second Closing or Closed.
            Assert.Equal(new[] { AccessPortEvent.Opening, AccessPortEvent.Opened, AccessPortEvent.Closing, AccessPortEvent.Closed }, events.ToArray());
        }

        [Fact]
        public void AGroupReadIsConfirmed()
        {
            List<byte[]> telegrams = new List<byte[]>();
            using (AccessPort accessPort = new AccessPort())
            {
                // 0x11FE is the port's own individual address; it comes back as the source of the
                // confirmation checked below.
                accessPort.SetAccessPortIndividualAddress(0x11FE);
                accessPort.SetAccessPortTunnelIndividualAddress(0x11FD);
                accessPort.EnableQueue(true);
                // Subscribing before OpenUsb is enough, because the native telegram callback is
                // registered in OpenUsb and raises whatever handlers the event holds when a
                // telegram arrives.
                accessPort.TelegramEvent += (sender, telegram) => telegrams.Add(telegram);
                accessPort.EnumerateUsb();
                accessPort.OpenUsb(0);
                accessPort.ConnectPacketTrace();
                accessPort.GroupValueRead(0x0A01);
                accessPort.DisconnectPacketTrace();
                accessPort.Close();
                // Close removed the telegram callback and shut the port, so this read fails and no
                // further telegram is captured.
                Assert.Throws<KdriveException>(() => accessPort.GroupValueRead(0x0A01));
            }
            byte[] frame = Assert.Single(telegrams);
            Assert.Equal((byte)CEmiCode.L_Data_Con, frame[0]);
            // Bytes 4 and 5 hold the source 0x11FE and bytes 6 and 7 the group address 0x0A01,
            // each high byte first.
            Assert.Equal(new byte[] { 0x11, 0xFE, 0x0A, 0x01 }, new[] { frame[4], frame[5], frame[6], frame[7] });
        }

        [Fact]
        public void ProgModeIsSwitchedEachWayAndClearedByARestart()
        {
            KNXcomTests.OnBus((accessPort, servicePort) =>
            {
                servicePort.SetConnectionOriented(false);
                Assert.False(servicePort.IsConnectionOriented());
                servicePort.SwitchProgModePropertyBased(0x1106, true);
                // 1.1.5 was already in programming mode, so switching 1.1.6 on makes two devices.
                Assert.Equal(new[] { 0x1105, 0x1106 }, servicePort.IndividualAddressProgModeRead(500));
                servicePort.SwitchProgModeMemoryMapped(0x1106, false);
                // Restarting 1.1.5 ends its programming mode, which is why the next read finds no
                // device.
                servicePort.RestartDeviceType0(0x1105);
                Assert.Empty(servicePort.IndividualAddressProgModeRead(500));
                // Puts 1.1.5 back into programming mode for the tests that follow; 1.1.7 has no
                // device, so switching it fails.
                servicePort.SwitchProgMode(0x1105, true);
                Assert.Throws<KdriveException>(() => servicePort.SwitchProgMode(0x1107, true));
            });
        }

        [Fact]
        public void AnIndividualAddressGoesToTheOneDeviceInProgMode()
        {
            KNXcomTests.OnBus((accessPort, servicePort) =>
            {
                // With only 1.1.5 in programming mode, that device takes 1.1.7, and the write two
                // steps on gives it 1.1.5 back.
                servicePort.IndividualAddressProgModeWrite(0x1107);
                Assert.Equal(new[] { 0x1107 }, servicePort.IndividualAddressProgModeRead(500));
                servicePort.IndividualAddressProgModeWrite(0x1105);

                servicePort.SwitchProgMode(0x1106, true);
                KdriveException error = Assert.Throws<KdriveException>(() => servicePort.IndividualAddressProgModeWrite(0x1107));
                // Switched off before the message is checked, so a failing assertion cannot leave
                // two devices in programming mode.
                servicePort.SwitchProgMode(0x1106, false);
                Assert.Equal("not exactly one device is in programming mode", error.Message);
            });
        }

        [Fact]
        public void AClosedServicePortLeavesTheNextOnesHandleAloneWhenDisposed()
        {
            KNXcomTests.OnBus((accessPort, servicePort) =>
            {
                // Close releases the native handle and marks the object with -1.
                ServicePort closed = new ServicePort(accessPort);
                closed.Close();
                using (ServicePort next = new ServicePort(accessPort))
                {
                    // next may hold the same native handle number. Because Dispose skips a handle
                    // marked -1, next keeps working, as the read proves.
                    closed.Dispose();
                    Assert.Equal(new byte[] { 0x01 }, next.PropertyValueRead(0x1105, 5, 247, 1, 1));
                }
            });
        }

        [Fact]
        public void AMemoryBlockReadMovesTheAddress()
        {
            KNXcomTests.OnBus((accessPort, servicePort) =>
            {
                byte[] data;
                // Three bytes are read from 0x0101, and the address comes back advanced to 0x0101
                // + 3 = 0x0104.
                Assert.Equal(0x0104, servicePort.MemoryBlockRead(0x1105, 0x0101, 3, out data));
                Assert.Equal(new byte[] { 0x0B, 0x0C, 0x0D }, data);
                Assert.Throws<KdriveException>(() => servicePort.MemoryBlockRead(0x1106, 0x0102, 3, out data));
            });
        }

        [Fact]
        public void Dpt1EncodesABit()
        {
            Assert.Equal(1, Datapoint.Encode_DPT1(true));
            Assert.Equal(0, Datapoint.Encode_DPT1(false));
        }
    }
}
