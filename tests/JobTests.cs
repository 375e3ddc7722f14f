using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using PayAtTableService.Handlers;
using Xunit;

namespace PayAtTableService.Tests
{
    /// <summary>
    /// One test a job, through the running listener.
    /// </summary>
    public class JobTests
    {
        private static string Value(XElement element, string attribute)
        {
            return (string)element.Attribute(attribute);
        }

        [Fact]
        public void StartRepairsSettingsListensAndStopEndsTheListener()
        {
            int port;
            using (var service = new RunningService(s =>
            {
                s.Password = s.DefaultInternalPsw;
                s.LocalPassword = s.DefaultInternalPsw;
                s.Language = "";
                s.LoggingEnabled = true;
            }))
            {
                port = service.Settings.Port;
                var saved = SettingsHandler.LoadSettings();
                Assert.Equal("", saved.Password);
                Assert.Equal("", saved.LocalPassword);
                Assert.Equal("no", saved.Language);
                Assert.False(saved.LoggingEnabled);
                service.Connect().Close();
            }
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Fact]
        public void ChecksListsOpenChecksWithAmountsLeftAndThisTerminalsLockedOnTop()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                service.Pay(101, 20000, "true");
                service.SendCheck("Lock", 102);
                service.Kassa.LockParkedReciept(102, 2);

                var checks = service.Send("Checks", "<User SortOrder=\"CheckNumber\" />").Element("Data").Elements("Check").ToList();

                Assert.Equal(new[] { "102", "101" }, checks.Select(c => Value(c, "ChkID")));
                Assert.Equal(new[] { "23400", "27600" }, checks.Select(c => Value(c, "Amount")));
                Assert.Equal("Bord 3", Value(checks[0], "Text"));
            }
        }

        [Fact]
        public void LockCopiesTheCheckAndLocksItInBoth()
        {
            using (var service = new RunningService())
            {
                Assert.Equal("0", Value(service.SendCheck("Lock", 101), "Result"));

                var copy = service.PayAtTable.GetParkedRecieptByCheckId(101);
                Assert.True(copy.Locked);
                Assert.Equal("T1", copy.LockedByTerminal.TerminalId);
                Assert.Equal(476.00M, copy.TotSum);
                Assert.True(service.Kassa.GetParkedReciept(101).IsLocked);
                Assert.Equal(5, service.Kassa.GetParkedReciept(101).LockedByTeminalId);
            }
        }

        [Fact]
        public void PayInFullWithUnlockSavesTheSaleAndClosesTheCheck()
        {
            using (var service = new RunningService())
            {
                service.Kassa.Change<PCKassaAPI.PCKassaData, bool>(d =>
                {
                    d.ParkedReciepts[0].ParkedRecieptDepartments.Add(new PCKassaAPI.ParkedRecieptDepartment { LopNr = 2, SnInlastKonfId = 3, Name = "Drikke" });
                    return true;
                });
                service.SendCheck("Lock", 101);

                var partly = service.Pay(101, 20000, "false");
                Assert.Equal("0", Value(partly, "Closed"));
                Assert.Equal("27600", Value(partly, "AmountDue"));

                var paid = service.Pay(101, 30000, "true", issuer: 201);
                Assert.Equal("1", Value(paid, "Closed"));
                Assert.Equal("2400", Value(paid, "ChangeAmount"));

                Assert.Null(service.Kassa.GetParkedReciept(101));
                var sale = service.Kassa.Change<PCKassaAPI.PCKassaData, PCKassaAPI.Sales>(d => d.Sales.Single());
                Assert.Equal(1, sale.RecieptNumber);
                Assert.Equal(476.00M, sale.TotalSum);
                Assert.Equal(new[] { "CARD", "CASH" }, sale.PaymentTypes.Select(p => p.Type));
                Assert.Equal(1, service.PayAtTable.GetParkedRecieptByCheckId(101).RecieptNumber);

                service.SendCheck("Lock", 102);
                string file = Path.Combine(service.DataFolder, "PCKassa.xml");
                File.WriteAllText(file, File.ReadAllText(file).Replace("<Transactions>", "<Transactions><SavedTransactions><RecieptNumber>x</RecieptNumber></SavedTransactions>"));
                Assert.Equal("1", Value(service.Pay(102, 23400, "true"), "Closed"));
                Assert.NotNull(service.Kassa.GetParkedReciept(102));
                File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), @"<SavedTransactions>\s*<RecieptNumber>x</RecieptNumber>\s*</SavedTransactions>", ""));
                service.SendCheck("UnLock", 102);
                Assert.Null(service.Kassa.GetParkedReciept(102));
                Assert.Equal(2, service.PayAtTable.GetParkedRecieptByCheckId(102).RecieptNumber);
            }
        }

        [Fact]
        public void UnlockUnlocksBothButKeepsAPartlyPaidCheckLockedForThisWorkstation()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                Assert.Equal("0", Value(service.SendCheck("UnLock", 101), "Result"));
                Assert.False(service.PayAtTable.GetParkedRecieptByCheckId(101).Locked);
                Assert.False(service.Kassa.GetParkedReciept(101).IsLocked);

                service.SendCheck("Lock", 102);
                service.Pay(102, 10000, "false");
                service.SendCheck("UnLock", 102);
                Assert.False(service.PayAtTable.GetParkedRecieptByCheckId(102).Locked);
                Assert.True(service.Kassa.GetParkedReciept(102).IsLocked);
                Assert.Equal(5, service.Kassa.GetParkedReciept(102).LockedByTeminalId);
            }
        }

        [Fact]
        public void ReceiptIsGivenOnceAndACopyIsRefused()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                service.Pay(101, 10000, "false", issuer: 3);
                service.Pay(101, 5000, "false", issuer: 202);
                service.Pay(101, 15000, "false", issuer: 70);
                service.Pay(101, 20000, "true", issuer: 201, tip: 2400);

                var receipt = RunningService.Lines(service.Send("Receipt", "<Check ChkID=\"101\" />"));
                Assert.Contains("Signatur:", receipt);
                Assert.Contains("  2 x 149.00      298.00", receipt);
                Assert.Equal("           100.00Valuta:", receipt[receipt.IndexOf("Kortbetaling:           ") + 1]);
                Assert.Equal("            50.00Valuta:", receipt[receipt.IndexOf("Rabattkupong:           ") + 1]);
                Assert.Equal("           150.00Valuta:", receipt[receipt.IndexOf("Annen betaling:         ") + 1]);
                Assert.Contains("Kontant:   200.00Valuta:", receipt);
                Assert.Equal("            24.00Valuta:", receipt[receipt.IndexOf("Ditt personlige tips:   ") + 1]);
                Assert.Contains("   35.60  142.40  178.00", receipt);

                Assert.Equal("8", Value(service.SendCheck("Receipt", 101), "Result"));

                service.Kassa.UnlockParkedReciept(103, -1);
                service.SendBytes(RunningService.Frame(RunningService.Request("Lock", "<Check ChkID=\"103\" />").Replace("\"kari\"", "\"0\"")));
                service.Pay(103, 8900, "true");
                Assert.Contains("Signatur:", RunningService.Lines(service.Send("Receipt", "<Check ChkID=\"103\" />")));
            }
        }

        [Fact]
        public void ReceiptOfAnUnpaidCheckIsAPartialPaymentSlip()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                service.Pay(101, 20000, "false");

                var slip = RunningService.Lines(service.Send("Receipt", "<Check ChkID=\"101\" />"));

                Assert.Contains("      Delbetaling:", slip);
                Assert.Contains("Betalt          200.00kr", slip);
            }
        }

        [Fact]
        public void PreReceiptComesFromTheCopyInProcessOrFromTheRegister()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                string fromCopy = service.SendBytes(RunningService.Frame(RunningService.Request("PreReceipt", "<Check ChkID=\"101\" />")));
                Assert.Contains("Bel&#248;p      476.00", fromCopy);
                Assert.Contains("25&#37; MVA&#37;: ", fromCopy);
                Assert.Contains("15&#37; MVA&#37;: ", fromCopy);

                var fromRegister = RunningService.Lines(service.Send("PreReceipt", "<Check ChkID=\"102\" />"));
                Assert.Contains("Burger", fromRegister);
                Assert.Contains("Beløp      234.00Valuta:", fromRegister);
                Assert.Null(service.PayAtTable.GetParkedRecieptByCheckId(102));
            }
        }

        [Fact]
        public void ChangeAmountTellsWhatIsLeftAndStopsWhenPaid()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                service.Pay(101, 20000, "false");
                var left = service.SendCheck("ChangeAmount", 101);
                Assert.Equal("27600", Value(left, "NewAmount"));
                Assert.Equal("1", Value(left, "Continue"));

                service.Pay(101, 27600, "false");
                var paid = service.SendCheck("ChangeAmount", 101);
                Assert.Equal("0", Value(paid, "Continue"));
                Assert.Equal("Bordet er betalt", Value(paid, "InfoText"));
            }
        }

        [Fact]
        public void BackupCommandIsAnsweredAsStarted()
        {
            using (var service = new RunningService())
            {
                var status = service.Send("CMDDoBackupOfDB").Element("Status");
                Assert.Equal("101", Value(status, "Result"));
                Assert.Equal("BACKUP STARTED", Value(status, "Text"));
            }
        }

        [Fact]
        public void RequestAndAnswerAreLoggedWithTheirXmlWhenLoggingIsOn()
        {
            File.Delete(LogHandler.FullPathToLog);
            using (var service = new RunningService(s => s.LoggingEnabled = true))
            {
                service.Send("Checks", "<User SortOrder=\"CheckName\" />");
            }

            string log = File.ReadAllText(LogHandler.FullPathToLog);
            Assert.Contains("REQUEST Checks\n", log);
            Assert.Contains("SortOrder=\"CheckName\"", log);
            Assert.Contains("RESPONSE Checks\n", log);
            Assert.Contains("ChkID=\"102\"", log);
        }

        [Fact]
        public void RefresherBacksUpAndDeletesOldBackupsBeyondTheNewestThree()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(folder, "*.BAK"))
            {
                File.Delete(file);
            }
            for (int i = 1; i <= 5; i++)
            {
                string file = Path.Combine(folder, "PayAtTable_2020010100000" + i + ".BAK");
                File.WriteAllText(file, "");
                File.SetLastWriteTime(file, DateTime.Now.AddDays(i == 2 ? -1 : -3));
            }

            using (new RunningService())
            {
                for (int i = 0; i < 50 && Directory.GetFiles(folder, "PayAtTable_" + DateTime.Now.ToString("yyyyMMdd") + "*.BAK").Length == 0; i++)
                {
                    Thread.Sleep(200);
                }
            }

            var names = Directory.GetFiles(folder, "*.BAK").Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Equal(5, names.Count);
            Assert.Equal("PayAtTable_20200101000002.BAK", names[0]);
            Assert.StartsWith("PayAtTable_" + DateTime.Now.ToString("yyyyMMdd"), names[4]);
        }
    }
}
