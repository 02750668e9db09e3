namespace TALDEZA.LanteTro
{
    public interface ILogger
    {
        /// <summary>
        /// Log to info log using string.Format()
        /// </summary>
        /// <param name="msg"></param>
        void Info(string msg);
        /// <summary>
        /// Extra arguments fill {0}, {1} and {2} of msg in the string.Format style described above.
        /// </summary>
        void Info(string msg, object o1);
        void Info(string msg, object o1, object o2);
        void Info(string msg, object o1, object o2, object o3);

        /// <summary>
        /// Log an error to the application error logger
        /// </summary>
        /// <param name="msg">A string, formatted for string.format()</param>
        void Error(string msg);
        /// <summary>
        /// Arguments fill the placeholders of msg the same way as for Info.
        /// </summary>
        void Error(string msg, object o1);
        void Error(string msg, object o1, object o2);
        void Error(string msg, object o1, object o2, object o3);
    }
}
