// Stand-in for the cash register's server API PcKassaServerApi, which cannot be had here. It
// stores finished sales and their payment transactions in the register's PCKassa.xml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using PCKassaAPI;
using PcKassaServerApi.Models;

namespace PcKassaServerApi
{
    /// <summary>
    /// PCKassa.xml as the server API reads it: the register's data and the saved transactions.
    /// </summary>
    [XmlRoot("PCKassa")]
    public class PcKassaServerData : PCKassaData
    {
        public List<SavedTransactions> Transactions { get; set; } = new List<SavedTransactions>();
    }

    public class SavedTransactions
    {
        public int RecieptNumber { get; set; }
        public List<PaymentTransaction> PaymentTransactions { get; set; }
    }

    public class PcKassaServerApi
    {
        private readonly PCKassaAPI.PCKassaAPI api;

        public PcKassaServerApi(string pcKassaPath, string databaseServer, string catalog, string password, string cleancashPort, string user)
        {
            api = new PCKassaAPI.PCKassaAPI(pcKassaPath, DbConnectionType.DataBaseSerwer);
        }

        public bool HasError { get; private set; }

        public string LastErrorMessage { get; private set; }

        public string GetMomsLand()
        {
            return api.Change<PCKassaData, string>(data => data.MomsLand);
        }

        /// <summary>
        /// Gives the sale the next receipt number and stores it with its transactions.
        /// </summary>
        public void SaveTransactions(Sales sale, List<PaymentTransaction> transactions, int bonus, string orgNumber, string workstationId)
        {
            try
            {
                api.Change<PcKassaServerData, int>(data =>
                {
                    sale.RecieptNumber = data.Sales.Select(s => s.RecieptNumber).DefaultIfEmpty(0).Max() + 1;
                    data.Sales.Add(sale);
                    data.Transactions.Add(new SavedTransactions { RecieptNumber = sale.RecieptNumber, PaymentTransactions = transactions });
                    return sale.RecieptNumber;
                });
                HasError = false;
            }
            catch (Exception ex)
            {
                HasError = true;
                LastErrorMessage = ex.Message;
            }
        }
    }
}
