/*
 * Plain public-field holders for what was picked from an original invoice for a return: the
 * invoice header values in ReturnOriginPickResult and one ReturnOriginPickedLine per chosen line,
 * with no logic of their own.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.AppForms.WpfNative
{
    public sealed class ReturnOriginPickedLine
    {
        public int OriginDetailID;
        public int ItemUnitID;
        public string ItemName;
        public string ItemCode;
        public string Barcode;
        public int StoreID;
        public decimal ReturnQty;
        public decimal UnitPriceBC;
        public decimal CostBC;
        public decimal LineDiscountShareBC;
        public decimal LineTaxShareBC;
        public string BatchNo;
        public DateTime? ProductionDate;
        public DateTime? ExpiryDate;
    }

    public sealed class ReturnOriginPickResult
    {
        public int OriginInvoiceID;
        public string OriginInvoiceCode;
        public DateTime? OriginInvoiceDate;
        public int OriginAccID;
        public string OriginAccName;
        public decimal OriginHeaderDiscountBC;
        public decimal OriginTaxAmountBC;
        public decimal HeaderDiscountShareBC;
        public decimal TaxShareBC;
        /// <summary>
        /// Starts as an empty list, so a result with no chosen lines has an empty Lines, not null,
        /// unless a caller reassigns it.
        /// </summary>
        public List<ReturnOriginPickedLine> Lines = new List<ReturnOriginPickedLine>();
    }
}
