using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PCKassaAPI;
using PayAtTableService.Models.DataModels;

namespace PayAtTableService.Classes
{
    /// <summary>
    /// The cash register's parked receipts, as the service sees them.
    /// </summary>
    public class Checks
    {
        public PCKassaAPI.PCKassaAPI api;

        public Checks(string pcKassaPath)
        {
            api = new PCKassaAPI.PCKassaAPI(pcKassaPath, DbConnectionType.DataBaseSerwer);
        }

        public Company GetCompanyInfo()
        {
            return api.GetCompanyInfo();
        }

        public User GetUserByName(string name)
        {
            return api.GetUserByName(name);
        }

        public ParkedReciept GetParkedReciept(int lopNr)
        {
            return api.GetParkedReciept(lopNr);
        }

        public void LockParkedReciept(int lopNr, int workStationId)
        {
            api.LockParkedReciept(lopNr, workStationId);
        }

        public void UnlockParkedReciept(int lopNr, int workStationId)
        {
            api.UnlockParkedReciept(lopNr, workStationId);
        }

        public void FinalizeParkedReciept(int lopNr)
        {
            api.FinalizeParkedReciept(lopNr);
        }

        /// <summary>
        /// Every parked receipt that no other workstation has locked, as a Check, in the
        /// request's sort order.
        /// </summary>
        public List<Data> GetOpenChecksFromParkedReceipts(UserRequest request, int workStationId)
        {
            var reciepts = api.GetParkedReciepts(workStationId).Where(r => !r.IsLocked || r.LockedByTeminalId == workStationId);

            if (request.SortOrder == SortOrderChecks.CheckNumber)
            {
                reciepts = reciepts.OrderBy(r => r.LopNr);
            }
            else if (request.SortOrder == SortOrderChecks.CheckName)
            {
                reciepts = reciepts.OrderBy(r => r.Name);
            }
            else
            {
                reciepts = reciepts.OrderBy(r => TableNumber(r.Name));
            }

            return reciepts.Select(r => (Data)new Check
            {
                Amount = Convert.ToInt32(r.TotSum * 100).ToString(),
                Text = r.Name.Trim(),
                TransactionType = r.TotSum < 0 ? "1" : "0",
                ReceiptNro = r.LopNr.ToString(),
                ChkID = r.LopNr
            }).ToList();
        }

        /// <summary>
        /// The first number in the check's name; names without one come last.
        /// </summary>
        private static int TableNumber(string name)
        {
            var match = Regex.Match(name, @"\d+");
            return match.Success ? int.Parse(match.Value) : int.MaxValue;
        }
    }
}
