/*
 * An ILogger that discards every message and argument, for use where logging output is not wanted.
 */
namespace TALDEZA.LanteTro
{
    internal class NullLogger : ILogger
    {
        /// <summary>
        /// Each overload is empty, so no formatting work is done.
        /// </summary>
        public void Info(string msg)
        {
        }

        public void Info(string msg, object o1)
        {
        }

        public void Info(string msg, object o1, object o2)
        {
        }

        public void Info(string msg, object o1, object o2, object o3)
        {
        }

        public void Error(string msg)
        {
        }

        public void Error(string msg, object o1)
        {
        }

        public void Error(string msg, object o1, object o2)
        {
        }

        public void Error(string msg, object o1, object o2, object o3)
        {
        }
    }
}
