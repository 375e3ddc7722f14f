using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using PayAtTableService.Handlers;
using PayAtTableService.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayAtTableService.Tests
{
    /// <summary>
    /// The service started as the program starts it, on a copy of the sample data and a free port.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        private readonly PayAtTableService service = new PayAtTableService();
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly Settings Settings;

        public RunningService(Action<Settings> change = null)
        {
            Directory.CreateDirectory(DataFolder);
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(DataFolder, Path.GetFileName(file)));
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings = new Settings
            {
                IpAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, TerminalId = "5",
                PcKassaPath = DataFolder, LocalDatabaseServer = DataFolder, LocalCatalog = "PayAtTable",
                Password = "pckassa", LocalPassword = "payattable", DepartmentPayMethodForTip = "", Language = "no"
            };
            listener.Stop();
            change?.Invoke(Settings);
            SettingsHandler.SaveSettings(Settings);
            service.PublicStart(new string[0]);
        }

        public PCKassaAPI.PCKassaAPI Kassa
        {
            get { return new PCKassaAPI.PCKassaAPI(DataFolder, PCKassaAPI.DbConnectionType.DataBaseSerwer); }
        }

        public PayAtTableApi.PayAtTableApi PayAtTable
        {
            get { return new PayAtTableApi.PayAtTableApi(DataFolder, "PayAtTable", "", ""); }
        }

        public static string Request(string id, string data = "", string terminal = "T1")
        {
            return string.Format("<Message ID=\"{0}\" Direction=\"Request\"><Info Terminal=\"{1}\" Login=\"kari\" SequenceRef=\"7\" />" +
                "<Data>{2}</Data></Message>", id, terminal, data);
        }

        public static byte[] Frame(string xml, byte controlByte = 0xF1)
        {
            var data = Encoding.ASCII.GetBytes(xml);
            var frame = new List<byte> { controlByte, 0xF1, 0xF1, 0x08 };
            foreach (int value in new[] { data.Length + 16, 1, 0, 1, data.Length })
            {
                frame.AddRange(BitConverter.GetBytes(value).Reverse());
            }
            frame.AddRange(data);
            return frame.ToArray();
        }

        /// <summary>
        /// Connects to the listener, waiting for it to start.
        /// </summary>
        public TcpClient Connect()
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", Settings.Port);
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Sends the bytes and returns the XML of the framed answer.
        /// </summary>
        public string SendBytes(byte[] bytes)
        {
            using (var client = Connect())
            {
                client.GetStream().Write(bytes, 0, bytes.Length);
                var answer = new MemoryStream();
                client.GetStream().CopyTo(answer);
                Assert.Equal(new byte[] { 0xF1, 0xF1, 0xF1, 0x09 }, answer.ToArray().Take(4));
                return Encoding.ASCII.GetString(answer.ToArray(), 24, (int)answer.Length - 24);
            }
        }

        public XElement Send(string id, string data = "", string terminal = "T1")
        {
            return XElement.Parse(SendBytes(Frame(Request(id, data, terminal))));
        }

        /// <summary>
        /// Sends a request about one check and returns the answer's Check item with the Result
        /// of its status added.
        /// </summary>
        public XElement SendCheck(string id, int checkId, string attributes = "", string terminal = "T1")
        {
            var answer = Send(id, string.Format("<Check ChkID=\"{0}\" {1} />", checkId, attributes), terminal);
            var check = answer.Element("Data").Element("Check");
            check.SetAttributeValue("Result", answer.Element("Status").Attribute("Result").Value);
            return check;
        }

        public XElement Pay(int checkId, int amount, string unlock, int issuer = 3, int tip = 0)
        {
            return SendCheck("Pay", checkId, string.Format("Amount=\"{0}\" Tip=\"{1}\" Surcharge=\"0\" IssuerID=\"{2}\" ArchiveID=\"R{0}\" UnLock=\"{3}\"",
                amount, tip, issuer, unlock));
        }

        public static List<string> Lines(XElement answer)
        {
            return answer.Element("Data").Elements("ReceiptLine").Select(l => l.Attribute("Text").Value).ToList();
        }

        public void Dispose()
        {
            service.PublicStop();
        }
    }
}
