/*
 * Holds datapoint helpers. Encode_DPT1 turns a boolean into byte 1 for true and byte 0 for false.
 */
namespace kdrive.express.bindings
{
    public class Datapoint
    {
        public enum Bits
        {
            DPT3 = 4,
            DPT2 = 2,
            DPT1 = 1
        }
        static int errorMessageLength = 128;


        public static byte Encode_DPT1(bool value)
        {
            return (byte)(value == true ? 1 : 0);
        }

   }
}
