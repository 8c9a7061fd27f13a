/*
 * validate passes a status code to kdriveExpressInterop.ThrowIfNotOk and returns that call's
 * boolean result.
 */
namespace kdrive.express.bindings
{
    public class License
    {
        private static bool validate(int x)
        {
            return kdriveExpressInterop.ThrowIfNotOk(x) ? true : false;
        }
    }
}
