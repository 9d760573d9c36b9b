/*
 * Writes a UTF-8 text log through one shared private Logger behind a static facade. EnableLogging
 * must run first; before it and after DisableLogging, each facade call checks for a null logger
 * and drops the message. Init appends to a fixed-name file in the given folder, then writes a
 * start banner and a block of header lines. The level methods put a label in front of the format,
 * and String.Format fills in the arguments before the line is written.
 */
using System;
using System.IO;
using System.Text;

namespace IxviNia
{
    enum LogMsgType
    {
        Error, Information, Warning, General, Unknown
    }

    class LoggingSystem
    {
        private class Logger
        {
            /// <summary>
            /// Built from two platform newlines and used to set off each appended session and each
            /// message that asks for extra spacing.
            /// </summary>
            static string s_DoubleNewLine = String.Concat(Environment.NewLine, Environment.NewLine);
            private StreamWriter fLog;

            private void LogGeneralInformation()
            {

                fLog.Write(s_DoubleNewLine);

                // Parcacigin unit adi
                fLog.WriteLine("경고 : Birimin Adı");
                // Parcacigin cozumleme tipi
                fLog.WriteLine("경고 : Ayrıştırmanın Tipi");
                // Parcacigin numaralandirmasi
                fLog.WriteLine("경고 : Sayılandırma");
                fLog.WriteLine("");
            }

            public void Init(string path)
            {
                string logFile = Path.Combine(path, "ELVITRO_Yukleyici_detaylı_Log.txt");

                // Append mode keeps entries from earlier runs, so the same file grows across
                // sessions.
                fLog = new StreamWriter(logFile, true, Encoding.UTF8);
                // Each write reaches the file at once, so lines are kept even if Close is never
                // called.
                fLog.AutoFlush = true;

                fLog.Write(s_DoubleNewLine);

                fLog.WriteLine("—İşlem Başladı— ");
                LogGeneralInformation();
            }

            public void LogWarningMessage(string format, params string[] s)
            {
                // The label is joined before formatting, so placeholders still index into s. For
                // example, ("{0} missing", "a.dat") writes "Uyarı : a.dat missing".
                LogMessage("Uyarı : " + format, s);
            }

            public void LogWarningMessage(string s)
            {
                // The text goes in as an argument, not as the format, so braces in s are written
                // as they are instead of raising FormatException.
                LogMessage("Uyarı : {0}", s);
            }

            public void LogErrorMessage(string format, params string[] s)
            {
                LogMessage("Hata : " + format, s);
            }

            public void LogErrorMessage(string s)
            {
                LogMessage("Hata : {0}", s);
            }

            public void LogInformationMessage(string format, params string[] s)
            {
                LogMessage("Bilgi : " + format, s);
            }

            public void LogInformationMessage(string s)
            {
                LogMessage("Bilgi : {0}", s);
            }

            public void LogMessage(string format, params string[] s)
            {
                // String.Format throws FormatException when format names an index beyond the
                // number of entries in s.
                LogMessage(String.Format(format, s));
            }

            public void LogMessage(string s)
            {
                LogMessage(s, false);
            }

            public void LogMessage(string s, bool doDoubleNL)
            {
                if (doDoubleNL)
                    fLog.Write(s_DoubleNewLine);
                fLog.WriteLine(s);
            }

            public void Close()
            {
                // fLog is still null if the StreamWriter constructor threw, so this check lets a
                // failed Init be closed.
                if (fLog != null)
                    fLog.Close();
            }
        }

        private static Logger s_Logger;

        /// <summary>
        /// A second call is ignored while a logger exists, so its path is never used. If Init
        /// throws, for example because the folder is missing, the logger is discarded and logging
        /// stays off.
        /// </summary>
        public static void EnableLogging(string path)
        {
            if (s_Logger == null)
            {
                s_Logger = new Logger();

                try
                {
                    s_Logger.Init(path);
                }
                catch
                {
                    s_Logger.Close();
                    s_Logger = null;
                }
            }
        }
        /// <summary>
        /// Clearing s_Logger lets a later EnableLogging open a fresh logger.
        /// </summary>
        public static void DisableLogging()
        {
            if (s_Logger != null)
            {
                s_Logger.Close();
            }

            s_Logger = null;
        }




        /// <summary>
        /// Each facade method forwards only when a logger exists and otherwise does nothing.
        /// </summary>
        public static void LogWarningMessage(string format, params string[] s)
        {
            if (s_Logger != null)
            {
                s_Logger.LogWarningMessage(format, s);
            }
        }

        public static void LogErrorMessage(string format, params string[] s)
        {
            if (s_Logger != null)
            {
                s_Logger.LogErrorMessage(format, s);
            }
        }

        public static void LogInformationMessage(string format, params string[] s)
        {
            if (s_Logger != null)
            {
                s_Logger.LogInformationMessage(format, s);
            }
        }


        public static void LogMessage(string format, params string[] s)
        {
            if (s_Logger != null)
            {
                s_Logger.LogMessage(format, s);
            }
        }

        public static void LogMessage(string s, bool doDoubleNL)
        {
            if (s_Logger != null)
            {
                s_Logger.LogMessage(s, doDoubleNL);
            }
        }

        public static void LogMessage(string s)
        {
            if (s_Logger != null)
            {
                s_Logger.LogMessage(s);
            }
        }
    }
}
