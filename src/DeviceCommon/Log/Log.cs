/*
 * Appends log lines under the application directory through one shared instance. Both public
 * writers stamp each line with HH:mm:ss.fff and hand the lines to Write. Write picks the file
 * "yyyyMMdd_Type.log", or "yyyyMMdd_Type_name.log" when a name is given, for example
 * "…_ERROR_PC.log". It creates the folder and appends inside a lock, so writes from this process
 * don't interleave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceCommon.Log
{
    /// <summary>
    /// 日志：写入程序目录下 Log 文件夹，每天、每个类型和名称一个文件
    /// </summary>
    public class Log
    {
        private static readonly Log ins = new Log();
        private readonly object lockObject = new object();

        public enum LogType
        {
            DEBUG,
            SERVICE,
            ERROR,
            UserLog,
            HandshakeErrorLog,
            ReadmeHandshakeLog
        }

        public static Log GetIns()
        {
            return ins;
        }

        /// <summary>
        /// 写说明日志，每条消息一行
        /// </summary>
        public void WriteReadmeLog(ArrayList messageList, LogType type, string name = "")
        {
            DateTime now = DateTime.Now;
            // One DateTime serves every line and the file name, so a batch shares one timestamp
            // and one day's file.
            Write(now, type, name, messageList.Cast<object>().Select(m => string.Format("{0:HH:mm:ss.fff} {1}", now, m)));
        }

        /// <summary>
        /// 写错误日志：消息和堆栈
        /// </summary>
        public void WriteErrorLog(Exception ex, LogType type, string name = "")
        {
            DateTime now = DateTime.Now;
            // Message and stack trace form one entry, split by a newline.
            Write(now, type, name, new[] { string.Format("{0:HH:mm:ss.fff} {1}{2}{3}", now, ex.Message, Environment.NewLine, ex.StackTrace) });
        }

        private void Write(DateTime now, LogType type, string name, IEnumerable<string> lines)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            string file = string.Format("{0:yyyyMMdd}_{1}{2}.log", now, type, string.IsNullOrEmpty(name) ? "" : "_" + name);
            lock (lockObject)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllLines(Path.Combine(folder, file), lines);
            }
        }
    }
}
