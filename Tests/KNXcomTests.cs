/*
 * Checks cl_KNXcom against the bus that KDRIVE_BUS names, using only what its public members
 * return. OnBus opens a separate access port and service port, so a test can change the bus where
 * cl_KNXcom offers no call. Tests that do so restore the state in finally blocks. FreeAccessPortId
 * samples the next native port handle, which lets a test tell whether cl_KNXcom left a port open.
 */
using System;
using System.IO;
using kdrive;
using kdrive.express.bindings;
using WindowsFormsApplication1;
using Xunit;

// The stand-in's bus is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Run with KDRIVE_BUS naming stubs/bus.txt: 1.1.5 in programming mode, 1.1.6 not.
    public class KNXcomTests
    {
        // Does on the bus what cl_KNXcom can't, through a port of its own.
        internal static void OnBus(Action<AccessPort, ServicePort> action)
        {
            // The nested usings dispose the service port before the access port whose handle it
            // was created on.
            using (AccessPort accessPort = new AccessPort())
            {
                accessPort.EnumerateUsb();
                accessPort.OpenUsb(0);
                using (ServicePort servicePort = new ServicePort(accessPort))
                    action(accessPort, servicePort);
            }
        }

        [Fact]
        public void FindsTheDeviceInProgModeAndWarnsOfASecond()
        {
            cl_KNXcom knxCom = new cl_KNXcom();
            // Addresses come back in dotted form, and with a single device in programming mode no
            // warning is set.
            Assert.Equal("1.1.5", knxCom.IndividualAddressProgModeRead());
            Assert.Equal("", knxCom.warningString);

            OnBus((accessPort, servicePort) => servicePort.SwitchProgMode(0x1106, true));
            try
            {
                // With 1.1.6 also in programming mode, the read still answers 1.1.5 but sets the
                // warning.
                Assert.Equal("1.1.5", knxCom.IndividualAddressProgModeRead());
                Assert.Equal("WARNING: More than 1 device in prog mode!", knxCom.warningString);
            }
            finally
            {
                OnBus((accessPort, servicePort) => servicePort.SwitchProgMode(0x1106, false));
            }
        }

        [Fact]
        public void SwitchingProgModeOffLeavesNoDeviceToFind()
        {
            cl_KNXcom knxCom = new cl_KNXcom();
            Assert.Equal("1.1.5", knxCom.IndividualAddressProgModeRead());
            // Switches programming mode off at 1.1.5, after which the read reports "0" for no
            // device.
            knxCom.SwitchProgMode(0x1105);
            try
            {
                Assert.Equal("0", knxCom.IndividualAddressProgModeRead());
            }
            finally
            {
                OnBus((accessPort, servicePort) => servicePort.SwitchProgMode(0x1105, true));
            }
        }

        [Fact]
        public void ReadsWhatWasWrittenAndNullWhereNoDeviceIs()
        {
            cl_KNXcom knxCom = new cl_KNXcom(), second = new cl_KNXcom();
            Assert.Equal(new byte[] { 0x01 }, knxCom.Read(0x1105, 5, 247));
            // A third instance is created and dropped; the next assertion shows that this does not
            // end knxCom's connection.
            new cl_KNXcom();
            Assert.True(knxCom.GetBoolServerCon());
            // Writes two bytes to object 0, property 12 on 1.1.6 through the second instance, then
            // reads the same bytes back.
            Assert.True(second.Write(0x1106, 0, 12, new byte[] { 0x12, 0x34 }));
            Assert.Equal(new byte[] { 0x12, 0x34 }, second.Read(0x1106, 0, 12));
            // A missing device and an unknown property both give null rather than an exception.
            Assert.Null(knxCom.Read(0x1107, 5, 247));
            Assert.Null(knxCom.Read(0x1105, 5, 99));
        }

        [Fact]
        public void AFailedWriteIsLoggedWithTheLibrarysMessage()
        {
            cl_KNXcom knxCom = new cl_KNXcom();
            TextWriter output = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Write still returns true when the device does not answer; the failure only shows
                // in the console log.
                Assert.True(knxCom.Write(0x1107, 0, 12, new byte[] { 0x12 }));
            }
            finally
            {
                // Restored in finally so that later tests do not write into this StringWriter.
                Console.SetOut(output);
            }
            Assert.Contains("[Error] Error in Property Value Write: no device answers at this individual address", log.ToString());
        }

        // The stand-in hands out the lowest free handle.
        static int FreeAccessPortId()
        {
            // Creating a port and disposing it at once returns the handle that the next port would
            // get.
            using (AccessPort accessPort = new AccessPort())
                return accessPort.GetId();
        }

        [Fact]
        public void WithoutAUsbInterfaceNothingIsDoneAndNoPortIsLeft()
        {
            string bus = Environment.GetEnvironmentVariable("KDRIVE_BUS");
            // Appending ".missing" changes the name that KDRIVE_BUS holds. The test expects that
            // name to offer no USB interface, and the variable is restored in finally.
            Environment.SetEnvironmentVariable("KDRIVE_BUS", bus + ".missing");
            try
            {
                int free = FreeAccessPortId();
                cl_KNXcom knxCom = new cl_KNXcom();
                knxCom.SwitchProgMode(0x1105);
                Assert.Equal("0", knxCom.IndividualAddressProgModeRead());
                Assert.False(knxCom.Write(0x1105, 0, 12, new byte[] { 0x12 }));
                Assert.False(knxCom.GetBoolServerCon());
                // An unchanged free handle shows that cl_KNXcom released every port it created
                // during the failed calls.
                Assert.Equal(free, FreeAccessPortId());
            }
            finally
            {
                Environment.SetEnvironmentVariable("KDRIVE_BUS", bus);
            }
        }

        [Fact]
        public void CloseEndsTheConnectionAndTheNextReadOpensIt()
        {
            cl_KNXcom knxCom = new cl_KNXcom();
            Assert.NotNull(knxCom.Read(0x1105, 5, 247));
            Assert.True(knxCom.GetBoolServerCon());
            knxCom.Close();
            Assert.False(knxCom.GetBoolServerCon());
            // 1.1.6 is already out of programming mode, so this changes nothing on the bus while
            // the connection is closed.
            knxCom.SwitchProgMode(0x1106);
            // This read opens the connection again.
            Assert.NotNull(knxCom.Read(0x1105, 5, 247));
            Assert.True(knxCom.GetBoolServerCon());
        }
    }
}
