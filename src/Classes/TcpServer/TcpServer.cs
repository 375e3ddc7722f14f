/*
 * Loads the settings, clears legacy values (passwords equal to the default internal password, a
 * null tip pay method) and saves them once if anything changed. StartServer then logs version and
 * configuration details and warns when the short date format is not year-month-day. It then polls
 * a TcpListener, passing each accepted client to a new TcpHandler while flagging the DBRefresher.
 * StartServer blocks its caller until ServerIsRunning becomes false.
 */
using PayAtTableService.Handlers;
using PayAtTableService.Models;
using PayAtTableService.Resources;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace PayAtTableService.Classes.TcpServer
{
    public class TcpServer
    {
        readonly Settings settings;
        DBRefresher refresher;

        public TcpServer()
        {
            settings = SettingsHandler.LoadSettings();
            // Collects whether any of the checks below altered the settings, so they are written
            // back only once.
            bool settingsChanged = false;
            // Hantera gammal installation
            if(settings.LocalPassword == settings.DefaultInternalPsw)
            {
                settings.LocalPassword = "";
                settingsChanged = true;
            }
            if(settings.Password == settings.DefaultInternalPsw)
            {
                settings.Password = "";
                settingsChanged = true;
            }
            if(settings.DepartmentPayMethodForTip == null)
            {
                settings.DepartmentPayMethodForTip = "";
                settingsChanged = true;
            }
            if (settingsChanged)
            {
                // Whenever a migration happened, logging is also turned off in the saved settings.
                settings.LoggingEnabled = false;
                SettingsHandler.SaveSettings(settings);
            }
            refresher = new DBRefresher();
            ServerIsRunning = false;
        }

        public bool ServerIsRunning { get; set; }

        public void StartServer()
        {
            // Setting this to false ends the accept loop at its next check, after which the
            // listener is stopped.
            ServerIsRunning = true;
            string msg = $"--- Server Started ver {Assembly.GetExecutingAssembly().GetName().Version}";
            msg += "\n---  AssemblyConfiguration  NO FISKAL version Norway";
            msg += $"\n--- {typeof(PcKassaServerApi.PcKassaServerApi).Assembly.GetName().Name} Version {typeof(PcKassaServerApi.PcKassaServerApi).Assembly.GetName().Version} ";
            msg += $"\n--- {typeof(PayAtTableApi.PayAtTableApi).Assembly.GetName().Name} Version {typeof(PayAtTableApi.PayAtTableApi).Assembly.GetName().Version} ";
            msg += $"\n--- {typeof(PCKassaAPI.PCKassaAPI).Assembly.GetName().Name} Version {typeof(PCKassaAPI.PCKassaAPI).Assembly.GetName().Version} ";
            msg += $"\n--- Date Format > {DateTime.Now.ToShortDateString()} < ";
            msg += $"\n--- IpAddress {settings.IpAddress}:{settings.Port}";
            if (settings.UseCardTerminalId)
            {
                msg += $"\n--- POS base {settings.TerminalId} --- POS according to card terminal ";
            }
            else
            {
                msg += $"\n--- POS {settings.TerminalId}";
            }
            msg += $"\n--- Language {settings.Language} => {PayAtTableStrings.Reciept_NotValidAsReciept} ";
            LogHandler.LogStatus(msg);
            DateTime d = DateTime.Now.Date;
            // Example: a culture writing short dates as day.month.year yields a string that
            // differs from the year-month-day form, so the error is logged; startup still
            // continues.
            if (d.ToShortDateString() != d.ToString("yyyy-MM-dd"))
            {
                LogHandler.LogError($"*** Kontrollera nationella inställningar ***\n datum formatet: {d.ToShortDateString()}<>{d.ToString("yyyy-MM-dd")} ");
            }

            //Setting up server/port/connect etc
            // Start a socket listening for incomming connections
            IPAddress ipAdress = IPAddress.Parse(settings.IpAddress);
            // IPAddress.Parse throws on a malformed address before anything is bound.
            TcpListener server = new TcpListener(ipAdress, settings.Port);
            server.Start();
            while (ServerIsRunning)
            {
                // Pending does not block, so the loop can still see ServerIsRunning change; when
                // nothing is waiting it sleeps 600 ms.
                if (server.Pending())
                {
                    //Accept incomming connection
                    refresher.InCommingRequest = true;
                    LogHandler.LogInfo("Incomming request");
                    TcpClient client = server.AcceptTcpClient();

                    TcpHandler tcpH = new TcpHandler();
                    tcpH.StartClient(client);

                    // The refresher flag is true only while StartClient runs for this client.
                    refresher.InCommingRequest = false;
                }
                else
                {
                    Thread.Sleep(600);
                }
            }
            LogHandler.LogStatus("Server Exit");
            // Stopping the listener releases the port.
            server.Stop();
        }
    }
}
