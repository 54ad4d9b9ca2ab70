using System;
using System.IO;

namespace FlashTBT_100
{
    /// <summary>
    /// The event log: one line a call, a time stamp, the log's name and the message.
    /// </summary>
    public class LogFile
    {
        public string mLogFile = "";

        private readonly string name;

        public LogFile(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// bNewFile starts the file anew with this line; otherwise the line is appended.
        /// </summary>
        public void wrLog(string msg, bool bNewFile)
        {
            string line = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " [" + name + "] " + msg + Environment.NewLine;
            if (bNewFile)
                File.WriteAllText(mLogFile, line);
            else
                File.AppendAllText(mLogFile, line);
        }
    }
}
