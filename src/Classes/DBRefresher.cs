/*
 * Keeps database connections alive and watches the till and pay-at-table data through one
 * self-rescheduling timer whose tick handler runs a small state machine held in LoopNr. The first
 * tick logs a mode status and the second runs every check, after which ticks come once a minute
 * and a full check runs on every fourth tick. A full check probes the kassa API, the pay-at-table
 * API and the kassa server API, logging results and swallowing exceptions. The pay-at-table check
 * also prunes old .BAK files next to the settings file and makes a new backup and shrink once the
 * newest backup is a day old.
 */
using System;
using System.Linq;
using System.IO;

namespace PayAtTableService.Classes
{
    public class DBRefresher
    {

        /// <summary>
        /// Incomming request
        /// </summary>
        public bool InCommingRequest
        {
            set
            {
                // Turning the timer off and on again restarts its interval, and resetting LoopNr
                // to 2 restarts the four-tick wait, so each incoming request pushes the next full
                // refresh about four minutes away.
                timer.Enabled = false;
                LoopNr = 2;
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Count Extra Ticks Before Refresh
        /// </summary>
        int LoopNr
        {
            // Holds the tick state: 0 and 1 are start-up steps, 2 to 5 count minutes between
            // refreshes, and larger values are sent back to 2 on the next tick.
            get;
            set;
        } 

        /// <summary>
        /// Written by CreateBackup through its out parameter; while it stays MinValue,
        /// CheckLastBackupAndDeleteOldBackupFiles asks for a backup whatever the file dates say.
        /// </summary>
        DateTime lastbackup = DateTime.MinValue;

        /// <summary>
        /// The timer
        /// </summary>
        System.Timers.Timer timer;

        /// <summary>
        /// Constructor
        /// </summary>
        public DBRefresher()
        {
            LoopNr = 0;
            // The short 100 ms first interval makes the two start-up steps run almost at once; the
            // 60000 ms interval is set only after the first refresh.
            timer = new System.Timers.Timer(100);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            timer.Enabled = true;
        }

        /// <summary>
        /// On Timer
        /// </summary>
        /// <param name="source">Object</param>
        /// <param name="e">ElapsedEventArgs</param>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // The timer stays off while a tick's work runs, so a slow database call cannot overlap
            // the next tick; it is switched back on at the end.
            timer.Enabled = false;

            if (LoopNr == 0)
            {
                LogCleanCashStatus();
                LoopNr = 1;
            }
            else if (LoopNr == 1)
            {
                // From here the cycle is 2→3→4→5 and then a refresh that sets 2 again, so with
                // 60000 ms ticks a refresh runs every four minutes.
                RefreshDBConnection();
                timer.Interval = 60000;
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Press any Key to stop program...");
                }
                LoopNr = 2;
            }
            else if (LoopNr < 5)
            {
                if (Environment.UserInteractive)
                {
                    Console.WriteLine(string.Format("{1} Wait For Work raised at {0} ", e.SignalTime, LoopNr));
                    Console.WriteLine("Press any Key to stop program...");
                }
                LoopNr = LoopNr + 1;
            }
            else if (LoopNr == 5)
            {
                if (Environment.UserInteractive)
                {
                    Console.WriteLine(string.Format("RefreshDBConnection {0} Wait For Work raised at {1} ", LoopNr, e.SignalTime));
                    Console.WriteLine("Press any Key to stop program...");
                }
                RefreshDBConnection();
                timer.Interval = 60000;
                LoopNr = 2;
            }
            else if (LoopNr == 10)
            {
                CheckPayAtTableAPI();
            }
            else
            {
                // Any value above 5 other than 10 falls here and rejoins the wait cycle.
                LoopNr = 2;
            }
            timer.Enabled = true;

        }

        /// <summary>
        /// Refresh DB
        /// </summary>
        private void RefreshDBConnection()
        {
            // Each check loads settings and builds its own API object, and catches its own
            // exceptions, so one failing service does not stop the following checks.
            Handlers.LogHandler.LogInfo("Refresh DB Connection");
            CheckKassaAPI();
            CheckPayAtTableAPI();
            CheckExtendedKassaServerAPI();
        }

        private void LogCleanCashStatus()
        {
            Handlers.LogHandler.LogStatus("Mode Norway ");
        }


        private void CheckExtendedKassaServerAPI()
        {
            try
            {
                var settings = Handlers.SettingsHandler.LoadSettings();
                var kAPI = new PcKassaServerApi.PcKassaServerApi(
                    settings.PcKassaPath,
                    settings.DatabaseServer,
                    settings.Catalog, settings.KassaPassword,
                    settings.CleancashPort,
                    settings.KassaUser
                    );
                // The result is discarded; the call only proves that the server database answers,
                // and a failure is logged as a warning with just the message.
                kAPI.GetMomsLand();
            }
            catch (Exception e)
            {
                Handlers.LogHandler.LogWarning(string.Format("KassaServerApi Exception {0} ", e.Message));
            }
        }

        /// <summary>
        /// Check Kassa API
        /// </summary>
        private void CheckKassaAPI()
        {
            try
            {
                var settings = Handlers.SettingsHandler.LoadSettings();
                var kAPI = new PCKassaAPI.PCKassaAPI(settings.PcKassaPath, PCKassaAPI.DbConnectionType.DataBaseSerwer);

                // A null or empty list is logged the same way as "No Parked Reciepts"; failures
                // here also log the full exception through LogError.
                var pReciepts = kAPI.GetParkedReciepts(1);
                if (pReciepts == null || pReciepts.Any() == false)
                {
                    Handlers.LogHandler.LogStatus(string.Format("No Parked Reciepts"));
                }
                else
                {
                    Handlers.LogHandler.LogStatus(string.Format("{0} Parked Reciepts", pReciepts.Count));
                }
            }
            catch (Exception e)
            {
                Handlers.LogHandler.LogWarning(string.Format("KassaAPI Exception {0} ", e.Message));
                Handlers.LogHandler.LogError(e);
            }

        }

        /// <summary>
        /// Check PAT API
        /// </summary>
        private void CheckPayAtTableAPI()
        {
            try
            {
                var settings = Handlers.SettingsHandler.LoadSettings();
                var payAtTableApi = new PayAtTableApi.PayAtTableApi(
                    settings.LocalDatabaseServer,
                    settings.LocalCatalog,
                    settings.PayAtTablePsw,
                    settings.KassaUser);

                var openReciepts = payAtTableApi.GetAllOpenReciepts();
                if (openReciepts == null || openReciepts.Any() == false)
                {
                    Handlers.LogHandler.LogStatus(string.Format("No Parked Reciepts In Process"));
                }
                else
                {

                    string sTxt = "";
                    int nInPayment = 0;
                    // A receipt can add both a locked line and a payment count; the warning line
                    // is appended only when at least one has a LastTransaction.
                    foreach (var r in openReciepts)
                    {
                        if (r.Locked == true)
                        {
                            sTxt += "\nNOTA " + r.LopNr.ToString() + " Is Locked By " + r.InfoUpdatesBy;
                        }
                        if (r.LastTransaction != null)
                        {
                            nInPayment++;
                        }
                    }

                    if (nInPayment > 0)
                    {
                        sTxt += string.Format("\n*** Warning {0} Parked Reciepts has payment in progress ", nInPayment);
                    }
                    Handlers.LogHandler.LogStatus(string.Format("{0} Parked Reciepts In Process {1}", openReciepts.Count, sTxt));
                }


                if (Environment.UserInteractive)
                {
                    Console.WriteLine(string.Format("CHECK BACKUP {0} ", settings.LocalCatalog ));
                    Console.WriteLine("Press any Key to stop program...");
                }

                // Backups live in the settings file's folder, with a trailing backslash added so
                // the API can join a file name to it.
                var sPath = Path.GetDirectoryName(Handlers.SettingsHandler.FullPathToSettings) + @"\";
                if (CheckLastBackupAndDeleteOldBackupFiles(sPath))
                {
                    // CreateBackup runs only when the age check allows it, stores its time into
                    // lastbackup, and is followed by a database shrink whose result is logged.
                    Handlers.LogHandler.LogStatus(string.Format("CHECK BACKUP {0} - {1} ", settings.LocalCatalog,
                      payAtTableApi.CreateBackup(sPath,out lastbackup )));
                    Handlers.LogHandler.LogStatus(string.Format("{0} ",  payAtTableApi.ExecuteShrinkDB())); 
                }
  

            }
            catch (Exception e)
            {
                Handlers.LogHandler.LogWarning(string.Format("PayAtTableApi Exception {0} ", e.Message));
            }

        }


        private bool CheckLastBackupAndDeleteOldBackupFiles(string sPath)
        {
            var dNow = DateTime.Now;
            var newestBackup = DateTime.MinValue;
            Handlers.LogHandler.StartLogSection(string.Format("Check Backupfiles {0} ", dNow.ToString("yyMMdd HH:mm")));
            var sTxt = sPath;
            try
            {
                // Files are sorted by full path in descending order, not by date, so which files
                // count as the three newest depends on their names.
                var files = Directory.GetFiles(sPath, "*.BAK", SearchOption.AllDirectories).OrderByDescending(x => x).ToList();
                sTxt += string.Format("  \n {0} files found.", files.Count().ToString());

                int c = 0;
                foreach (string f in files)
                {
                    c++;
                    // The search pattern may match names in any letter case, but this check is
                    // case-sensitive, so files ending in lower-case .bak are reported and never
                    // deleted or counted as backups.
                    if (Path.GetExtension(f) != ".BAK")
                    {
                        sTxt += string.Format("  \n *** found file with wrong extension *** {0}", Path.GetFileName(f));
                        continue;
                    }

                    // newestBackup takes the latest write time of every .BAK file, including files
                    // deleted later in this loop.
                    var date = Directory.GetLastWriteTime(f);
                    if (date > newestBackup)
                    {
                        newestBackup = date;
                    }

                    var DaysAge = (DateTime.Now - date).TotalDays;
                    sTxt += string.Format("  \n {0}  -  age {1} Days", Path.GetFileNameWithoutExtension(f), DaysAge.ToString("0."));
                    // c counts every file, skipped ones too; with five files, the fourth and fifth
                    // in sort order are deleted if they are at least two days old, and the first
                    // three are always kept.
                    if (c > 3 && files.Count() > 2 && DaysAge >= 2)
                    {
                        sTxt += string.Format("\t -- DELETE -- {0}", f);
                        try
                        {
                            if (File.Exists(f))
                            {
                                File.Delete(f);
                            } 
                        }
                        catch (Exception exx)
                        {
                            // A failed delete is noted in the log text and the loop goes on with
                            // the next file.
                            sTxt += " *** Exception: " + exx.Message;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException uEx)
            {
                sTxt = sTxt + " \n *** The caller does not have the required permission Exception: " + uEx.Message;
            }
            catch (PathTooLongException pEx)
            {
                sTxt = sTxt + " \n *** PathTooLongException: " + pEx.Message;
            }
            catch (Exception ex)
            {
                sTxt = sTxt + " \n *** Exception: " + ex.Message;
            }

            // With no backup file found, the newest backup is treated as 25 hours old, so the
            // 24-hour test below passes and a backup is requested.
            if (newestBackup == DateTime.MinValue)
            {
                newestBackup = dNow.AddHours(-25);
            }

            var Diff = dNow.Subtract(newestBackup);
            sTxt += string.Format("\n LastBackup {0} - {1} Hours ", newestBackup.ToString("yyMMdd HH:mm"), Diff.TotalHours.ToString("####."));

            Handlers.LogHandler.LogStatus(sTxt);
            Handlers.LogHandler.EndLogSection("");

            // Until a backup has been made in this process, the answer is always true, even when a
            // recent .BAK file exists on disk.
            if (lastbackup == DateTime.MinValue)
            {
                return true;
            }

            // Example: newest file written 30 hours ago gives 30 ≥ 24, so true; one written 10
            // hours ago gives false.
            return (Diff.TotalHours >= 24);
        }


        private void LockCheckPayAtTableAPI()
        {
            try
            {
                var settings = Handlers.SettingsHandler.LoadSettings();
                var payAtTableApi = new PayAtTableApi.PayAtTableApi(
                    settings.LocalDatabaseServer,
                    settings.LocalCatalog,
                    settings.PayAtTablePsw,
                    settings.KassaUser);

                // Reports only the count of locked parked receipts and logs exceptions as a
                // warning with the message alone.
                var pReciepts = payAtTableApi.GetLockedParkedReciepts();
                if (pReciepts == null || pReciepts.Any() == false)
                {
                    Handlers.LogHandler.LogStatus(string.Format("No Locked Parked Reciepts"));
                }
                else
                {
                    Handlers.LogHandler.LogStatus(string.Format("{0} Locked Parked Reciepts", pReciepts.Count));
                }
            }
            catch (Exception e)
            {
                Handlers.LogHandler.LogWarning(string.Format("PayAtTableApi Exception {0} ", e.Message));
            }

        }

    }
}
