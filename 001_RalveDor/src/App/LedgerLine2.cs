/*
 * Holds one ledger line as public mutable fields, combining its center, register head and account
 * details. Net is derived from Debit and Credit on every read.
 */
using System;

namespace App
{
    internal sealed class LedgerLine2
    {
        public int CenterId;
        public string CenterCode;
        public string CenterName;
        public int RegHeadId;
        public string RegHeadCode;
        public DateTime Date;
        public int RegHeadType;
        public string SourceDocType;
        public string HeadNotes;
        public string LineNotes;
        public int AccountId;
        public string AccountCode;
        public string AccountName;
        public string AccountType;
        public decimal Debit;
        public decimal Credit;
        public bool IsWip;
        public bool IsCostRow;
        /// <summary>
        /// Debit minus credit, recomputed on each read: Debit 100 and Credit 40 give 60, while a
        /// credit-only line of 150 gives -150.
        /// </summary>
        public decimal Net { get { return Debit - Credit; } }
    }
}
