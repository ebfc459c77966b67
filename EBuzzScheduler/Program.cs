/*
 * Runs the scheduler without end: after DataManager is initialized from the settings file and a
 * Logs folder beside the executable, each pass reloads end-of-day timings and processes orders
 * every minute while NextIntervalPeriod is 0.
 */
using System;
using System.IO;
using System.Threading;
using EBuzzSchedulerBL;

namespace EBuzzScheduler
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string strAppPath = AppContext.BaseDirectory;
            DataManager.Initialize(Path.Combine(strAppPath, Constants.C_S_SingleConstring), Path.Combine(strAppPath, "Logs"), true);
            Console.CancelKeyPress += (sender, e) => LogWriter.Close();
            while (true)
            {
                DataManager.GetMarketEODTimings();
                DataManager.ProcessOrders();
                while (DataManager.NextIntervalPeriod == 0)
                {
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                    DataManager.ProcessOrders();
                }
                // Sleeps that many milliseconds, then resets it so the next pass polls again.
                Thread.Sleep(TimeSpan.FromMilliseconds(DataManager.NextIntervalPeriod));
                DataManager.NextIntervalPeriod = 0;
            }
        }
    }
}
