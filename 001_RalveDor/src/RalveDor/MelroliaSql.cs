/*
 * Holds string constants made with nameof, so each value is exactly its own member name and
 * changes if the member is renamed. There are no methods and no state.
 */
namespace RalveDor
{
    /// <summary>Hidden strings named by the callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaSql
    {
        /// <summary>
        /// As const fields, these values are copied into each caller when it compiles, so a changed
        /// value reaches a caller only after that caller is rebuilt.
        /// </summary>
        public const string ERR_rt3cq = nameof(ERR_rt3cq);
        public const string INSERT_INTO_store_transfer_line_serials_serialid__SerialID = nameof(INSERT_INTO_store_transfer_line_serials_serialid__SerialID);
        public const string SQL_1F080EDB = nameof(SQL_1F080EDB);
        public const string SQL_1F677151 = nameof(SQL_1F677151);
        public const string SQL_64EDD8F0 = nameof(SQL_64EDD8F0);
        public const string SQL_6EA51E00 = nameof(SQL_6EA51E00);
        public const string SQL_867AB04A = nameof(SQL_867AB04A);
        public const string SQL_956ED728 = nameof(SQL_956ED728);
        public const string SQL_993EE488 = nameof(SQL_993EE488);
        public const string SQL_9CE7563F = nameof(SQL_9CE7563F);
        public const string SQL_AFC3D545 = nameof(SQL_AFC3D545);
        public const string SQL_B468C58F = nameof(SQL_B468C58F);
        public const string SQL_B84A2F57 = nameof(SQL_B84A2F57);
        public const string SQL_BF51037E = nameof(SQL_BF51037E);
        public const string SQL_DA275EAB = nameof(SQL_DA275EAB);
        public const string WHERE_ = nameof(WHERE_);
        public const string ____0 = nameof(____0);
        /// <summary>
        /// Members with Arabic names follow the same rule, and the value is the identifier letter
        /// for letter, underscores included.
        /// </summary>
        public const string تعذر_حذف_الحركة = nameof(تعذر_حذف_الحركة);
        public const string حذف_الحركة_المرحلة = nameof(حذف_الحركة_المرحلة);
        public const string فشل_حذف_حجز_رقم_الحركة = nameof(فشل_حذف_حجز_رقم_الحركة);
    }
}
