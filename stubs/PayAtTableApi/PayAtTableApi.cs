// Stand-in for the PayAtTableApi library (the service's own database), which cannot be had here.
// It keeps terminals, users and the checks in payment in <catalog>.xml in the database server
// folder, read and written on every call. It holds no licences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using PayAtTableApi.Models;
using PayAtTableApi.Models.ParkedRecieptModels;

namespace PayAtTableApi
{
    /// <summary>
    /// The contents of the data file.
    /// </summary>
    public class PayAtTableData
    {
        public List<Terminal> Terminals { get; set; } = new List<Terminal>();
        public List<User> Users { get; set; } = new List<User>();
        public List<ParkedReciept> ParkedReciepts { get; set; } = new List<ParkedReciept>();
    }

    public class PayAtTableApi
    {
        private readonly string catalog;
        private readonly string fileName;

        public PayAtTableApi(string server, string catalog, string password, string user)
        {
            this.catalog = catalog;
            fileName = Path.Combine(server, catalog + ".xml");
        }

        private T Change<T>(Func<PayAtTableData, T> change)
        {
            return PCKassaAPI.PCKassaAPI.ChangeXmlFile(fileName, change);
        }

        private static string ToXml(object value)
        {
            var writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }

        /// <summary>
        /// Copies the members of the same names from a type of the same shape, such as the
        /// register's parked receipt.
        /// </summary>
        private static T Copy<T>(object source)
        {
            var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(source.GetType().Name));
            return (T)serializer.Deserialize(new StringReader(ToXml(source)));
        }

        public bool TerminalsExists(string terminalId)
        {
            return GetTerminalByTerminalId(terminalId) != null;
        }

        public Terminal GetTerminalByTerminalId(string terminalId)
        {
            return Change(data => data.Terminals.FirstOrDefault(t => t.TerminalId == terminalId));
        }

        public void SaveTerminal(Terminal terminal)
        {
            Change(data =>
            {
                terminal.Id = data.Terminals.Select(t => t.Id).DefaultIfEmpty(0).Max() + 1;
                data.Terminals.Add(terminal);
                return terminal;
            });
        }

        /// <summary>
        /// This stand-in holds no licences, so a terminal that is not stored is refused.
        /// </summary>
        public bool AnyUnusedLicenses()
        {
            return false;
        }

        /// <summary>
        /// Changes nothing: there are no licences to check the terminals against.
        /// </summary>
        public bool CheckLicenceAndTerminals(bool useCardTerminalId, int terminalId)
        {
            return false;
        }

        public string InfoLicenceAndTerminals
        {
            get
            {
                return Change(data => string.Join("\n", data.Terminals.Select(t =>
                    string.Format("Terminal {0} POS {1} {2}", t.TerminalId, t.KassaTerminalId, t.Enabled ? "Enabled" : "Disabled"))));
            }
        }

        public User GetUserByName(string name)
        {
            return Change(data => data.Users.FirstOrDefault(u => u.UserName == name));
        }

        /// <summary>
        /// Finds or stores the user with the register user's id.
        /// </summary>
        public User GetUserFromKassaUser(PCKassaAPI.User kassaUser)
        {
            if (kassaUser == null)
            {
                return null;
            }
            return Change(data =>
            {
                var user = data.Users.FirstOrDefault(u => u.PCKassaId == kassaUser.Id);
                if (user == null)
                {
                    user = Copy<User>(kassaUser);
                    data.Users.Add(user);
                }
                return user;
            });
        }

        /// <summary>
        /// Stores a copy of the register's parked receipt, with no payments.
        /// </summary>
        public void SaveParkedReciept(PCKassaAPI.ParkedReciept kassaReciept)
        {
            var reciept = Copy<ParkedReciept>(kassaReciept);
            reciept.ResetRecieptAmount();
            Change(data =>
            {
                data.ParkedReciepts.Add(reciept);
                return reciept;
            });
        }

        /// <summary>
        /// Refreshes the copy's rows, user and customer from the register.
        /// </summary>
        public void UpdateParkedReciept(PCKassaAPI.ParkedReciept kassaReciept)
        {
            var fromKassa = Copy<ParkedReciept>(kassaReciept);
            fromKassa.ResetRecieptAmount();
            Change(data =>
            {
                foreach (var reciept in data.ParkedReciepts.Where(r => r.LopNr == kassaReciept.LopNr))
                {
                    reciept.ParkedRecieptDepartments = fromKassa.ParkedRecieptDepartments;
                    reciept.User = fromKassa.User;
                    reciept.Customer = fromKassa.Customer;
                }
                return fromKassa;
            });
        }

        /// <summary>
        /// Writes what the service sets on a check in payment; the rows stay as they are stored.
        /// </summary>
        public void UpdateParkedReciept(ParkedReciept parkedReciept)
        {
            Change(data =>
            {
                foreach (var reciept in data.ParkedReciepts.Where(r => r.LopNr == parkedReciept.LopNr))
                {
                    reciept.Locked = parkedReciept.Locked;
                    reciept.LockedByTerminal = parkedReciept.LockedByTerminal;
                    reciept.LockedByUser = parkedReciept.LockedByUser;
                    reciept.RecieptPrinted = parkedReciept.RecieptPrinted;
                    reciept.PaymentTransactions = parkedReciept.PaymentTransactions;
                    reciept.RecieptNumber = parkedReciept.RecieptNumber;
                    reciept.ControlUnit = parkedReciept.ControlUnit;
                    reciept.ControlCode = parkedReciept.ControlCode;
                    reciept.RecieptCode = parkedReciept.RecieptCode;
                }
                return parkedReciept;
            });
        }

        /// <summary>
        /// The stored copy of the check, closed or not.
        /// </summary>
        public ParkedReciept GetParkedRecieptByCheckId(int lopNr)
        {
            return Change(data => data.ParkedReciepts.FirstOrDefault(r => r.LopNr == lopNr));
        }

        public List<ParkedReciept> GetAllOpenReciepts()
        {
            return Change(data => data.ParkedReciepts.Where(r => !r.IsClosed).ToList());
        }

        public List<ParkedReciept> GetLockedParkedReciepts()
        {
            return Change(data => data.ParkedReciepts.Where(r => r.Locked).ToList());
        }

        /// <summary>
        /// Copies the data file to path + catalog + "_" + yyyyMMddHHmmss + ".BAK".
        /// </summary>
        public string CreateBackup(string path, out DateTime backupTime)
        {
            var time = DateTime.Now;
            var backupFile = path + catalog + "_" + time.ToString("yyyyMMddHHmmss") + ".BAK";
            Change(data =>
            {
                File.Copy(fileName, backupFile, true);
                return backupFile;
            });
            backupTime = time;
            return "Backup saved to " + backupFile;
        }

        /// <summary>
        /// Rewrites the data file.
        /// </summary>
        public string ExecuteShrinkDB()
        {
            long before = new FileInfo(fileName).Length;
            Change(data => data);
            return string.Format("Shrink {0}: {1} bytes before, {2} after", fileName, before, new FileInfo(fileName).Length);
        }
    }
}
