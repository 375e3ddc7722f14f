// Stand-in for the models of the PayAtTableApi library (the service's own database), which cannot
// be had here: only the members that the service uses.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using PcKassaServerApi.Models;

namespace PayAtTableApi.Models
{
    public class Terminal
    {
        public int Id { get; set; }
        public string TerminalId { get; set; }
        public int KassaTerminalId { get; set; }
        public bool Enabled { get; set; }
    }
}

namespace PayAtTableApi.Models.DataModels
{
    public enum SortOrderChecks { TableNumber = 1, CheckName = 2, CheckNumber = 3 }
}

namespace PayAtTableApi.Models.ParkedRecieptModels
{
    public enum DiscountType { Amount, Percent }

    /// <summary>
    /// A user of the service; Id is the user's id in the register.
    /// </summary>
    [XmlType("PayAtTableUser")]
    public class User : PCKassaAPI.User
    {
        [XmlIgnore]
        public int PCKassaId
        {
            get { return Id; }
            set { Id = value; }
        }
    }

    /// <summary>
    /// A customer of a check; Id is the customer's id in the register.
    /// </summary>
    [XmlType("PayAtTableCustomer")]
    public class Customer : PCKassaAPI.Customer
    {
        [XmlIgnore]
        public int PCKassaId
        {
            get { return Id; }
        }
    }

    public class ParkedRecieptDepartment : PCKassaAPI.ParkedRecieptRow
    {
        public DiscountType DiscountType { get; set; }

        /// <summary>
        /// How many the receipt shows on this row; 0 when the row is merged into an earlier one.
        /// </summary>
        public decimal RecieptAmount { get; set; }

        public bool IsHiddenInReciept
        {
            get { return Hidden || RecieptAmount == 0; }
        }
    }

    /// <summary>
    /// The service's copy of a parked receipt of the register, with its payments.
    /// </summary>
    public class ParkedReciept : PCKassaAPI.ParkedRecieptSums
    {
        public int LopNr { get; set; }
        public string Name { get; set; }
        public System.DateTime Created { get; set; }
        public User User { get; set; }
        public Customer Customer { get; set; }
        public List<ParkedRecieptDepartment> ParkedRecieptDepartments { get; set; } = new List<ParkedRecieptDepartment>();
        public bool Locked { get; set; }
        public Terminal LockedByTerminal { get; set; }
        public User LockedByUser { get; set; }
        public int RecieptPrinted { get; set; }
        public List<PaymentTransaction> PaymentTransactions { get; set; } = new List<PaymentTransaction>();
        public int RecieptNumber { get; set; }
        public string ControlUnit { get; set; }
        public string ControlCode { get; set; }
        public string RecieptCode { get; set; }

        protected override IEnumerable<PCKassaAPI.ParkedRecieptRow> Rows
        {
            get { return ParkedRecieptDepartments; }
        }

        public decimal FullSum { get { return TotSum; } }

        public decimal CustomerBonus { get { return 0; } }

        public decimal TotTip
        {
            get { return PaymentTransactions.Sum(t => t.Tip); }
        }

        public decimal TotPaid
        {
            get { return PaymentTransactions.Sum(t => t.Amount - t.Tip); }
        }

        public decimal TotLeftToPay
        {
            get { return System.Math.Max(TotSum - TotPaid, 0); }
        }

        public decimal TotChange
        {
            get { return System.Math.Max(TotPaid - TotSum, 0); }
        }

        public decimal TotPaidByType(PaymentTransaction.TypeOfPayment type)
        {
            return PaymentTransactions.Where(t => t.KassaPaymentType == type.ToString()).Sum(t => t.Amount);
        }

        public PaymentTransaction LastTransaction
        {
            get { return PaymentTransactions.LastOrDefault(); }
        }

        public decimal LastPayment
        {
            get { return LastTransaction == null ? 0 : LastTransaction.Amount - LastTransaction.Tip; }
        }

        public bool IsFinalPaymentDone
        {
            get { return PaymentTransactions.Any() && TotLeftToPay == 0; }
        }

        public bool IsClosed { get { return RecieptNumber > 0; } }

        public bool IsRefund { get { return TotSum < 0; } }

        public User UpdatesByUser
        {
            get { return LockedByUser ?? User; }
        }

        public string InfoUpdatesBy
        {
            get
            {
                return "Terminal " + (LockedByTerminal == null ? "-" : LockedByTerminal.TerminalId)
                    + " User " + (LockedByUser == null ? "-" : LockedByUser.UserName);
            }
        }

        public void ResetRecieptAmount()
        {
            ParkedRecieptDepartments.ForEach(d => d.RecieptAmount = d.Amount);
        }
    }
}
