using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace PayAtTableService.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        private static string Value(XElement element, string attribute)
        {
            return (string)element.Attribute(attribute);
        }

        private static string Result(XElement answer)
        {
            return Value(answer.Element("Status"), "Result");
        }

        [Fact]
        public void ChecksAreSortedByTableNumberNameOrNumberAndNoneFoundWhenAllAreTaken()
        {
            using (var service = new RunningService())
            {
                service.Kassa.UnlockParkedReciept(103, 5);
                var ids = new[] { "", "SortOrder=\"CheckName\"", "SortOrder=\"CheckNumber\"" }.Select(sortOrder =>
                    service.Send("Checks", "<User " + sortOrder + " />").Element("Data").Elements("Check").Select(c => Value(c, "ChkID")));
                Assert.Equal(new[] { "102", "101", "103" }, ids.ElementAt(0));
                Assert.Equal(new[] { "103", "101", "102" }, ids.ElementAt(1));
                Assert.Equal(new[] { "101", "102", "103" }, ids.ElementAt(2));

                new[] { 101, 102, 103 }.ToList().ForEach(id => service.Kassa.LockParkedReciept(id, 2));
                var none = service.Send("Checks", "<User />");
                Assert.Equal("6", Result(none));
                Assert.Null(none.Element("Data"));
            }
        }

        [Fact]
        public void LockIsRefusedForACheckThatIsTakenOrClosed()
        {
            using (var service = new RunningService())
            {
                service.PayAtTable.SaveTerminal(new PayAtTableApi.Models.Terminal { TerminalId = "T2", KassaTerminalId = 5, Enabled = true });
                service.SendCheck("Lock", 101);

                Assert.Equal("3", Value(service.SendCheck("Lock", 101, terminal: "T2"), "Result"));
                Assert.Equal("3", Value(service.SendCheck("Lock", 103), "Result"));
                Assert.Equal("2", Value(service.SendCheck("Lock", 999), "Result"));
            }
        }

        [Fact]
        public void LockAgainTakesTheRowsThatTheRegisterChanged()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                service.SendCheck("UnLock", 101);
                service.Kassa.Change<PCKassaAPI.PCKassaData, decimal>(d => d.ParkedReciepts[0].ParkedRecieptDepartments[0].Amount = 3);

                Assert.Equal("0", Value(service.SendCheck("Lock", 101), "Result"));
                Assert.Equal("62500", Value(service.SendCheck("ChangeAmount", 101), "NewAmount"));
                Assert.True(service.PayAtTable.GetParkedRecieptByCheckId(101).Locked);
            }
        }

        [Fact]
        public void ChangeAmountOfAnUnlockedCheckIsTheRegistersSumLessWhatIsPaid()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                service.Pay(101, 20000, "true");

                Assert.Equal("27600", Value(service.SendCheck("ChangeAmount", 101), "NewAmount"));
                Assert.Equal("23400", Value(service.SendCheck("ChangeAmount", 102), "NewAmount"));
            }
        }

        [Fact]
        public void PayOfAnUnknownIssuerWithACardReceiptIsACardPayment()
        {
            using (var service = new RunningService())
            {
                service.SendCheck("Lock", 101);
                service.Send("Pay", "<Check ChkID=\"101\" Amount=\"1000\" Tip=\"0\" Surcharge=\"0\" IssuerID=\"71\" UnLock=\"false\" />" +
                    "<CustomerReceipt><ReceiptLine>VISA</ReceiptLine><ReceiptLine>AID: A0000000031010</ReceiptLine></CustomerReceipt>");

                var transaction = service.PayAtTable.GetParkedRecieptByCheckId(101).LastTransaction;
                Assert.Equal("EFT", transaction.PaymentType);
                Assert.Equal("71", transaction.CardType);
                Assert.Equal("A0000000031010", transaction.CardAID);
                Assert.Equal(2, transaction.CustomerRecieptRow.Count);

                string lines = string.Concat(Enumerable.Repeat("<ReceiptLine>A line of a long card receipt</ReceiptLine>", 250));
                service.Send("Pay", "<Check ChkID=\"101\" Amount=\"1000\" Tip=\"0\" Surcharge=\"0\" IssuerID=\"71\" UnLock=\"false\" />" +
                    "<CustomerReceipt>" + lines + "</CustomerReceipt>");
                Assert.Equal(250, service.PayAtTable.GetParkedRecieptByCheckId(101).LastTransaction.CustomerRecieptRow.Count);
            }
        }

        [Fact]
        public void TipGoesToTheTipDepartmentWhenTheSettingsNameOne()
        {
            using (var service = new RunningService(s => s.DepartmentPayMethodForTip = "Tips"))
            {
                service.SendCheck("Lock", 101);
                service.Pay(101, 50000, "true", tip: 2400);

                var tip = service.Kassa.Change<PCKassaAPI.PCKassaData, PCKassaAPI.Sales>(d => d.Sales.Single()).SalesDepartments.Last();
                Assert.Equal("Tips", tip.Name);
                Assert.Equal(24.00M, tip.NetSum);
                var receipt = RunningService.Lines(service.Send("Receipt", "<Check ChkID=\"101\" />"));
                Assert.Contains("  1 x 24.00        24.00", receipt);
            }
        }

        [Fact]
        public void RequestsAboutACheckThatIsNotThereOrNotLockedAreRefused()
        {
            using (var service = new RunningService())
            {
                Assert.Equal("1", Value(service.Pay(999, 100, "true"), "Result"));
                Assert.Equal("1", Value(service.SendCheck("UnLock", 999), "Result"));
                Assert.Equal("1", Value(service.SendCheck("ChangeAmount", 999), "Result"));
                Assert.Equal("1", Value(service.SendCheck("Receipt", 999), "Result"));

                service.SendCheck("Lock", 101);
                service.SendCheck("UnLock", 101);
                Assert.Equal("4", Value(service.Pay(101, 100, "true"), "Result"));

                service.SendCheck("Lock", 101);
                service.Pay(101, 47600, "true");
                Assert.Equal("2", Value(service.SendCheck("PreReceipt", 101), "Result"));
                Assert.Equal("2", Value(service.SendCheck("ChangeAmount", 101), "Result"));
            }
        }

        [Fact]
        public void FramesAndMessagesThatCannotBeServedGetAnError()
        {
            using (var service = new RunningService())
            {
                var unknown = service.Send("Foo");
                Assert.Equal("100", Result(unknown));
                Assert.Equal("Kan ikke tolke meldingen", Value(unknown.Element("Status"), "Text"));

                Assert.Contains("Message frame to small 3", service.SendBytes(new byte[] { 0xF1, 0xF1, 0xF1 }));
                Assert.Contains("Format error control bytes", service.SendBytes(RunningService.Frame(RunningService.Request("Checks"), 0x00)));
                Assert.Contains("Format error XML 16", service.SendBytes(RunningService.Frame("<Message ID=\"\"/>")));
                Assert.Contains("Format error missing messageinfo", service.SendBytes(RunningService.Frame("<Message ID=\"Checks\" Direction=\"Request\" />")));
                Assert.Contains("Format error missing terminal messageinfo", service.SendBytes(RunningService.Frame("<Message ID=\"Checks\" Direction=\"Request\"><Info /></Message>")));

                var stranger = service.Send("Checks", "<User />", "T9");
                Assert.Equal("1", Result(stranger));
                Assert.Equal("Klarer ikke starte mobilbetaling. Ikke nok aktive lisenser", Value(stranger.Element("Status"), "Text"));
                Assert.False(service.PayAtTable.TerminalsExists("T9"));

                Exception unhandled = null;
                UnhandledExceptionEventHandler record = (sender, e) => unhandled = (Exception)e.ExceptionObject;
                AppDomain.CurrentDomain.UnhandledException += record;
                using (var client = service.Connect())
                {
                    client.LingerState = new LingerOption(true, 0);
                    var frame = RunningService.Frame(RunningService.Request("Checks", "<User />"));
                    client.GetStream().Write(frame, 0, frame.Length);
                }
                Thread.Sleep(1500);
                AppDomain.CurrentDomain.UnhandledException -= record;
                Assert.Null(unhandled);
            }
        }
    }
}
