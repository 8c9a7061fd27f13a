/*
 * Talks to lighting devices over a KNX USB interface through kdrive's AccessPort and ServicePort:
 * it reads and writes device properties, finds the device in programming mode and switches
 * programming mode off. Write, Read and IndividualAddressProgModeRead open the port on first use,
 * and the flag bOpen tells them whether that worked. IndividualAddressProgModeRead calls
 * Read on each address it finds, to see whether that device answers. SwitchProgMode opens nothing
 * itself, so a port opened by an earlier call must already be in place.
 */
using System;
using System.Linq;
using kdrive.express.bindings;

namespace WindowsFormsApplication1
{
    // Struct with parameter to open Bus server

    public struct KNXcomCON
    {
        private string strRemoteHost;
        private uint uPortType;
        private uint uPortNumber;
        private uint uProtocolID;
        private uint uProtocolLayer;
        
        /// <summary>
        /// Holds the connection settings as given, and cl_KNXcom keeps them in a static field. The
        /// properties below are plain get and set on these fields.
        /// </summary>
        public KNXcomCON(string RemoteHost, uint PortType,uint PortNumber, uint ProtocolID, uint ProtocolLayer)
        {
            strRemoteHost = RemoteHost;
            uPortType = PortType;
            uPortNumber = PortNumber;
            uProtocolID = ProtocolID;
            uProtocolLayer = ProtocolLayer;
        }

        // Properties to read/write the strcture
        public string RemoteHost
        {
            get
            {
                return strRemoteHost;
            }
            set
            {
                strRemoteHost = value;
            }
        }
        public uint PortType
        {
            get
            {
                return uPortType;
            }
            set
            {
                uPortType = value;
            }
        }
        public uint PortNumber
        {
            get
            {
                return uPortNumber;
            }
            set
            {
                uPortNumber = value;
            }
        }
        public uint ProtocolID
        {
            get
            {
                return uProtocolID;
            }
            set
            {
                uProtocolID = value;
            }
        }
        public uint ProtocolLayer
        {
            get
            {
                return uProtocolLayer;
            }
            set
            {
                uProtocolLayer = value;
            }
        }
    }

    // Class
    class cl_KNXcom
    {
        /// <summary>
        /// Passed to SetConnectionOriented every time the service port is created.
        /// </summary>
        private static bool isConnectionOriented = true;
        private static KNXcomCON conKNX;
        private AccessPort accessPort;
        private ServicePort servicePort;
        /// <summary>
        /// Each instance has its own, as it has its own ports. It becomes true only after the whole
        /// open sequence succeeds.
        /// </summary>
        private bool bOpen;
        /// <summary>
        /// Set by IndividualAddressProgModeRead: the warning text when more than one device is in
        /// programming mode, empty when exactly one is, and left unchanged when none are.
        /// </summary>
        public string warningString;

        public cl_KNXcom()
        {
            bOpen = false;
        }
        public cl_KNXcom(KNXcomCON conKNX)
        {
            cl_KNXcom.conKNX = conKNX;
            bOpen = false;
        }

        public void UpdateSettings(KNXcomCON conKNX)
        {
            cl_KNXcom.conKNX = conKNX;
        }

        /// <summary>
        /// Opens the first USB interface found (index 0) and wraps it in a ServicePort. Any
        /// exception leaves bOpen false, so callers learn of failure from the flag, not from an
        /// exception. A successful open waits one second, so the first call that opens the port
        /// takes at least that long.
        /// </summary>
        private void Open()
        {

            if (bOpen == false)
            {
                try
                {
                    accessPort = new AccessPort();
                    accessPort.EnumerateUsb();
                    accessPort.OpenUsb(0);
                    servicePort = new ServicePort(accessPort);
                    servicePort.SetConnectionOriented(isConnectionOriented);
                    bOpen = true;
                    System.Threading.Thread.Sleep(1000);
                }
                catch
                {
                    bOpen = false;
                }
            }
        }

        public void Close()
        {
            // Cleared before closing, so the next Write or Read opens the port again. An exception
            // from closing, including when the ports were never created, is swallowed.
            bOpen = false; // reset
            try 
            { 
                servicePort.Close(); 
                accessPort.Close(); 
            } catch { }
            if (accessPort != null) { accessPort.Dispose(); accessPort = null; }

        }

        public bool GetBoolServerCon()
        {
            return bOpen;
        }

        /// <summary>
        /// Writes one element, starting at index 1, of the given property. A return of true only
        /// means the port was open, because kdrive errors from the write are logged, not returned.
        /// False means the port could not be opened or another exception occurred.
        /// </summary>
        public bool Write(uint physicalAddress, uint objectID, uint propertyID, byte[] buffer)
        {
            try
            {
                Open();
                if (bOpen == true)
                {
                    System.Threading.Thread.Sleep(30);
                    System.Threading.Thread.Sleep(30);
                    // The kdrive calls take int. These unchecked casts turn values above
                    // int.MaxValue into negative numbers.
                    try
                    {
                        servicePort.PropertyValueWrite((int)physicalAddress, (int)objectID, (int)propertyID, 1, 1, buffer);
                    }
                    catch (kdrive.KdriveException e)
                    {
                        kdrive.Logger.Log(kdrive.Logger.Level.Error, "Error in Property Value Write: " + e.Message);
                    }
                    return true;
                }
                else
                {
                    // Resets the state, so the next call tries a fresh open.
                    Close(); // close with a return value, gives an error when gateway was off, and turned on
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the property bytes (count 1, start index 1). Null means the port could not be
        /// opened or the read threw, and callers treat null as "device did not answer".
        /// </summary>
        public byte[] Read(uint physicalAddress, uint objectID, uint propertyID)
        {
            try
            {
                Open();
                if (bOpen == true)
                {
                    return servicePort.PropertyValueRead((int)physicalAddress, (int)objectID, (int)propertyID, 1, 1);
                }
                else
                {
                    Close(); // close with a return value, gives an error when gateway was off, and turned on
                    return null;
                }
            }
            catch
            {
                return null;
            }


        }

        /// <summary>
        /// Returns the dotted address of the first device in programming mode that answers the
        /// property read. It returns "0" when the port could not be opened, no address was read or
        /// kdrive failed before any address was formatted.
        /// </summary>
        public string IndividualAddressProgModeRead()
        {
            string retValue = null;
            try
            {
                if (bOpen == false) { Open(); }
                if (bOpen == false) { Close(); return "0"; }
                var addresses = servicePort.IndividualAddressProgModeRead(500); // read individual addresses of devices in programming mode, with and without address assigned

                kdrive.Logger.Log(kdrive.Logger.Level.Information, "Read " + addresses.Count().ToString() + " Individual Address(es):");
                foreach (var address in addresses)
                {
                    // Splits the 16-bit address into 4, 4 and 8 bits: for example 0x1105 gives
                    // "1.1.5".
                    retValue = string.Format("{0:0}.{1:0}.{2:0}", address >> 12 & 0xF, address >> 8 & 0xF, address & 0xFF);
                    kdrive.Logger.Log(kdrive.Logger.Level.Information, retValue);

                    // A null buffer makes the loop go on to the next address instead of returning
                    // this one.
                    byte[] buffer = Read((uint)address, 0x005 /* Device Object index (5) */, 0x0F7 /* PropertyID 247: COM_MODE (PID_COM_MODE) */ ); // read standard property to determine device type, when it fails this is not a supported device
                  

                    // The warning depends on how many addresses were read in total, not on which
                    // device answered.
                    if (addresses.Length > 1)
                    {
                        warningString = "WARNING: More than 1 device in prog mode!";
                    }
                    else
                    {
                        warningString = "";
                    }
                    if (buffer != null)
                    {
                        return retValue;
                    }
                        
                }
            }
            catch (kdrive.KdriveException e) // when there is a problem reading, or kdrive gives a problem, return 0 to start the scanning again 
            { 
                // Error logging
                kdrive.Logger.Log(kdrive.Logger.Level.Error, "Error in Individual Address Prog Mode Read: " + e.Message); 
            }
            // return check
            if (retValue != null)
            {
                // A non-null value here means addresses were read but none answered. The last one
                // formatted is returned.
                return retValue;
            }
            return "0";
        }

        /// <summary>
        /// Always passes false, which switches programming mode off at the given address. Errors
        /// are only logged, and nothing is sent while the port is not open.
        /// </summary>
        public void SwitchProgMode(uint physicalAddress)
        {

            bool progMode = false;
            try
            {
                kdrive.Logger.Log(kdrive.Logger.Level.Information, "Switch Prog Mode");
                kdrive.Logger.Log(kdrive.Logger.Level.Information, "================");
                
                if (bOpen == false) { return; }
                servicePort.SwitchProgMode((int)physicalAddress, progMode);
            }
            catch (kdrive.KdriveException e)
            { kdrive.Logger.Log(kdrive.Logger.Level.Error, "Error in Switch Prog Mode: " + e.Message); }
        }
        
    }
}
