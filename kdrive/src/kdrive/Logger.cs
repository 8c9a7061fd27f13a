/*
 * Writes log messages to standard output, each prefixed with its severity level in square
 * brackets.
 */
namespace kdrive
{
    public class Logger
    {
        public enum Level
        {
            None,
            Fatal,
            Critical,
            Error,
            Warning,
            Notice,
            Information,
            Debug,
            Trace
        }

        public static void Log(Level level, string message)
        {
            // The enum's ToString gives its name, so Log(Level.Error, "x") prints "[Error] x". No
            // level is filtered out.
            System.Console.WriteLine("[" + level + "] " + message);
        }
    }
}
