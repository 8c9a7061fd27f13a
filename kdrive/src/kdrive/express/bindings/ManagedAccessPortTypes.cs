/*
 * Plain data holders for three records: a device descriptor of type 2, the result of a domain
 * address read in programming mode, and a property description. Each class stores the values
 * passed to its full constructor, or set later through Set methods, and returns them through
 * matching Get methods. Nothing is validated, so any int or array is accepted as given. Each
 * implements IDisposable with an empty Dispose(bool), so disposing releases nothing unless a
 * subclass overrides that hook.
 */
using System;





namespace kdrive.express.bindings
{
    /// <summary>
    /// Holds a manufacturer, an application id and version, a management profile, and four channel
    /// count/code pairs labelled A to D.
    /// </summary>
    public class DeviceDescriptorType2 : IDisposable
    {
        /// <summary>
        /// All twelve parameters are ints bound by position. Swapping, for example, a channel count
        /// with its code still compiles and is stored as given.
        /// </summary>
        public DeviceDescriptorType2(int manufacturer, int applicationId, int applicationVersion, int managementProfile, int channelCountA, int channelCodeA, int channelCountB, int channelCodeB, int channelCountC, int channelCodeC, int channelCountD, int channelCodeD)
        {
            manufacturer_ = manufacturer;
            applicationId_ = applicationId;
            applicationVersion_ = applicationVersion;
            managementProfile_ = managementProfile;
            channelCountA_ = channelCountA;
            channelCodeA_ = channelCodeA;
            channelCountB_ = channelCountB;
            channelCodeB_ = channelCodeB;
            channelCountC_ = channelCountC;
            channelCodeC_ = channelCodeC;
            channelCountD_ = channelCountD;
            channelCodeD_ = channelCodeD;
        }
        /// <summary>
        /// Leaves all twelve fields at 0 until the Set methods are called.
        /// </summary>
        public DeviceDescriptorType2() { }



        private void dispose()
        {
        }
        public void SetManufacturer(int manufacturer)
        {
            this.manufacturer_ = manufacturer;
        }
        public int GetManufacturer()
        {
            return manufacturer_;
        }
        public void SetApplicationId(int applicationId)
        {
            this.applicationId_ = applicationId;
        }
        public int GetApplicationId()
        {
            return applicationId_;
        }
        public void SetApplicationVersion(int applicationVersion)
        {
            this.applicationVersion_ = applicationVersion;
        }
        public int GetApplicationVersion()
        {
            return applicationVersion_;
        }
        public void SetManagementProfile(int managementProfile)
        {
            this.managementProfile_ = managementProfile;
        }
        public int GetManagementProfile()
        {
            return managementProfile_;
        }
        public void SetChannelCountA(int channelCountA)
        {
            this.channelCountA_ = channelCountA;
        }
        public int GetChannelCountA()
        {
            return channelCountA_;
        }
        public void SetChannelCodeA(int channelCodeA)
        {
            this.channelCodeA_ = channelCodeA;
        }
        public int GetChannelCodeA()
        {
            return channelCodeA_;
        }
        public void SetChannelCountB(int channelCountB)
        {
            this.channelCountB_ = channelCountB;
        }
        public int GetChannelCountB()
        {
            return channelCountB_;
        }
        public void SetChannelCodeB(int channelCodeB)
        {
            this.channelCodeB_ = channelCodeB;
        }
        public int GetChannelCodeB()
        {
            return channelCodeB_;
        }
        public void SetChannelCountC(int channelCountC)
        {
            this.channelCountC_ = channelCountC;
        }
        public int GetChannelCountC()
        {
            return channelCountC_;
        }
        public void SetChannelCodeC(int channelCodeC)
        {
            this.channelCodeC_ = channelCodeC;
        }
        public int GetChannelCodeC()
        {
            return channelCodeC_;
        }
        public void SetChannelCountD(int channelCountD)
        {
            this.channelCountD_ = channelCountD;
        }
        public int GetChannelCountD()
        {
            return channelCountD_;
        }
        public void SetChannelCodeD(int channelCodeD)
        {
            this.channelCodeD_ = channelCodeD;
        }
        public int GetChannelCodeD()
        {
            return channelCodeD_;
        }

        /// <summary>
        /// Backing fields for the Get/Set pairs above, each defaulting to 0.
        /// </summary>
        private int manufacturer_, applicationId_, applicationVersion_, managementProfile_;
        private int channelCountA_, channelCodeA_, channelCountB_, channelCodeB_, channelCountC_, channelCodeC_, channelCountD_, channelCodeD_;



        /// <summary>
        /// Override point for subclasses that own resources. Here it does nothing for either value
        /// of disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Calls Dispose(true), then GC.SuppressFinalize so no finalizer runs for this object. The
        /// latter matters only if a derived class declares a finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }


    /// <summary>
    /// Holds an individual address as an int, plus a serial number and a domain address as byte
    /// arrays.
    /// </summary>
    public class DomainAddressProgModeRead_Out : IDisposable
    {
        /// <summary>
        /// The arrays are stored by reference, not copied. Later writes by the caller into those
        /// arrays show up through the getters.
        /// </summary>
        public DomainAddressProgModeRead_Out(int individualAddress, byte[] serialNumber, byte[] domainAddress)
        {
            individualAddress_ = individualAddress;
            serialNumber_ = serialNumber;
            domainAddress_ = domainAddress;
        }
        /// <summary>
        /// Leaves both arrays null, so GetSerialNumber and GetDomainAddress return null until set.
        /// </summary>
        public DomainAddressProgModeRead_Out() { }



        private void dispose()
        {
        }
        public void SetIndividualAddress(int individualAddress)
        {
            this.individualAddress_ = individualAddress;
        }
        public int GetIndividualAddress()
        {
            return individualAddress_;
        }
        public void SetSerialNumber(byte[] serialNumber)
        {
            this.serialNumber_ = serialNumber;
        }
        public byte[] GetSerialNumber()
        {
            // Returns the stored array itself, so writing into the result changes this object's
            // serial number.
            return serialNumber_;
        }
        public void SetDomainAddress(byte[] domainAddress)
        {
            this.domainAddress_ = domainAddress;
        }
        public byte[] GetDomainAddress()
        {
            return domainAddress_;
        }

        /// <summary>
        /// Backing fields, with the int defaulting to 0 and the arrays to null.
        /// </summary>
        private int individualAddress_;
        private byte[] serialNumber_;
        private byte[] domainAddress_;



        /// <summary>
        /// Same empty disposal hook as in DeviceDescriptorType2, available for subclasses to
        /// override.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }


    /// <summary>
    /// Describes one property: its id, its index, whether it can be written, its type, its maximum
    /// element count, and its read and write levels.
    /// </summary>
    public class PropertyDescription : IDisposable
    {
        /// <summary>
        /// Assigns each parameter to its matching field. The six ints are positional, so their
        /// argument order must match this signature.
        /// </summary>
        public PropertyDescription(int propertyId, int propertyIndex, bool writeEnabled, int type, int maxNumberOfElements, int readLevel, int writeLevel)
        {
            propertyId_ = propertyId;
            propertyIndex_ = propertyIndex;
            writeEnabled_ = writeEnabled;
            type_ = type;
            maxNumberOfElements_ = maxNumberOfElements;
            readLevel_ = readLevel;
            writeLevel_ = writeLevel;
        }
        /// <summary>
        /// Leaves writeEnabled false and every int field at 0.
        /// </summary>
        public PropertyDescription() { }



        private void dispose()
        {
        }
        public void SetPropertyId(int propertyId)
        {
            this.propertyId_ = propertyId;
        }
        public int GetPropertyId()
        {
            return propertyId_;
        }
        public void SetPropertyIndex(int propertyIndex)
        {
            this.propertyIndex_ = propertyIndex;
        }
        public int GetPropertyIndex()
        {
            return propertyIndex_;
        }
        public void SetWriteEnabled(bool writeEnabled)
        {
            this.writeEnabled_ = writeEnabled;
        }
        /// <summary>
        /// The boolean getter uses the Is prefix instead of Get.
        /// </summary>
        public bool IsWriteEnabled()
        {
            return writeEnabled_;
        }
        public void SetType(int type)
        {
            this.type_ = type;
        }
        /// <summary>
        /// Has the same signature as Object.GetType and hides it. Through a PropertyDescription
        /// reference it returns the stored int. Through an object reference the runtime Type is
        /// still returned.
        /// </summary>
        public int GetType()
        {
            return type_;
        }
        public void SetMaxNumberOfElements(int maxNumberOfElements)
        {
            this.maxNumberOfElements_ = maxNumberOfElements;
        }
        public int GetMaxNumberOfElements()
        {
            return maxNumberOfElements_;
        }
        public void SetReadLevel(int readLevel)
        {
            this.readLevel_ = readLevel;
        }
        public int GetReadLevel()
        {
            return readLevel_;
        }
        public void SetWriteLevel(int writeLevel)
        {
            this.writeLevel_ = writeLevel;
        }
        public int GetWriteLevel()
        {
            return writeLevel_;
        }

        /// <summary>
        /// Backing fields for the property description, defaulting to 0 and false.
        /// </summary>
        private int propertyId_, propertyIndex_;
        private bool writeEnabled_;
        private int type_, maxNumberOfElements_;
        private int readLevel_, writeLevel_;



        /// <summary>
        /// Empty disposal hook matching the other two classes, open to override by subclasses.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Same Dispose sequence as the other classes: Dispose(true), then suppress finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
