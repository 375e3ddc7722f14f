// Stand-in for the types of the cash register's PCKassaAPI library: only the members that the
// service and the other stand-ins use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PCKassaAPI
{
    public enum DiscountType { Amount, Percent }

    public class Company
    {
        public string OrgNumber { get; set; }
        public RecieptInfo RecieptInfo { get; set; }
    }

    public class RecieptInfo
    {
        public string HeaderRow1 { get; set; }
        public string HeaderRow2 { get; set; }
        public string HeaderRow3 { get; set; }
        public string HeaderRow4 { get; set; }
        public string HeaderRow5 { get; set; }
        public string FooterRow1 { get; set; }
        public string FooterRow2 { get; set; }
        public string FooterRow3 { get; set; }
        public string ControlUnitId { get; set; }
    }

    public class Department
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Vat { get; set; }
        public string IncomeAccount { get; set; }
        public string VatAccount { get; set; }
        public string ProfitCenter { get; set; }
        public int? AlternateDepartment { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string Signature { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string PersonalCard { get; set; }
    }

    public class Customer
    {
        public int Id { get; set; }
        public string CustomerNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string OrgNumber { get; set; }
        public string Address { get; set; }
        public string PostNumber { get; set; }
        public string City { get; set; }
        public string DeliveryAddress { get; set; }
        public string DeliveryPostNumber { get; set; }
        public string DeliveryCity { get; set; }
        public string DeliveryType { get; set; }
        public string DeliveryTerms { get; set; }
        public string PaymentTerms { get; set; }
        public string Telephone { get; set; }
        public string CellPhone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string Reference { get; set; }
        public string Note { get; set; }
        public string BonusCard { get; set; }
        public decimal Points { get; set; }
        public decimal Creditlimit { get; set; }
        public bool CreditOk { get; set; }
        public bool Newsletter { get; set; }
    }

    /// <summary>
    /// An article, as a parked receipt's row holds it (LopNr) and as a sale's row holds it (Id).
    /// </summary>
    public class SalesItem
    {
        public int Id { get; set; }
        public string ItemNumber { get; set; }
        public string Barcode { get; set; }
        public string CatalogueNumber { get; set; }
        public string Description { get; set; }
        public string DetailedDescription { get; set; }
        public string Unit { get; set; }
        public decimal SellPrice { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal PercentDiscount { get; set; }
        public decimal StorageAmount { get; set; }
        public DateTime? StorageDate { get; set; }
        public decimal OrderPoint { get; set; }
        public decimal OrderQuantity { get; set; }
        public string StaffInfo { get; set; }
        public bool WebItem { get; set; }
        public string Extra1 { get; set; }
        public string Extra2 { get; set; }
        public string Extra3 { get; set; }
        public string Extra4 { get; set; }
        public string Extra5 { get; set; }
        public string Extra6 { get; set; }
        public string Extra7 { get; set; }
        public string Extra8 { get; set; }
        public string Extra9 { get; set; }
    }

    public class ParkedRecieptItem : SalesItem
    {
        public int LopNr { get; set; }
    }

    /// <summary>
    /// What a row of a parked receipt holds, in the register and in the service's copy.
    /// NetSum and VatSum are per unit, after discount.
    /// </summary>
    public abstract class ParkedRecieptRow
    {
        public int LopNr { get; set; }
        public int ItemCompareId { get; set; }
        public int SnEnhetArtId { get; set; }
        public int SnInlastKonfId { get; set; }
        public string SnInlastKonf { get; set; } = "";
        public bool IsTextRow { get; set; }
        public bool Hidden { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal NetSum { get; set; }
        public decimal VatSum { get; set; }
        public decimal Vat { get; set; }
        public decimal Discount { get; set; }
        public decimal TotDiscountInMoney { get; set; }
        public string IncomeAccount { get; set; }
        public string VatAccount { get; set; }
        public string ProfitCenter { get; set; }
        public ParkedRecieptItem ParkedRecieptItem { get; set; }
    }

    public class ParkedRecieptDepartment : ParkedRecieptRow
    {
        public DiscountType DiscountType { get; set; }

        public decimal RecieptAmount
        {
            get { return Amount; }
        }

        public bool IsHiddenInReciept
        {
            get { return Hidden; }
        }
    }

    /// <summary>
    /// The sums of a parked receipt, computed from its rows.
    /// </summary>
    public abstract class ParkedRecieptSums
    {
        protected abstract IEnumerable<ParkedRecieptRow> Rows { get; }

        public decimal TotSum
        {
            get { return SumOf(Rows); }
        }

        public decimal TotVat
        {
            get { return VatOf(Rows); }
        }

        public decimal DiscountAmount
        {
            get { return Rows.Sum(r => r.TotDiscountInMoney); }
        }

        public decimal Amount
        {
            get { return TotSum + DiscountAmount; }
        }

        public decimal Sum25 { get { return SumOf(RowsWithVat(25)); } }
        public decimal Sum12 { get { return SumOf(RowsWithVat(12)); } }
        public decimal Sum6 { get { return SumOf(RowsWithVat(6)); } }
        public decimal Sum0 { get { return SumOf(RowsWithVat(0)); } }
        public decimal Vat25 { get { return VatOf(RowsWithVat(25)); } }
        public decimal Vat12 { get { return VatOf(RowsWithVat(12)); } }
        public decimal Vat6 { get { return VatOf(RowsWithVat(6)); } }
        public decimal Vat0 { get { return VatOf(RowsWithVat(0)); } }

        private IEnumerable<ParkedRecieptRow> RowsWithVat(decimal vat)
        {
            return Rows.Where(r => r.Vat == vat);
        }

        private static decimal SumOf(IEnumerable<ParkedRecieptRow> rows)
        {
            return rows.Sum(r => (r.NetSum + r.VatSum) * r.Amount);
        }

        private static decimal VatOf(IEnumerable<ParkedRecieptRow> rows)
        {
            return rows.Sum(r => r.VatSum * r.Amount);
        }
    }

    public class ParkedReciept : ParkedRecieptSums
    {
        public int LopNr { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public int TeminalId { get; set; }
        public bool IsLocked { get; set; }
        public int LockedByTeminalId { get; set; }
        public User User { get; set; }
        public Customer Customer { get; set; }
        public List<ParkedRecieptDepartment> ParkedRecieptDepartments { get; set; } = new List<ParkedRecieptDepartment>();

        /// <summary>
        /// The register keys a parked receipt by its running number.
        /// </summary>
        public int Id
        {
            get { return LopNr; }
        }

        protected override IEnumerable<ParkedRecieptRow> Rows
        {
            get { return ParkedRecieptDepartments; }
        }
    }

    public class PaymentType
    {
        public decimal Amount { get; set; }
        public string Type { get; set; }
    }

    public class SalesDepartment
    {
        public SalesDepartment()
        {
        }

        public SalesDepartment(string name, decimal amount, bool sale, decimal netSum, decimal vatSum, decimal discount,
            bool text, string vatText, string discountText, string priceText, int id, decimal vat)
        {
            Name = name;
            Amount = amount;
            NetSum = netSum;
            VatSum = vatSum;
            Discount = discount;
            Text = text;
            Id = id;
            Vat = vat;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal DecimalAmount { get; set; }
        public decimal NetSum { get; set; }
        public decimal VatSum { get; set; }
        public decimal Vat { get; set; }
        public decimal Discount { get; set; }
        public bool Text { get; set; }
        public string IncomeAccount { get; set; }
        public string VatAccount { get; set; }
        public string ProfitCenter { get; set; }
        public int? AlternateDepartment { get; set; }
        public SalesItem SalesItem { get; set; }
    }

    public class Sales
    {
        public int RecieptNumber { get; set; }
        public DateTime SalesDate { get; set; }
        public bool Sale { get; set; }
        public int Status { get; set; }
        public int Currency { get; set; }
        public int WorkstationId { get; set; }
        public string ControlCode { get; set; }
        public string RecieptCode { get; set; }
        public string RefundCode { get; set; }
        public string CardInfo { get; set; }
        public RecieptInfo RecieptInfo { get; set; }
        public User Cashier { get; set; }
        public Customer Customer { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<SalesDepartment> SalesDepartments { get; set; }

        public decimal TotalSum
        {
            get { return SalesDepartments.Sum(d => (d.NetSum + d.VatSum) * d.Amount); }
        }
    }
}
