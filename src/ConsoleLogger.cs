/*
 * Implements ILogger by writing every message, informational or error, to standard output through
 * Console.WriteLine. Up to three arguments are passed on for composite formatting, so messages use
 * {0}, {1} and {2} placeholders.
 */
namespace TALDEZA.LanteTro
{
    public class ConsoleLogger : ILogger
    {
        public void Info(string msg)
        {
            System.Console.WriteLine(msg);
        }

        public void Info(string msg, object o1)
        {
            System.Console.WriteLine(msg, o1);
        }

        public void Info(string msg, object o1, object o2)
        {
            System.Console.WriteLine(msg, o1, o2);
        }

        public void Info(string msg, object o1, object o2, object o3)
        {
            System.Console.WriteLine(msg, o1, o2, o3);
        }

        /// <summary>
        /// Errors are not kept apart from info output: both go to the same stream with no prefix or
        /// level marker.
        /// </summary>
        public void Error(string msg)
        {
            System.Console.WriteLine(msg);
        }

        public void Error(string msg, object o1)
        {
            System.Console.WriteLine(msg, o1);
        }

        public void Error(string msg, object o1, object o2)
        {
            System.Console.WriteLine(msg, o1, o2);
        }

        public void Error(string msg, object o1, object o2, object o3)
        {
            System.Console.WriteLine(msg, o1, o2, o3);
        }
    }
}
