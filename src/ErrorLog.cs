/*
 * Sends error text and exceptions to one shared log, errors.txt, opened in append mode on the
 * first write. Every overload ends in Write(Object), which creates that log lazily.
 */
using System;

namespace VirtualV1
{
    public class ErrorLog
    {
        private ErrorLog() {; /* no instances */ }

        static Log errorLog = null;

        public static void Write(Object message)
        {
            if (errorLog == null)
                errorLog = new Log("errors.txt", true);
            errorLog.Write(message);
        }

        public static void WriteLine(Object message)
        {
            Write(message.ToString() + "\n");
        }

        public static void WriteLine(Exception e,string message)
        {
            // An exception is written as the caller's message, the exception message, then its
            // stack trace on the next line.
            WriteLine(message+": "+e.Message+"\n" + e.StackTrace);
        }

        public static void Write(Exception e, string message)
        {
            Write(message + ": " + e.Message + "\n" + e.StackTrace);
        }

        public static void WriteLine(Exception e)
        {
            WriteLine(e, "Exception");
        }

        public static void Write(Exception e)
        {
            Write(e, "Exception");
        }

        /// <summary>
        /// The static field is not cleared, so writes after Close reach a closed Log, which drops
        /// them.
        /// </summary>
        public static void Close()
        {
            if (errorLog != null)
                errorLog.Close();
        }
    }
}
