// Stand-in for the cash register's PCKassaAPI library, which cannot be had here. It keeps the
// register's data in PCKassa.xml in the PC Kassa folder, read and written on every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace PCKassaAPI
{
    public enum DbConnectionType { DataBaseSerwer }

    /// <summary>
    /// The contents of PCKassa.xml.
    /// </summary>
    [XmlRoot("PCKassa")]
    public class PCKassaData
    {
        /// <summary>
        /// Country code of the VAT rules, "NO" or "SE".
        /// </summary>
        public string MomsLand { get; set; }
        public Company Company { get; set; }
        public List<Department> Departments { get; set; } = new List<Department>();
        public List<User> Users { get; set; } = new List<User>();
        public List<ParkedReciept> ParkedReciepts { get; set; } = new List<ParkedReciept>();
        public List<Sales> Sales { get; set; } = new List<Sales>();

        /// <summary>
        /// What other parts of the register keep in the same file, written back as it was read.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Other { get; set; }
    }

    public class PCKassaAPI
    {
        private static readonly object fileLock = new object();
        private readonly string fileName;

        public PCKassaAPI(string path, DbConnectionType connectionType)
        {
            fileName = Path.Combine(path, "PCKassa.xml");
        }

        /// <summary>
        /// Reads PCKassa.xml as T, hands it to change and writes it back.
        /// </summary>
        public TResult Change<T, TResult>(Func<T, TResult> change) where T : PCKassaData, new()
        {
            return ChangeXmlFile(fileName, change);
        }

        /// <summary>
        /// Reads an XML data file as T (a new T where there is none), hands it to change and
        /// writes it back, all behind one lock. The other stand-ins keep their files with it too.
        /// </summary>
        public static TResult ChangeXmlFile<T, TResult>(string fileName, Func<T, TResult> change) where T : new()
        {
            lock (fileLock)
            {
                var serializer = new XmlSerializer(typeof(T));
                T data;
                if (File.Exists(fileName))
                {
                    using (var reader = File.OpenRead(fileName))
                    {
                        data = (T)serializer.Deserialize(reader);
                    }
                }
                else
                {
                    data = new T();
                }
                TResult result = change(data);
                using (var writer = File.Create(fileName))
                {
                    serializer.Serialize(writer, data);
                }
                return result;
            }
        }

        private TResult Change<TResult>(Func<PCKassaData, TResult> change)
        {
            return Change<PCKassaData, TResult>(change);
        }

        /// <summary>
        /// Every parked receipt, whichever workstation parked it.
        /// </summary>
        public List<ParkedReciept> GetParkedReciepts(int workStationId)
        {
            return Change(data => data.ParkedReciepts);
        }

        public ParkedReciept GetParkedReciept(int lopNr)
        {
            return Change(data => data.ParkedReciepts.FirstOrDefault(r => r.LopNr == lopNr));
        }

        public void LockParkedReciept(int lopNr, int workStationId)
        {
            SetLock(lopNr, true, workStationId);
        }

        /// <summary>
        /// Unlocks the receipt for workStationId -1; any other id keeps it locked for that workstation.
        /// </summary>
        public void UnlockParkedReciept(int lopNr, int workStationId)
        {
            SetLock(lopNr, workStationId != -1, workStationId);
        }

        private void SetLock(int lopNr, bool locked, int workStationId)
        {
            Change(data =>
            {
                foreach (var reciept in data.ParkedReciepts.Where(r => r.LopNr == lopNr))
                {
                    reciept.IsLocked = locked;
                    reciept.LockedByTeminalId = locked ? workStationId : 0;
                }
                return true;
            });
        }

        /// <summary>
        /// Removes the parked receipt: the check is closed.
        /// </summary>
        public void FinalizeParkedReciept(int lopNr)
        {
            Change(data => data.ParkedReciepts.RemoveAll(r => r.LopNr == lopNr));
        }

        public Company GetCompanyInfo()
        {
            return Change(data => data.Company);
        }

        public User GetUserByName(string name)
        {
            return Change(data => data.Users.FirstOrDefault(u => u.UserName == name));
        }

        public Department GetDepartmentByName(string name)
        {
            return Change(data => data.Departments.FirstOrDefault(d => d.Name == name));
        }
    }
}
