/*
 * Loads pharmacy prescriptions with their item lines, saves a header and its items in a single
 * InTransaction call, and checks whether a requested quantity fits an item's remaining allowance.
 * Both lookups pass their own condition text and one parameter to GetPrescriptionInternal, which
 * builds the header query and then loads the items by the header's id. SavePrescription writes the
 * header, runs the id-keyed command in cmdDel, upserts each usable item, and conditionally runs a
 * final command. CheckItemCoverage reloads through GetPrescription, so it sees whatever the last
 * committed save stored.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Pharmacy
{
    /// <summary>
    /// Holds no state beyond its DatabaseAccess instance.
    /// </summary>
    public class MelroliaPharmacyPrescriptionService
    {
        /// <summary>
        /// One instance serves every read and the save, so all calls made on a service object go
        /// through the same DatabaseAccess.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// A zero or negative id returns null without touching the database, and CheckItemCoverage
        /// relies on that null for its not-found reason.
        /// </summary>
        public PharmacyPrescriptionDto GetPrescription(long prescriptionId)
        {
            if (prescriptionId <= 0) return null;
            string sql = Localization2.UiStrings.JHy();
            return GetPrescriptionInternal(sql, new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.NL(), prescriptionId) });
        }
        /// <summary>
        /// Null, empty or whitespace input returns null; otherwise the number is trimmed before
        /// binding, so " RX1 " and "RX1" are looked up the same way.
        /// </summary>
        public PharmacyPrescriptionDto GetPrescriptionByNo(string prescriptionNo)
        {
            if (string.IsNullOrWhiteSpace(prescriptionNo)) return null;
            string sql = Localization2.UiStrings.JHZ();
            return GetPrescriptionInternal(sql, new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.JHz(), prescriptionNo.Trim()) });
        }

        /// <summary>
        /// The condition is spliced between a fixed prefix and suffix, so callers supply only the
        /// varying part and its parameters. Only the first header row is used, and items are
        /// queried by the id read from that row, not by the caller's parameter, which lets a lookup
        /// by number still load its items. Item columns other than the string ones are converted
        /// without a DBNull check, so a null there makes Convert throw InvalidCastException.
        /// </summary>
        private PharmacyPrescriptionDto GetPrescriptionInternal(string condition, MySqlParameter[] parameters)
        {
            DataTable dt = new DataTable();
            string sql = Localization2.UiStrings.JhA() + condition + Localization2.UiStrings.COQ();
            _db.GetData(sql, parameters, dt);
            if (dt.Rows.Count == 0) return null;
            var dto = MapPrescriptionHeader(dt.Rows[0]);
            DataTable itemsDt = new DataTable();
            string itemsSql = Localization2.UiStrings.Jha();
            _db.GetData(itemsSql, new MySqlParameter[]{ new MySqlParameter(Localization2.UiStrings.JhB(), dto.PrescriptionID) }, itemsDt);
            foreach (DataRow row in itemsDt.Rows)
            {
                dto.Items.Add(new PharmacyPrescriptionItemDto
                {
                    PrescriptionItemID = Convert.ToInt64(row[Localization2.UiStrings.cFs()]),
                    PrescriptionID = Convert.ToInt64(row[Localization2.UiStrings.cFr()]),
                    ItemUnitID = Convert.ToInt32(row[Localization2.UiStrings.UnitIdField()]),
                    ItemID = Convert.ToInt32(row[Localization2.UiStrings.bot()]),
                    ItemName = row[Localization2.UiStrings.ItemCodeField()]?.ToString() ?? string.Empty,
                    UnitName = row[Localization2.UiStrings.ItemNameField()]?.ToString() ?? string.Empty,
                    AllowedQty = Convert.ToDecimal(row[Localization2.UiStrings.ifr()]),
                    DispensedQty = Convert.ToDecimal(row[Localization2.UiStrings.ifS()]),
                    DosageInstructions = row[Localization2.UiStrings.ift()]?.ToString() ?? string.Empty
                });
            }
            return dto;
        }

        /// <summary>
        /// The three checks throw before any database work, so an empty item list never reaches the
        /// transaction. The id is kept in a local that the lambda overwrites on insert, and that
        /// local is what the method returns.
        /// </summary>
        public long SavePrescription(PharmacyPrescriptionDto dto, int userId)
        {
            if (dto == null) throw new ArgumentNullException(Localization2.UiStrings.Jhb());
            if (string.IsNullOrWhiteSpace(dto.PrescriptionNo)) throw new InvalidOperationException(Localization2.UiStrings.JhC());
            if (dto.Items == null || dto.Items.Count == 0) throw new InvalidOperationException(Localization2.UiStrings.Jhc());

            long prescriptionId = dto.PrescriptionID;
            _db.InTransaction((conn, trans) =>
            {
                // A positive id updates the existing header. Zero or less inserts one and reads
                // the new id from ExecuteScalar.
                if (prescriptionId > 0)
                {
                    using (var cmd = new MySqlCommand(Messages.MessageTexts.aoY(), conn, trans))
                    {
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.JhB(), prescriptionId);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.Jhz(), dto.PrescriptionNo.Trim());
                        cmd.Parameters.AddWithValue(Messages.MessageTexts.aoy(), dto.PrescriptionDate);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.JHG(), dto.DoctorID ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.JHl(), dto.PatientID ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Messages.MessageTexts.aoZ(), dto.Diagnosis ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Messages.MessageTexts.aoz(), dto.AttachmentPath ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.BZf(), dto.Notes ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (var cmd = new MySqlCommand(Messages.MessageTexts.aPA(), conn, trans))
                    {
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.Jhz(), dto.PrescriptionNo.Trim());
                        cmd.Parameters.AddWithValue(Messages.MessageTexts.aoy(), dto.PrescriptionDate);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.JHG(), dto.DoctorID ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.JHl(), dto.PatientID ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Messages.MessageTexts.aoZ(), dto.Diagnosis ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Messages.MessageTexts.aoz(), dto.AttachmentPath ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue(Localization2.UiStrings.BZf(), dto.Notes ?? (object)DBNull.Value);
                        // The user id is bound only on insert, and a zero or negative value is
                        // stored as DBNull.
                        cmd.Parameters.AddWithValue(Messages.MessageTexts.aPa(), userId > 0 ? userId : (object)DBNull.Value);
                        prescriptionId = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // Writing the new id back means a second save of the same object takes the
                    // update branch.
                    dto.PrescriptionID = prescriptionId;
                }

                // This command runs before the loop, on the same connection and transaction, so
                // each per-item lookup below sees its effect.
                using (var cmdDel = new MySqlCommand(Messages.MessageTexts.aPB(), conn, trans))
                {
                    cmdDel.Parameters.AddWithValue(Localization2.UiStrings.JhB(), prescriptionId);
                    cmdDel.ExecuteNonQuery();
                }

                foreach (var item in dto.Items)
                {
                    // Items with a non-positive unit id or quantity are skipped: neither inserted
                    // nor updated.
                    if (item.ItemUnitID <= 0 || item.AllowedQty <= 0) continue;
                    DataTable remDt = new DataTable();
                    using (var cmdRem = new MySqlCommand(Messages.MessageTexts.aPb(), conn, trans))
                    {
                        cmdRem.Parameters.AddWithValue(Localization2.UiStrings.cDA(), prescriptionId);
                        cmdRem.Parameters.AddWithValue(Localization2.UiStrings.ID(), item.ItemUnitID);
                        using (var adapter = new MySqlDataAdapter(cmdRem)) adapter.Fill(remDt);
                    }
                    // An existing line for this prescription and unit may not drop below the value
                    // in the column that GetPrescriptionInternal maps to DispensedQty. For
                    // example, an allowed quantity of 3 against 5 throws out of the lambda, while
                    // 5 or more updates that line by its own item id.
                    if (remDt.Rows.Count > 0) { decimal currentD = Convert.ToDecimal(remDt.Rows[0][Localization2.UiStrings.ifS()]); if (item.AllowedQty < currentD) throw new InvalidOperationException(string.Format(Messages.MessageTexts.aPC(), item.ItemName, item.AllowedQty, currentD)); using (var cmdUpd = new MySqlCommand(Messages.MessageTexts.aPc(), conn, trans)) { cmdUpd.Parameters.AddWithValue(Messages.MessageTexts.aPD(), item.AllowedQty); cmdUpd.Parameters.AddWithValue(Localization2.UiStrings.GBw(), item.DosageInstructions ?? (object)DBNull.Value); cmdUpd.Parameters.AddWithValue(Localization2.UiStrings.NL(), Convert.ToInt64(remDt.Rows[0][Localization2.UiStrings.cFs()])); cmdUpd.ExecuteNonQuery(); } }
                    else { using (var sqlItem = new MySqlCommand(Messages.MessageTexts.aPd(), conn, trans)) { sqlItem.Parameters.AddWithValue(Localization2.UiStrings.JhB(), prescriptionId); sqlItem.Parameters.AddWithValue(Localization2.UiStrings.ByB(), item.ItemUnitID); sqlItem.Parameters.AddWithValue(Messages.MessageTexts.aPD(), item.AllowedQty); sqlItem.Parameters.AddWithValue(Messages.MessageTexts.aPE(), item.DosageInstructions ?? (object)DBNull.Value); sqlItem.ExecuteNonQuery(); } }
                }
                
                var countItems = 0L;
                // The count query decides whether the follow-up command runs. A result of zero
                // skips it.
                using (var cmdCount = new MySqlCommand(Messages.MessageTexts.aPe(), conn, trans)) { cmdCount.Parameters.AddWithValue(Localization2.UiStrings.cDA(), prescriptionId); countItems = Convert.ToInt64(cmdCount.ExecuteScalar()); }
                if (countItems > 0) { using (var cmdFulfill = new MySqlCommand(Messages.MessageTexts.aPF(), conn, trans)) { cmdFulfill.Parameters.AddWithValue(Localization2.UiStrings.cDA(), prescriptionId); cmdFulfill.ExecuteNonQuery(); } }
            });
            return prescriptionId;
        }

        /// <summary>
        /// Reports failure through the return value and reason rather than by throwing. The lookup
        /// goes through GetPrescription, so a non-positive id gets the not-found reason.
        /// </summary>
        public bool CheckItemCoverage(long prescriptionId, int itemUnitId, decimal requestedQty, out decimal remainingQty, out string reason)
        {
            remainingQty = 0;
            reason = string.Empty;
            var prescription = GetPrescription(prescriptionId);
            if (prescription == null)
            {
                reason = Localization2.UiStrings.JhD();
                return false;
            }
            // Find returns the first line with the unit id, so only that line is checked if a unit
            // appears twice.
            var item = prescription.Items.Find(i => i.ItemUnitID == itemUnitId);
            if (item == null)
            {
                reason = Localization2.UiStrings.Jhd() + prescription.PrescriptionNo + Localization2.UiStrings.El();
                return false;
            }
            remainingQty = item.RemainingQty;
            // Equality passes: with 3 remaining, a request of 3 returns true and a request of 4
            // returns false with the formatted reason. The remaining quantity is set before this
            // test, so callers receive it on either result.
            if (requestedQty > remainingQty)
            {
                reason = string.Format(Localization2.UiStrings.JhE(), requestedQty, remainingQty, prescription.PrescriptionNo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Nullable columns are checked against DBNull before conversion. The name columns are read
        /// only if the result set contains them, so a header query without them still maps.
        /// IsDispensed is true only when the value converts to exactly 1. String columns use
        /// ToString, which turns DBNull into an empty string.
        /// </summary>
        private static PharmacyPrescriptionDto MapPrescriptionHeader(DataRow r)
        {
            return new PharmacyPrescriptionDto
            {
                PrescriptionID = Convert.ToInt64(r[Localization2.UiStrings.cFr()]),
                PrescriptionNo = r[Localization2.UiStrings.Jhe()]?.ToString() ?? string.Empty,
                PrescriptionDate = Convert.ToDateTime(r[Localization2.UiStrings.JhF()]),
                DoctorID = r[Localization2.UiStrings.cFp()] != DBNull.Value ? Convert.ToInt32(r[Localization2.UiStrings.cFp()]) : (int?)null,
                DoctorName = r.Table.Columns.Contains(Localization2.UiStrings.ifv()) ? r[Localization2.UiStrings.ifv()]?.ToString() ?? string.Empty : string.Empty,
                PatientID = r[Localization2.UiStrings.cFq()] != DBNull.Value ? Convert.ToInt32(r[Localization2.UiStrings.cFq()]) : (int?)null,
                PatientName = r.Table.Columns.Contains(Localization2.UiStrings.ifW()) ? r[Localization2.UiStrings.ifW()]?.ToString() ?? string.Empty : string.Empty,
                Diagnosis = r[Localization2.UiStrings.Jhf()]?.ToString() ?? string.Empty,
                AttachmentPath = r[Localization2.UiStrings.JhG()]?.ToString() ?? string.Empty,
                IsDispensed = Convert.ToInt32(r[Localization2.UiStrings.Jhg()]) == 1,
                DispensedInvoiceID = r[Localization2.UiStrings.JhH()] != DBNull.Value ? Convert.ToInt32(r[Localization2.UiStrings.JhH()]) : (int?)null,
                DispensedAt = r[Localization2.UiStrings.Jhh()] != DBNull.Value ? Convert.ToDateTime(r[Localization2.UiStrings.Jhh()]) : (DateTime?)null,
                Notes = r[Localization2.UiStrings.HA()]?.ToString() ?? string.Empty,
                CreatedByUserID = r[Localization2.UiStrings.gGq()] != DBNull.Value ? Convert.ToInt32(r[Localization2.UiStrings.gGq()]) : (int?)null
            };
        }
    }
}
