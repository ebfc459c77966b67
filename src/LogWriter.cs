/*
 * Writes error lines, and info lines when enabled, as CSV rows to files named by the minute they
 * were opened, flushing after each line and locking around each write. Initialize must run first.
 * Until it does, or if opening a file fails, the writers stay null. Every method swallows its
 * exceptions, so a write then silently does nothing. Close ends the files.
 */
using System;
using System.Linq;
using System.IO;

namespace EBuzzSchedulerBL
{
    public class LogWriter
    {
        private static StreamWriter swErrorLog = null;
        private static StreamWriter swInfoLog = null;
        private static object oSynLockError = new object();
        private static object oSynLockInfo = new object();
        /// <summary>
        /// Decides both whether the info file is opened and whether info lines are written.
        /// </summary>
        private static bool bInfoLogsEnabled = false;

        public static void Initialize(string strFolderPath, bool bInfoLogs)
        {
            try
            {
                bInfoLogsEnabled = bInfoLogs;
                if (!Directory.Exists(strFolderPath))
                {
                    Directory.CreateDirectory(strFolderPath);
                }

                if (!strFolderPath.EndsWith(Path.DirectorySeparatorChar))
                {
                    strFolderPath += Path.DirectorySeparatorChar;
                }

                // The name carries the time only down to the minute, so a restart within the same
                // minute appends to the same file and writes the header row again.
                string strFullFileName = strFolderPath + "Error" + DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + ".csv";
                FileStream fs = new FileStream(strFullFileName, FileMode.Append);
                swErrorLog = new StreamWriter(fs);
                swErrorLog.WriteLine("DateTime,File,Class,Method,Message");
                swErrorLog.Flush();

                if (bInfoLogsEnabled)
                {
                    string strFullInfoFileName = strFolderPath + "Info" + DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + ".csv";
                    FileStream fsInfo = new FileStream(strFullInfoFileName, FileMode.Append);
                    swInfoLog = new StreamWriter(fsInfo);
                    swInfoLog.WriteLine("DateTime,Title,Message");
                    swInfoLog.Flush();
                }
            }
            catch
            {
            }
        }

        public static void WriteErrorLog(string strFileName, string strClassName, string strMethodName, string strMessage)
        {
            try
            {
                lock (oSynLockError)
                {
                    // A message containing a comma is wrapped in quotes so the row keeps its five
                    // columns; the other fields are written as given.
                    if (strMessage.IndexOf(',') > -1)
                    {
                        strMessage = "\"" + strMessage + "\"";
                    }
                    // Only the time of day is written, because the file name carries the date.
                    swErrorLog.WriteLine(DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + "," + strFileName + "," + strClassName + "," + strMethodName + "," + strMessage);
                    swErrorLog.Flush();
                }
            }
            catch
            {
            }
        }

        public static void WriteInfoLog(string strTitle, string strMessage)
        {
            try
            {
                if (bInfoLogsEnabled)
                {
                    // Takes the same lock as error writes, so info and error lines are never
                    // written at the same time.
                    lock (oSynLockError)
                    {
                        swInfoLog.WriteLine(DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + ":" + DateTime.Now.Millisecond.ToString("000") + "," + strTitle + "," + strMessage);
                        swInfoLog.Flush();
                    }
                }
            }
            catch
            {
            }
        }

        public static void Close()
        {
            try
            {
                if (swErrorLog != null)
                    swErrorLog.Close();
                // Close leaves the fields set, so a write after Close hits a closed writer and its
                // exception is swallowed.
                if (bInfoLogsEnabled && swInfoLog != null)
                    swInfoLog.Close();
            }
            catch
            {
            }
        }
    }
}
