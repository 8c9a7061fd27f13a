/*
 * Lists access port events and cEMI message codes, each member pinned to an explicit numeric
 * value.
 */
namespace kdrive.express.bindings
{
    public enum AccessPortEvent
    {
        /// <summary>
        /// No member has value 0, so a default AccessPortEvent matches no name and prints as "0".
        /// </summary>
        BusDisconnected = 7,
        BusConnected = 6,
        Terminated = 5,
        Closed = 4,
        Closing = 3,
        Opened = 2,
        Opening = 1
    }

    public enum CEmiCode
    {
        L_Data_Ind = 41,
        L_Data_Con = 46,
        L_Data_Req = 17
    }
}
