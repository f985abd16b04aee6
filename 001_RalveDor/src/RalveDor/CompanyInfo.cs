/*
 * Loads, caches and saves the single company record that the rest of the program reads for its
 * identity, currency settings and printed images. Data_Get and Data_Get_Current read every column
 * including the image BLOBs. Data_Get_Light reads only the identity and currency columns and marks
 * the images as not loaded. All three fill the properties from the first returned row through the
 * PopulateRow helpers. Save picks Insert or Update by whether any company row exists, and both
 * build their values through BuildMultiCurrencyParameters. Update reads the imagesNotLoaded flag
 * so that a light load followed by a save does not wipe the stored images.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Data;

using MySql.Data.MySqlClient;
using System.Windows.Forms;
using System.Drawing;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;

namespace RalveDor
{
    public partial class CompanyInfo : ClsStatic
    {


        [Key]
        public int CompanyID { get; set; }

        [Required]
        [MaxLength(200)]
        public string CompanyName { get; set; }

        [MaxLength(300)]
        public string Address { get; set; }

        [MaxLength(100)]
        public string Activity { get; set; }  // نشاط الشركة

        [MaxLength(250)]
        public string Phone { get; set; }      // هواتف

        [MaxLength(100)]
        public string Email { get; set; }

        [MaxLength(50)]
        public string CurrName { get; set; }   // العملة

        public int? BaseCurrencyID { get; set; }          // العملة الأساسية
        public bool AllowMultiCurrency { get; set; }      // تفعيل المتعدد

        public int? RealizedFxGainAccID { get; set; }     // مقبوضات متنوعة
        public int? RealizedFxLossAccID { get; set; }     // مصروفات متنوعة

        public int? UnrealizedFxGainAccID { get; set; }   // أرباح فروق عملة غير محققة
        public int? UnrealizedFxLossAccID { get; set; }   // خسائر فروق عملة غير محققة

        public byte[] Logo { get; set; }   // الشعار

        public byte[] StampImage { get; set; }
        public byte[] SignatureImage { get; set; }
        public byte[] SocialQrImage { get; set; }

        /// <summary>
        /// Decoded bitmap of Logo, set only by PopulateRowImages; GetCompanyLogo treats a non-null
        /// value as a cache and skips the database.
        /// </summary>
        public Image ComLogoImage { get; set; }

        // COMPANY

        public DataTable Dt_Get = new DataTable();
        /// <summary>
        /// Kept apart from Dt_Get so that Data_Get_Current does not replace the table filled by
        /// Data_Get or Data_Get_Light.
        /// </summary>
        public DataTable Dt_Get_Current = new DataTable();
        /// <summary>
        /// True after a light load, or after Update adopts an ID it found itself; in those cases a
        /// null image property means the image was never read, not that it is empty.
        /// </summary>
        private bool imagesNotLoaded;
        /*======================================
        *             GET DATA COMPANY
        ======================================*/
        public void Data_Get()
        {
            xSqlStr = @" SELECT CompanyID,CompanyName,Address,Phone,Email,CurrName,
                         Logo, StampImage, SignatureImage, SocialQrImage, Activity,
                         BaseCurrencyID, AllowMultiCurrency, RealizedFxGainAccID,
                         RealizedFxLossAccID, UnrealizedFxGainAccID, UnrealizedFxLossAccID
                         FROM company ";

            // A fresh table on every call drops rows and columns from earlier loads, so
            // RecordsCount and the row read below describe only this query.
            Dt_Get = new DataTable();
            xClsDb.GetData(xSqlStr, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;

            if (Dt_Get.Rows.Count > 0)
            {
                // Only the first row is used; when the table is empty the properties keep whatever
                // values they held before.
                PopulateFromCompanyRow(Dt_Get.Rows[0]);
            }
        }

        /*======================================
        *             GET CURRENT DATA COMPANY
        ======================================*/
        public void Data_Get_Current()
        {
            Dt_Get_Current = new DataTable();
            // FirstOrDefaultCompanySql is defined outside this code; whatever row it returns is
            // applied with full image loading, the same as Data_Get.
            xClsDb.GetData(FirstOrDefaultCompanySql, null, Dt_Get_Current);
            if (Dt_Get_Current.Rows.Count > 0)
            {
                PopulateFromCompanyRow(Dt_Get_Current.Rows[0]);
            }
        }

        /// <summary>
        /// تحميل الرؤوس والهوية فقط دون BLOBs قاعدة البيانات.
        /// </summary>
        public void Data_Get_Light()
        {
            xSqlStr = @" SELECT CompanyID,CompanyName,Address,Phone,Email,CurrName,Activity,
                         BaseCurrencyID, AllowMultiCurrency, RealizedFxGainAccID,
                         RealizedFxLossAccID, UnrealizedFxGainAccID, UnrealizedFxLossAccID
                         FROM company ";

            Dt_Get = new DataTable();
            xClsDb.GetData(xSqlStr, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;

            if (Dt_Get.Rows.Count > 0)
            {
                var r = Dt_Get.Rows[0];
                PopulateRowIdentity(r);
                // Update skips image columns that are still null after this light load, so the
                // saved images are kept.
                Logo = null;
                StampImage = SignatureImage = SocialQrImage = null;
                ComLogoImage = null;
                // Update checks this flag before it builds its column list.
                imagesNotLoaded = true;
            }
        }

        private void PopulateFromCompanyRow(DataRow r)
        {
            // Cleared first because a full row carries the image columns, so after this call a
            // null image property really stands for an empty column.
            imagesNotLoaded = false;
            PopulateRowIdentity(r);
            PopulateRowImages(r);
            PopulateRowStamps(r);
        }

        private void PopulateRowIdentity(DataRow r)
        {
            // Convert.ToInt32 throws on DBNull, so a row with a NULL CompanyID fails here; the
            // string fields below become empty strings on DBNull instead.
            CompanyID = Convert.ToInt32(r[FieldCompanyId]);
            CompanyName = Convert.ToString(r[FieldCompanyName]);
            Address = Convert.ToString(r[FieldAddress]);
            Phone = Convert.ToString(r[FieldPhone]);
            Activity = Convert.ToString(r[FieldActivity]);
            Email = Convert.ToString(r[FieldEmail]);
            CurrName = Convert.ToString(r[FieldCurrencyName]);

            // A row without the column, or one holding NULL, leaves BaseCurrencyID null rather
            // than zero, so "no base currency" stays different from ID 0.
            if (r.Table.Columns.Contains(FieldBaseCurrencyId) && r[FieldBaseCurrencyId] != DBNull.Value)
                BaseCurrencyID = Convert.ToInt32(r[FieldBaseCurrencyId]);
            else
                BaseCurrencyID = null;

            // A missing column or a NULL reads as false, which keeps multi-currency switched off.
            if (r.Table.Columns.Contains(FieldAllowMultiCurrency) && r[FieldAllowMultiCurrency] != DBNull.Value)
                AllowMultiCurrency = Convert.ToBoolean(r[FieldAllowMultiCurrency]);
            else
                AllowMultiCurrency = false;

            RealizedFxGainAccID = ReadOptionalInt(r, FieldRealizedFxGainAccId);
            RealizedFxLossAccID = ReadOptionalInt(r, FieldRealizedFxLossAccId);
            UnrealizedFxGainAccID = ReadOptionalInt(r, FieldUnrealizedFxGainAccId);
            UnrealizedFxLossAccID = ReadOptionalInt(r, FieldUnrealizedFxLossAccId);
        }

        private void PopulateRowImages(DataRow r)
        {
            // The as-cast yields null for DBNull or any other non-byte value, so a NULL logo leads
            // to the else branch below.
            Logo = r[FieldLogo] as byte[];

            if (Logo != null && Logo.Length > 0)
            {
                try
                {
                    // The decoded image is copied into a new Bitmap so that the MemoryStream can
                    // be disposed; GDI+ needs the source stream of an image from FromStream to
                    // stay open.
                    using (var ms = new MemoryStream(Logo))
                    using (var original = Image.FromStream(ms))
                        ComLogoImage = new Bitmap(original);
                }
                catch (ArgumentException)
                {
                    ComLogoImage = null;
                }
                catch (OutOfMemoryException)
                {
                    ComLogoImage = null;
                }
            }
            else
            {
                ComLogoImage = null;
            }
        }

        private void PopulateRowStamps(DataRow r)
        {
            StampImage = r[FieldStampImage] as byte[];
            SignatureImage = r[FieldSignatureImage] as byte[];
            SocialQrImage = r[FieldSocialQr] as byte[];
        }
        /*======================================
        *               INSERT DATA 
        ======================================*/
        public bool Insert()
        {
            var xSqlChk = @" SELECT COUNT(*) FROM company LIMIT 1";
            // When a row already exists, Insert writes nothing; it only adopts the existing ID
            // into the saved settings, tells the user, and returns false.
            if (Convert.ToInt32(xClsDb.ExecuteScalar(xSqlChk, null)) > 0)
            {
                var existingId = xClsDb.ExecuteScalar(MultiCurrencyHardening.FirstCompanyIdSql, null);
                if (existingId != null && existingId != DBNull.Value)
                {
                    CompanyID = Convert.ToInt32(existingId);
                    global::App.AppSettings2.Default.CompanyID = CompanyID;
                }
                MessageBox.Show(FrmName_Company__Fun_insert_data__The_company_s_data_has_previously_been_entered, MM_General_MsgBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            var compat = new MultiCurrencyDbCompat(xClsDb);
            var insertColumns = new List<string>
            {
                FieldCompanyName, FieldAddress, FieldPhone, FieldEmail, FieldLogo,
                FieldStampImage, FieldSignatureImage, FieldSocialQr, FieldActivity,
                FieldCurrencyName, FieldBaseCurrencyId, FieldAllowMultiCurrency,
                FieldRealizedFxGainAccId, FieldRealizedFxLossAccId, FieldUnrealizedFxGainAccId,
                FieldUnrealizedFxLossAccId
            };
            // The final false argument goes to BuildInsertSql unchanged; the column names here
            // match the parameter names built by BuildMultiCurrencyParameters.
            xSqlStr = compat.BuildInsertSql(FieldTableCompany, insertColumns, false);
            // false leaves out the CompanyID parameter, since the new row's ID comes back from
            // ExecuteInsertGetId.
            var xParams = BuildMultiCurrencyParameters(false);
            var insertedId = xClsDb.ExecuteInsertGetId(xSqlStr, xParams);
            CompanyPrintMedia.Invalidate();
            // Only a positive returned ID is stored. Insert returns true in either case, so a
            // caller cannot tell from the result alone whether an ID was received.
            if (insertedId > 0)
            {
                CompanyID = (int)insertedId;
                global::App.AppSettings2.Default.CompanyID = CompanyID;
            }
            return true;
        }

        /*======================================
        *             UPDATE DATA 
        ======================================*/
        public bool Update()
        {
            // An object that was never loaded has CompanyID 0. It takes the first row's ID, and
            // imagesNotLoaded is set because its image properties were never read from that row.
            if (CompanyID <= 0)
            {
                var existingId = xClsDb.ExecuteScalar(MultiCurrencyHardening.FirstCompanyIdSql, null);
                if (existingId != null && existingId != DBNull.Value)
                {
                    CompanyID = Convert.ToInt32(existingId);
                    imagesNotLoaded = true;
                }
            }
            // BLOB values are always passed as parameters, never inlined.
            var compat = new MultiCurrencyDbCompat(xClsDb);
            var setColumns = new List<string>
            {
                FieldCompanyName, FieldAddress, FieldPhone, FieldEmail, FieldLogo,
                FieldStampImage, FieldSignatureImage, FieldSocialQr,
                FieldActivity, FieldCurrencyName
            };
            // Null properties become DBNull in the row, except images this object never loaded.
            setColumns.Add(FieldBaseCurrencyId);
            setColumns.Add(FieldAllowMultiCurrency);
            setColumns.Add(FieldRealizedFxGainAccId);
            setColumns.Add(FieldRealizedFxLossAccId);
            setColumns.Add(FieldUnrealizedFxGainAccId);
            setColumns.Add(FieldUnrealizedFxLossAccId);
            // Example: after Data_Get_Light, Logo is null, so the Logo column is dropped and keeps
            // its stored bytes. If the user then assigned a new Logo, it is non-null and stays in
            // the list. After a full load the flag is false, so a null Logo clears the column.
            if (imagesNotLoaded)
                setColumns.RemoveAll(c => (c == FieldLogo && Logo == null) || (c == FieldStampImage && StampImage == null)
                    || (c == FieldSignatureImage && SignatureImage == null) || (c == FieldSocialQr && SocialQrImage == null));
            xSqlStr = compat.BuildUpdateSql(FieldTableCompany, setColumns, FieldCompanyId);
            // true adds the CompanyID parameter, which supplies the value for the key column named
            // in BuildUpdateSql.
            var xParams = BuildMultiCurrencyParameters(true);
            xClsDb.RunSql(xSqlStr, xParams);
            // Update always writes CompanyID back to the settings, including 0 when no row was
            // found and the ID could not be adopted.
            global::App.AppSettings2.Default.CompanyID = CompanyID;
            CompanyPrintMedia.Invalidate();
            return true;
        }

        /*======================================
        *          SAVE DATA سواء جديد أو تحديث
        ======================================*/
        public bool Save()
        {
            var xSqlChk = @" SELECT COUNT(*) FROM company LIMIT 1";

            // A null scalar counts as zero rows and leads to Insert. Insert repeats the count
            // itself, so it still refuses if a row appears between the two checks.
            bool result = Convert.ToInt32(xClsDb.ExecuteScalar(xSqlChk, null) ?? 0) > 0
                ? Update()
                : Insert();

            if (result)
                CompanyPrintMedia.Invalidate();

            return result;
        }

        private MySqlParameter[] BuildMultiCurrencyParameters(bool includeCompanyId)
        {
            // The three image checks run before any parameter is built, so whatever ValidateImage
            // does happens before the database is touched.
            CompanyPrintMedia.ValidateImage(StampImage, FieldStampImage);
            CompanyPrintMedia.ValidateImage(SignatureImage, FieldSignatureImage);
            CompanyPrintMedia.ValidateImage(SocialQrImage, FieldSocialQrImage);

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(FieldCompanyName, MySqlDbType.VarChar) { Value = CompanyName ?? string.Empty },
                new MySqlParameter(FieldAddress, MySqlDbType.VarChar) { Value = Address ?? string.Empty },
                new MySqlParameter(FieldPhone, MySqlDbType.VarChar) { Value = Phone ?? string.Empty },
                new MySqlParameter(FieldEmail, MySqlDbType.VarChar) { Value = Email ?? string.Empty },
                new MySqlParameter(FieldCurrencyName, MySqlDbType.VarChar) { Value = CurrName ?? string.Empty },
                new MySqlParameter(FieldActivity, MySqlDbType.VarChar) { Value = Activity ?? string.Empty },
                new MySqlParameter(FieldLogo, MySqlDbType.LongBlob) { Value = (object)Logo ?? DBNull.Value },
                new MySqlParameter(FieldStampImage, MySqlDbType.LongBlob) { Value = (object)StampImage ?? DBNull.Value },
                new MySqlParameter(FieldSignatureImage, MySqlDbType.LongBlob) { Value = (object)SignatureImage ?? DBNull.Value },
                new MySqlParameter(FieldSocialQr, MySqlDbType.LongBlob) { Value = (object)SocialQrImage ?? DBNull.Value },
                new MySqlParameter(FieldBaseCurrencyId, MySqlDbType.Int32) { Value = (object)BaseCurrencyID ?? DBNull.Value },
                new MySqlParameter(FieldAllowMultiCurrency, MySqlDbType.Bit) { Value = AllowMultiCurrency },
                new MySqlParameter(FieldRealizedFxGainAccId, MySqlDbType.Int32) { Value = (object)RealizedFxGainAccID ?? DBNull.Value },
                new MySqlParameter(FieldRealizedFxLossAccId, MySqlDbType.Int32) { Value = (object)RealizedFxLossAccID ?? DBNull.Value },
                new MySqlParameter(FieldUnrealizedFxGainAccId, MySqlDbType.Int32) { Value = (object)UnrealizedFxGainAccID ?? DBNull.Value },
                new MySqlParameter(FieldUnrealizedFxLossAccId, MySqlDbType.Int32) { Value = (object)UnrealizedFxLossAccID ?? DBNull.Value }
            };

            if (includeCompanyId)
                parameters.Add(new MySqlParameter(FieldCompanyId, MySqlDbType.Int32) { Value = CompanyID });

            return parameters.ToArray();
        }

        /// <summary>
        /// Converts a column to int? whatever numeric type the driver returns. A missing column, a
        /// NULL, or a value outside the int range gives null rather than an exception.
        /// </summary>
        private int? ReadOptionalInt(DataRow row, string columnName)
        {
            if (row == null || string.IsNullOrWhiteSpace(columnName))
                return null;

            if (!row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return null;

            var value = row[columnName];
            if (value is int intValue)
                return intValue;
            if (value is short shortValue)
                return shortValue;
            if (value is byte byteValue)
                return byteValue;
            if (value is sbyte sbyteValue)
                return sbyteValue;
            if (value is ushort ushortValue)
                return ushortValue;
            // Unsigned and 64-bit values are range-checked before the cast, e.g. a long of
            // 3000000000 gives null instead of wrapping to a negative number.
            if (value is uint uintValue)
                return uintValue <= int.MaxValue ? (int)uintValue : (int?)null;
            if (value is long longValue)
                return longValue >= int.MinValue && longValue <= int.MaxValue ? (int)longValue : (int?)null;
            if (value is ulong ulongValue)
                return ulongValue <= int.MaxValue ? (int)ulongValue : (int?)null;
            // The decimal cast truncates toward zero, so 12.7 becomes 12.
            if (value is decimal decimalValue)
                return decimalValue >= int.MinValue && decimalValue <= int.MaxValue ? (int)decimalValue : (int?)null;

            // Any other type goes through its string form: "42" parses to 42, while "abc" or a
            // double such as "12.5" gives null.
            return int.TryParse(Convert.ToString(value), out int parsedValue) ? parsedValue : (int?)null;
        }

        public Image GetCompanyLogo()
        {
            // When the company has no logo, ComLogoImage stays null, so every call runs the full
            // Data_Get query again, BLOBs included.
            if (ComLogoImage != null)
                return ComLogoImage;

            Data_Get();
            return ComLogoImage;
        }

        public Image ByteArrayToImage(byte[] bytes)
        {
            // دالة الشعار المستقلة تحمي أيضاً من بايتات تالفة أو غير صورية.
            if (bytes == null || bytes.Length == 0) return null;
            // Uses the same decode-and-copy steps as PopulateRowImages, but returns the result and
            // leaves the object's own fields alone.
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var original = Image.FromStream(ms))
                    return new Bitmap(original);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (OutOfMemoryException)
            {
                return null;
            }
        }
    }
}
