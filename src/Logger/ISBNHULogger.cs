using System;

namespace MelsaVex.Helper.Logger
{
    public enum ISBNHULogLevel
    {
        Error,
        Warning,
        Information
    }

    /// <summary>
    /// One logger shared by the library; each entry is one line on standard error.
    /// </summary>
    public class ISBNHULogger
    {
        private static ISBNHULogger m_insLogger = new ISBNHULogger();

        public static ISBNHULogger GetLogger()
        {
            return m_insLogger;
        }

        public void Log(ISBNHULogLevel eLevel, string strSource, string strFormat, params object[] args)
        {
            string strMsg = string.Format(strFormat, args);
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, eLevel, strSource, strMsg);
        }
    }
}
