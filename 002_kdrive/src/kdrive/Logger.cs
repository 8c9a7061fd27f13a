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
    }
}
