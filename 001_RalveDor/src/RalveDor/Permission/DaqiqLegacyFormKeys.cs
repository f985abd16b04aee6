namespace RalveDor.Permission
{
    /// <summary>Current gate keys used by root forms still present in the menu tree.</summary>
    public static class DaqiqLegacyFormKeys
    {
        /// <summary>Sales invoice form host; leaf dispatchers carry their own keys.</summary>
        public const string FrmInvoice = "FrmInvoice";

        /// <summary>Voucher list screen.</summary>
        public const string FrmSanad = "FrmSanad";

        /// <summary>Chart of accounts screen.</summary>
        public const string FrmRegs = "FrmRegs";

        /// <summary>Voucher entry form.</summary>
        public const string FrmSanadAdd = "FrmSanadAdd";

        /// <summary>Quick voucher entry form.</summary>
        public const string FrmSanadAddQuick = "FrmSanadAddQuick";

        /// <summary>Items and services screen.</summary>
        public const string FrmItems = "FrmItems";

        /// <summary>Account statement report.</summary>
        public const string RptKashefHesab = "RptKashefHesab";

        /// <summary>Account movement report.</summary>
        public const string RptKashefArsedatHisabat = "RptKashefArsedatHisabat";
    }
}
