/*
 * Runs order batches for market segments from a schedule table, sharing all state through static
 * fields. Initialize must run first: it opens the logs, decrypts the connection strings and builds
 * both database objects. GetMarketEODTimings loads the day's schedule. Each ProcessOrders call
 * takes the first row's time and collects every segment due then. Once that time has passed, it
 * sends their orders between the databases as XML and drops those rows. An empty table then
 * archives expired orders and sets the delay until the next day.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Net.Mail;
using System.Security.Cryptography;
using System.IO;
using System.Collections;


namespace EBuzzSchedulerBL
{
    public class DataManager
    {
        public static Database dbWebAdmin;
        public static Database dbOdinManager;
        public static String WEBADMIN_CONN_STRING = String.Empty;
        public static String ODIN_CONN_STRING = String.Empty;
        public static String CONFIGPATH = String.Empty;
        /// <summary>
        /// Rows still to run today; each batch's segments are filtered out after its run, and an
        /// empty table, not null, marks the day as finished.
        /// </summary>
        public static DataTable dtMarketEODSchedule = null;
        public static double NextIntervalPeriod = 0;
        public static DateTime ScheduleDate;  
        /// <summary>
        /// Comma-separated ids of the segments in the current batch, such as "1,2"; it feeds both
        /// the order query and the row filter.
        /// </summary>
        public static string strMktSegmentList = string.Empty;

        #region Construction
        public static void Initialize(string strCONFIGPATH, string strLogsPath, bool InfoLogEnabled)
        {
            try
            {                
                CONFIGPATH = strCONFIGPATH;
                // Logging is started before the connection strings are read so that failures while
                // reading them can be logged.
                LogWriter.Initialize(strLogsPath, InfoLogEnabled);
                ReadConnectionStrings();
                dbWebAdmin = DatabaseFactory.CreateDatabase(WEBADMIN_CONN_STRING, true);
                dbOdinManager = DatabaseFactory.CreateDatabase(ODIN_CONN_STRING, true);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorLog("DataManager.cs", "DataManager", "Initialize", ex.Message);
                throw ex;
            }
        }
        #endregion Construction

        private static void ReadConnectionStrings()
        {
            StreamReader srStreamReader = null;
            try
            {
                string lstrFileData = string.Empty;
                Hashtable htConnProperties = new Hashtable();
                srStreamReader = new StreamReader(CONFIGPATH);
                while (!srStreamReader.EndOfStream)
                {
                    lstrFileData = srStreamReader.ReadLine();
                    // Each file line is decrypted on its own, and one decrypted line may hold
                    // several entries separated by newlines.
                    lstrFileData = CommonMethods.DecryptPassword(lstrFileData);
                    if (!String.IsNullOrEmpty(lstrFileData.Trim()))
                    {
                        string[] strArr = lstrFileData.Split('\n');
                        // Each entry is "KEY|value", so "WEBADMIN|Server=a" stores "Server=a"
                        // under WEBADMIN; a repeated key keeps the last value, and an entry
                        // without '|' throws IndexOutOfRangeException.
                        for (int i = 0; i < strArr.Length; i++)
                            htConnProperties[Getvalues(strArr[i])[0]] = Getvalues(strArr[i])[1];
                    }
                }
                // A missing WEBADMIN or ODIN entry gives null and throws here; the same pooling
                // settings are appended to both strings.
                WEBADMIN_CONN_STRING = htConnProperties["WEBADMIN"].ToString() + ";" + "Pooling=true;Max Pool Size=100;Min Pool Size=50";
                ODIN_CONN_STRING = htConnProperties["ODIN"].ToString() + ";" + "Pooling=true;Max Pool Size=100;Min Pool Size=50";
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorLog("DataManager.cs", "DataManager", "ReadConnectionStrings", ex.Message);
                throw;
            }
            finally
            {
                if (srStreamReader != null)
                    srStreamReader.Close();
            }
        }

        private static string[] Getvalues(string strLine)
        {
            return strLine.Split('|');
        }

        #region Main Method
        public static void ProcessOrders()
        {
            FetchOrdersFromDatabase();
        }
        #endregion Main Method

        #region Methods to get Orders and process

        private static void FetchOrdersFromDatabase()
        {
            try
            {
                if (dtMarketEODSchedule != null && dtMarketEODSchedule.Rows.Count > 0)
                {
                    // Only the time of day of the first row matters and dates are ignored: rows
                    // (1, 15:30), (2, 15:30), (5, 16:00) give "1,2".
                    DateTime dtSchedule = Convert.ToDateTime(dtMarketEODSchedule.Rows[0]["dtScheduleTime"]);
                    var data = from dt in dtMarketEODSchedule.AsEnumerable()
                               where ((DateTime)dt["dtScheduleTime"]).TimeOfDay == dtSchedule.TimeOfDay
                               select (long)dt["nMarketSegmentId"];

                    strMktSegmentList = string.Empty;

                    foreach (long nMarketSegmentId in data)
                    {
                        strMktSegmentList = strMktSegmentList + nMarketSegmentId + ",";
                    }

                    if (strMktSegmentList.EndsWith(","))
                    {
                        strMktSegmentList = strMktSegmentList.Substring(0, strMktSegmentList.Length - 1);
                    }

                    ScheduleDate = DateTime.Now.Date;
                    // Before the batch time the call returns without running anything, and a later
                    // call repeats the check.
                    if (DateTime.Now.TimeOfDay < dtSchedule.TimeOfDay)
                        return;
                    else
                        ProcessMarketSegmentSchedule();                    
                }
                // Checked after the batch, so when its segments were the last rows the day is
                // closed in the same call.
                if (dtMarketEODSchedule != null && dtMarketEODSchedule.Rows.Count == 0)
                {
                    DateTime DtCurrentTime = DateTime.Now;
                    LogWriter.WriteInfoLog("Ebuzz Scheduler", "Scheduling of Orders completed for " + DtCurrentTime.ToString("dd/MMM/yyyy"));
                    ArchiveOrdersWithExpiredRecommendations();
                    DateTime dtTempDate = new DateTime(DtCurrentTime.Year, DtCurrentTime.Month, DtCurrentTime.Day, 00, 00, 01);
                    // 00:00:01 plus one day and one second is 00:00:02 tomorrow; at 18:00:00 the
                    // delay is 21,602,000 ms.
                    dtTempDate = dtTempDate.AddDays(1).AddSeconds(1);
                    TimeSpan ts = dtTempDate - DateTime.Now;
                    NextIntervalPeriod = ts.TotalMilliseconds;
                    ScheduleDate = dtTempDate.Date;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so ProcessOrders never throws.
                LogWriter.WriteErrorLog("DataManager.cs", "DataManager", "FetchOrdersFromDatabase", ex.Message);
            }
        }

        public static void ProcessMarketSegmentSchedule()
        {
            if (strMktSegmentList.Trim().Length > 0)
            {
                // If this throws, the filter below is never applied, so these segments stay in the
                // table and are tried again on a later call.
                ProcessOrdersForMarketSegments(strMktSegmentList);
                DataView dv = dtMarketEODSchedule.DefaultView;
                // With "1,2" the filter is "nMarketSegmentId not in (1,2)", and ToTable copies the
                // remaining rows into a new table.
                dv.RowFilter = "nMarketSegmentId not in (" + strMktSegmentList + ")";
                dtMarketEODSchedule = dv.ToTable();                
            }
        }

        private static void ProcessOrdersForMarketSegments(string strMktSegmentList)
        {          
            DataSet dsOrders = dbOdinManager.ExecuteDataSet("stp_MUGetOrdersForMarkets", strMktSegmentList);            
            // These names become the root and row element names in the XML that
            // ProcessRecomendationOrders builds.
            dsOrders.DataSetName = "OrdersFromRecommendations";
            dsOrders.Tables[0].TableName = "OrdersInfo";
            ProcessRecomendationOrders(dsOrders);
        }

        private static void ProcessRecomendationOrders(DataSet dsOrders)
        {
            string strXML = dsOrders.GetXml();
            dbWebAdmin.ExecuteNonQuery("stp_ProcessRecommendationOrders", strXML);
        }
        
        private static void ArchiveOrdersWithExpiredRecommendations()
        {
            dbWebAdmin.ExecuteNonQuery("stp_MUArchiveExpiredRecoomendationOrders");
        }
 
        public static void GetMarketEODTimings()
        {
            try
            {
                // DayOfWeek gives 0 for Sunday through 6 for Saturday; on failure the table keeps
                // its old value, null on the first call, and ProcessOrders then does nothing.
                int iDaysOfWeek = Convert.ToInt32(DateTime.Now.DayOfWeek);
                dtMarketEODSchedule = dbWebAdmin.ExecuteDataSet("stp_MUGetMarketEODScheduleForScheduler", 0, iDaysOfWeek).Tables[0];
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorLog("DataManager.cs", "DataManager", "GetMarketEODTimmings", ex.Message);
            }
        }

        #endregion Methods to get Orders and process

    }
}
