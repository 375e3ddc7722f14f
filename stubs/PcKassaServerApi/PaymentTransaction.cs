// Stand-in for the payment transaction models of the cash register's server API PcKassaServerApi.
using System;
using System.Collections.Generic;

namespace PcKassaServerApi.Models
{
    public class PaymentTransaction
    {
        public enum TypeOfPayment { CARD, COUPON, CASH, OTHER }

        public string Supplier { get; set; }
        public bool Successful { get; set; }
        public string TerminalId { get; set; }
        public string PaymentTerminal { get; set; }
        public string PaymentSign { get; set; }
        public string PaymentSalesPoint { get; set; }
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// What was charged, tip included.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal Tip { get; set; }
        public decimal Withdrawal { get; set; }
        public decimal Rounding { get; set; }
        public string Reference { get; set; }

        /// <summary>
        /// CASH, COUPON, EFT (card) or OTHER.
        /// </summary>
        public string PaymentType { get; set; }
        public string CardType { get; set; }
        public string CardAID { get; set; }
        public List<CustomerRecieptRow> CustomerRecieptRow { get; set; }
        public List<ControlRecieptRow> ControlRecieptRow { get; set; }

        /// <summary>
        /// The kind of payment as the sale records it, a TypeOfPayment name.
        /// </summary>
        public string KassaPaymentType
        {
            get { return PaymentType == "EFT" ? TypeOfPayment.CARD.ToString() : PaymentType; }
        }
    }

    public class CustomerRecieptRow
    {
        public string Row { get; set; }
    }

    public class ControlRecieptRow : CustomerRecieptRow
    {
    }
}
