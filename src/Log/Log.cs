/*
 * A static, process-wide file log. Callers set path and UseLog, and each Write opens the file in
 * append mode, writes, and closes it, so earlier entries stay on disk if the process stops. Write
 * errors, including an unset path, are caught and dropped.
 */
using System;
using System.IO;

namespace Log
{

    public class Log
    {
        private static bool _started = false;
        /// <summary>
        /// Logging is on by default, so a write happens whenever path has been set.
        /// </summary>
        private static bool _useLog = true;

        public static string path { get; set; }

        /// <summary>
        /// The private constructor prevents instances; all state and members are static.
        /// </summary>
        private Log()
        {
        }

        public static bool UseLog
        {
            get { return _useLog; }
            set { _useLog = value; }
        }

        public static void Write(string str)
        {
            if (_useLog)
            {
                try
                {
                    // Every write turns ".exe" in the path into ".log", so a path set to
                    // "setup.exe" logs to "setup.log".
                    path = path.Replace(".exe", ".log");
                    using (StreamWriter sw = new StreamWriter(path, true))
                    {
                        // The session header is written once per process, before the first entry
                        // that is written.
                        if (!_started)
                        {
                            sw.Write(String.Format("----- Session Start - {0} -----\r\n", DateTime.Now.ToString()));
                        }
                        sw.Write(str);
                    }
                    _started = true;
                }
                catch { }
            }
        }

        public static void WriteLine(string str)
        {
            if (_useLog)
            {
                // Adds CRLF, so each call writes one line.
                Write(String.Format("{0}\r\n", str));
            }
        }
    }
}
