/*
 * Static logger that appends timestamped lines to a text file. Trace, Info, Warn and Error pass a
 * level to Write, which puts a tag such as "[Info]" before the format string through AddLevel. On
 * the first write, when LogFilePath is still empty, Write sets it to a file under a RunLog folder
 * beside the executable. It then formats the arguments, adds the local time and a final period,
 * and appends the line to the file. Any exception is caught and printed to the console, so a
 * logging failure does not reach the caller.
 */
using System;
using System.IO;


namespace NSRunLog
{
    /// <summary>
    /// log level.
    /// </summary>
    enum LogLevel
    {
        None = 0,      
        Trace = 1,      
        Info = 2,       
        Warn = 3,        
        Error = 4    
    };
    class RunLog
    {

        /// <summary>
        /// Empty means not yet resolved. A path assigned before the first write is used as it is
        /// and is not replaced.
        /// </summary>
        public static string LogFilePath = String.Empty;
        public static void Trace(string format, params object[] args)
        {
            Write(LogLevel.Trace, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write(LogLevel.Info, format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write(LogLevel.Warn, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(LogLevel.Error, format, args);
        }

        /// <summary>
        /// Gives the log the executable's full file name plus ".log".
        /// </summary>
        private static void GetLogFilePath()
        {
            System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            LogFilePath = currentProcess.MainModule.FileName;
            string dir = System.IO.Path.GetDirectoryName(LogFilePath);
            string fileName = System.IO.Path.GetFileName(LogFilePath);
            // For C:\App\tool.exe this yields C:\App\RunLog\tool.exe.log. The RunLog folder is not
            // created here, so it must already exist, or AppendText throws and the write ends in
            // the catch.
            LogFilePath = dir + @"\RunLog\" + fileName + ".log";
        }

        /// <summary>
        /// Same steps as the level overload below, but the line gets no level tag.
        /// </summary>
        private static void Write(string format, params object[] args)
        {
            try
            {
                if (LogFilePath == String.Empty)
                {
                    GetLogFilePath();
                }
                
                string str = String.Format(format, args);
                string logStr = String.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}.", System.DateTime.Now, str);

                // The file is opened and closed on each call, so nothing stays locked between
                // writes, at the cost of one open per line. It is opened only once the line is
                // formatted, so a format error leaves no handle open.
                StreamWriter writer = File.AppendText(LogFilePath);
                writer.WriteLine(logStr);
                writer.Close();
            }
            catch (Exception ex)  
            {
                // A bad format string, a missing folder or a locked file all end here. The line is
                // lost and only the message is printed.
                System.Console.WriteLine("RunLog.Write exception: {0}", ex.Message);
            }
        }

        private static void Write(LogLevel level, string format, params object[] args)
        {
            try
            {
                // AddLevel's default branch would still put a lone space before the text, so None
                // skips it to leave the line untouched.
                if (level != LogLevel.None)  
                {
                    AddLevel(level, ref format);
                }

                if (LogFilePath == String.Empty)
                {
                    GetLogFilePath();
                }
                
                string str = String.Format(format, args);
                // Example: Warn("port {0}", 80) writes "[local time] [Warn] port 80." with the
                // time as yyyy-MM-dd HH:mm:ss.
                string logStr = String.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}.", System.DateTime.Now, str);

                StreamWriter writer = File.AppendText(LogFilePath);
                writer.WriteLine(logStr);
                writer.Close();
            }
            catch (Exception ex)  
            {
                System.Console.WriteLine("RunLog.Write exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// add level to log string.
        /// </summary>
        /// <param name="level">log level</param>
        /// <param name="format">log string</param>
        private static void AddLevel(LogLevel level, ref string format)
        {
            // Stays empty for a level without a case, so only a space is added in front.
            string levelStr = string.Empty;

            switch (level)
            {
                case LogLevel.Trace:
                    levelStr = "[Trace]";
                    break;
                case LogLevel.Info:                       
                    levelStr = "[Info]";
                    break;
                case LogLevel.Warn:                       
                    levelStr = "[Warn]";
                    break;
                case LogLevel.Error:
                    levelStr = "[Error]";
                    break;
                default:
                    break;
            }
            format = levelStr + " " + format;
        }

    }
}
