/*
 * Reads and writes mix designs, their numbered versions and the per-cubic-metre lines of each
 * version through one shared DatabaseAccess instance, using query texts from the UiStrings and
 * MessageTexts providers. Read methods fill and return a fresh DataTable. Save methods check their
 * input first, then run all their commands on the connection and transaction that InTransaction
 * hands to a lambda. Save methods report the outcome as a SaveResult instead of throwing. A
 * version must exist before SaveVersionLines can write lines to it: SaveMixDesign creates version
 * 1 for a new design, and CreateNewVersionFromExisting adds later ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Workshop
{
    public sealed class MixDesignService
    {
        /// <summary>
        /// One DatabaseAccess per service instance, shared by every method; each save opens its own
        /// transaction through it.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Success stays false unless a save gets through its transaction, so early validation
        /// returns carry only a Message and whatever ids the caller passed in.
        /// </summary>
        public sealed class SaveResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int MixDesignId { get; set; }
            public string MixDesignCode { get; set; }
            public int VersionId { get; set; }
            public int VersionNumber { get; set; }
        }

        /// <summary>
        /// SaveVersionLines sends only ItemUnitId, QtyPerM3, WastagePct and Notes; the other
        /// properties are not written by this class.
        /// </summary>
        public sealed class MixLineDto
        {
            public long LineId { get; set; }
            public int VersionId { get; set; }
            public int ItemUnitId { get; set; }
            public string ItemName { get; set; }
            public string UnitName { get; set; }
            public decimal QtyPerM3 { get; set; }
            public decimal WastagePct { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// The SQL is built by joining fragments with no parameters: the middle fragment is added
        /// only when includeInactive is false, and the last fragment is always appended after it.
        /// </summary>
        public DataTable GetMixDesigns(bool includeInactive)
        {
            DataTable dt = new DataTable();
            string sql = Localization2.UiStrings.Jdz();

            if (!includeInactive)
                sql += Localization2.UiStrings.JEA();

            sql += Localization2.UiStrings.JEa();

            _db.GetData(sql, null, dt);
            return dt;
        }

        public DataRow GetMixDesignById(int mixDesignId)
        {
            // Ids of zero or below return null without a database call, the same result as an id
            // with no row.
            if (mixDesignId <= 0)
                return null;

            DataTable dt = new DataTable();
            _db.GetData(
                Localization2.UiStrings.JEB(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = mixDesignId }
                },
                dt);

            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        public DataTable GetMixVersions(int mixDesignId)
        {
            // Unlike GetMixDesignById there is no guard here, so a non-positive id is still sent
            // to the database.
            DataTable dt = new DataTable();

            _db.GetData(
                Localization2.UiStrings.JEb(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = mixDesignId }
                },
                dt);

            return dt;
        }

        public DataTable GetVersionLines(int versionId)
        {
            DataTable dt = new DataTable();

            _db.GetData(
                Localization2.UiStrings.JEC(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = versionId }
                },
                dt);

            return dt;
        }

        public SaveResult SaveMixDesign(
            int mixDesignId,
            string mixDesignName,
            int finalItemUnitId,
            string strengthClass,
            decimal standardSlumpCm,
            decimal targetQtyM3,
            int? costCenterId,
            bool isActive,
            string notes,
            int currentUserId)
        {
            // MixDesignId starts as the caller's value so that an early return still echoes it; on
            // the create path it is replaced by the new id.
            SaveResult result = new SaveResult
            {
                MixDesignId = mixDesignId
            };

            // Null inputs become empty strings before trimming, so the name check below also
            // rejects null and all-space names.
            mixDesignName = (mixDesignName ?? string.Empty).Trim();
            strengthClass = (strengthClass ?? string.Empty).Trim();
            notes = (notes ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(mixDesignName))
            {
                result.Message = Localization2.UiStrings.JED();
                return result;
            }

            if (finalItemUnitId <= 0)
            {
                result.Message = Localization2.UiStrings.JEd();
                return result;
            }

            // Non-positive quantities fall back to defaults instead of failing, for example
            // targetQtyM3 of 0 is stored as 1.00 and a slump of -5 as 10.00.
            if (targetQtyM3 <= 0)
                targetQtyM3 = 1.00m;

            if (standardSlumpCm <= 0)
                standardSlumpCm = 10.00m;

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    // A mixDesignId of zero or below takes the create path; any positive id takes
                    // the update path.
                    if (mixDesignId <= 0)
                    {
                        string nextCode = Messages.MessageTexts.amz();

                        using (MySqlCommand cmdNext = new MySqlCommand(Messages.MessageTexts.aNA(), conn, tran))
                        {
                            // The scalar seeds the numeric part of the code: a null or DBNull
                            // result gives 1, and a result of 41 gives 42, which is formatted and
                            // appended to the prefix.
                            object next = cmdNext.ExecuteScalar();
                            int id = 1;

                            if (next != null && next != DBNull.Value)
                                id = Convert.ToInt32(next) + 1;

                            nextCode = Messages.MessageTexts.aNa() + id.ToString(Localization2.UiStrings.Guc());
                        }

                        using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNB(), conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.aDw(), MySqlDbType.VarChar, 30) { Value = nextCode });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.baC(), MySqlDbType.VarChar, 150) { Value = mixDesignName });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNb(), MySqlDbType.Int32) { Value = finalItemUnitId });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNC(), MySqlDbType.VarChar, 50) { Value = (object)strengthClass ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNc(), MySqlDbType.Decimal) { Value = standardSlumpCm });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aND(), MySqlDbType.Decimal) { Value = targetQtyM3 });
                            // A missing or non-positive cost centre is stored as DBNull rather
                            // than 0; the same applies to a non-positive user id two lines below.
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.cWO(), MySqlDbType.Int32) { Value = (costCenterId.HasValue && costCenterId.Value > 0 ? costCenterId.Value : (object)DBNull.Value) });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bYH(), MySqlDbType.Byte) { Value = isActive ? 1 : 0 });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bLT(), MySqlDbType.Int32) { Value = currentUserId > 0 ? currentUserId : (object)DBNull.Value });

                            // The scalar returned by this command becomes the new design's id, and
                            // the next command needs it.
                            result.MixDesignId = Convert.ToInt32(cmd.ExecuteScalar());
                            result.MixDesignCode = nextCode;
                        }

                        // Runs in the same transaction as the design command, so it sees the id
                        // just returned and ties the first version to it.
                        using (MySqlCommand cmdVersion = new MySqlCommand(Messages.MessageTexts.aNd(), conn, tran))
                        {
                            cmdVersion.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNE(), MySqlDbType.Int32) { Value = result.MixDesignId });
                            cmdVersion.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bLT(), MySqlDbType.Int32) { Value = currentUserId > 0 ? currentUserId : (object)DBNull.Value });
                            result.VersionId = Convert.ToInt32(cmdVersion.ExecuteScalar());
                            // VersionNumber is set to 1 here rather than read back from the
                            // database.
                            result.VersionNumber = 1;
                        }
                    }
                    else
                    {
                        // The update path sends the same fields as the create path except the
                        // generated code and the user id.
                        using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNe(), conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = mixDesignId });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.baC(), MySqlDbType.VarChar, 150) { Value = mixDesignName });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNb(), MySqlDbType.Int32) { Value = finalItemUnitId });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNC(), MySqlDbType.VarChar, 50) { Value = (object)strengthClass ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNc(), MySqlDbType.Decimal) { Value = standardSlumpCm });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aND(), MySqlDbType.Decimal) { Value = targetQtyM3 });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.cWO(), MySqlDbType.Int32) { Value = (costCenterId.HasValue && costCenterId.Value > 0 ? costCenterId.Value : (object)DBNull.Value) });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bYH(), MySqlDbType.Byte) { Value = isActive ? 1 : 0 });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            cmd.ExecuteNonQuery();
                        }

                        // The code is read back by id because the update path never generates one;
                        // VersionId and VersionNumber stay 0 on this path.
                        using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNF(), conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = mixDesignId });
                            result.MixDesignCode = Convert.ToString(cmd.ExecuteScalar());
                        }
                    }
                });

                result.Success = true;
                result.Message = Localization2.UiStrings.JEE();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ProjectReports.ErrorReporter.ReportError(ex, Localization2.UiStrings.JEe(), Localization2.UiStrings.JEF());
            }

            return result;
        }

        public SaveResult SaveVersionLines(
            int mixDesignId,
            int versionId,
            List<MixLineDto> lines,
            bool approve,
            string notes,
            int currentUserId)
        {
            SaveResult result = new SaveResult
            {
                MixDesignId = mixDesignId,
                VersionId = versionId
            };

            // Both checks return before any database work, leaving Success false.
            if (versionId <= 0)
            {
                result.Message = Localization2.UiStrings.JEf();
                return result;
            }

            if (lines == null || lines.Count == 0)
            {
                result.Message = Localization2.UiStrings.JEG();
                return result;
            }

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    // Reads the version's approval flag and number first, inside the transaction,
                    // so every later step only runs against a version that exists and is not
                    // approved.
                    using (MySqlCommand cmdVer = new MySqlCommand(Messages.MessageTexts.aNf(), conn, tran))
                    {
                        cmdVer.Parameters.Add(new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = versionId });

                        using (MySqlDataReader rd = cmdVer.ExecuteReader())
                        {
                            // No row for versionId throws, which ends the lambda before any write
                            // and lands in the catch below.
                            if (!rd.Read())
                                throw new InvalidOperationException(Messages.MessageTexts.aNG());

                            bool isApproved = Convert.ToBoolean(rd[Localization2.UiStrings.GAA()]);
                            int versionNo = Convert.ToInt32(rd[Localization2.UiStrings.fzs()]);
                            // VersionNumber is captured before the approval check so the success
                            // message can report it later.
                            result.VersionNumber = versionNo;

                            if (isApproved)
                                throw new InvalidOperationException(string.Format(Messages.MessageTexts.aNg(), versionNo));
                        }
                    }

                    // Runs this versionId command before any line is written; because it shares
                    // the transaction, the writes below come after it.
                    using (MySqlCommand cmdDelete = new MySqlCommand(Messages.MessageTexts.aNH(), conn, tran))
                    {
                        cmdDelete.Parameters.Add(new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = versionId });
                        cmdDelete.ExecuteNonQuery();
                    }

                    foreach (MixLineDto line in lines)
                    {
                        // Lines with no item or a quantity of zero or below are skipped silently,
                        // for example a row with QtyPerM3 = 0; if every line is skipped the call
                        // still reports success. WastagePct is passed through unchecked.
                        if (line.ItemUnitId <= 0 || line.QtyPerM3 <= 0)
                            continue;

                        using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNh(), conn, tran))
                        {
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = versionId });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.LwJ(), MySqlDbType.Int32) { Value = line.ItemUnitId });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.HLr(), MySqlDbType.Decimal) { Value = line.QtyPerM3 });
                            cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNI(), MySqlDbType.Decimal) { Value = line.WastagePct });
                            cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar, 300) { Value = (object)line.Notes ?? DBNull.Value });
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // When approve is true, two extra commands run after the lines in the same
                    // transaction: the first is keyed by design and version, the second by version
                    // with the user and notes.
                    if (approve)
                    {
                        using (MySqlCommand cmdApprove = new MySqlCommand(Messages.MessageTexts.aNi(), conn, tran))
                        {
                            cmdApprove.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNE(), MySqlDbType.Int32) { Value = mixDesignId });
                            cmdApprove.Parameters.Add(new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = versionId });
                            cmdApprove.ExecuteNonQuery();
                        }

                        using (MySqlCommand cmdUpdate = new MySqlCommand(Messages.MessageTexts.aNJ(), conn, tran))
                        {
                            cmdUpdate.Parameters.Add(new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = versionId });
                            cmdUpdate.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bLT(), MySqlDbType.Int32) { Value = currentUserId > 0 ? currentUserId : (object)DBNull.Value });
                            // Blank or whitespace notes are stored as DBNull, otherwise trimmed;
                            // the line notes above are passed untrimmed.
                            cmdUpdate.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar, 500) { Value = string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim() });
                            cmdUpdate.ExecuteNonQuery();
                        }
                    }
                });

                result.Success = true;
                // The approve message is formatted with the version number read at the start, for
                // example "3" for version 3.
                result.Message = approve
                    ? string.Format(Localization2.UiStrings.JEH(), result.VersionNumber)
                    : Localization2.UiStrings.JEg();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ProjectReports.ErrorReporter.ReportError(ex, Localization2.UiStrings.JEh(), Localization2.UiStrings.JEI());
            }

            return result;
        }

        public SaveResult CreateNewVersionFromExisting(int baseVersionId, int currentUserId)
        {
            SaveResult result = new SaveResult();

            if (baseVersionId <= 0)
            {
                result.Message = Localization2.UiStrings.JEi();
                return result;
            }

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    // These locals are filled step by step; each command below depends on the
                    // value the one before it produced.
                    int mixDesignId = 0;
                    int newVersionNo = 1;

                    using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNj(), conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = baseVersionId });
                        object o = cmd.ExecuteScalar();

                        // A base version that yields no design id throws, so nothing is created
                        // for an unknown version.
                        if (o == null || o == DBNull.Value)
                            throw new InvalidOperationException(Messages.MessageTexts.aNK());

                        mixDesignId = Convert.ToInt32(o);
                    }

                    using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNk(), conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNE(), MySqlDbType.Int32) { Value = mixDesignId });
                        // The new number is one more than the scalar returned for the design, for
                        // example a result of 3 gives version 4.
                        newVersionNo = Convert.ToInt32(cmd.ExecuteScalar()) + 1;
                    }

                    int newVersionId = 0;

                    using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNL(), conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNE(), MySqlDbType.Int32) { Value = mixDesignId });
                        cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNl(), MySqlDbType.Int32) { Value = newVersionNo });
                        cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNM(), MySqlDbType.Int32) { Value = baseVersionId });
                        cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bLT(), MySqlDbType.Int32) { Value = currentUserId > 0 ? currentUserId : (object)DBNull.Value });

                        // The new version's id comes back as the scalar and keys the next command.
                        newVersionId = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // Passes both the new and the base version ids, so it has to run after the new
                    // version row exists.
                    using (MySqlCommand cmd = new MySqlCommand(Messages.MessageTexts.aNm(), conn, tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNN(), MySqlDbType.Int32) { Value = newVersionId });
                        cmd.Parameters.Add(new MySqlParameter(Messages.MessageTexts.aNM(), MySqlDbType.Int32) { Value = baseVersionId });
                        cmd.ExecuteNonQuery();
                    }

                    // Result fields are set only at the end of the lambda, so if an earlier step
                    // throws they keep their initial values.
                    result.MixDesignId = mixDesignId;
                    result.VersionId = newVersionId;
                    result.VersionNumber = newVersionNo;
                });

                result.Success = true;
                result.Message = string.Format(Localization2.UiStrings.JEJ(), result.VersionNumber);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ProjectReports.ErrorReporter.ReportError(ex, Localization2.UiStrings.JEj(), Localization2.UiStrings.JEK());
            }

            return result;
        }

        public DataTable GetAvailableFinalProducts()
        {
            DataTable dt = new DataTable();
            // The final-product and raw-material lookups below take no parameters and return
            // whatever their fixed queries select.
            _db.GetData(Localization2.UiStrings.JEk(), null, dt);
            return dt;
        }

        public DataTable GetAvailableRawMaterials()
        {
            DataTable dt = new DataTable();
            _db.GetData(Localization2.UiStrings.JEL(), null, dt);
            return dt;
        }

        public DataTable CalculateBatchConsumption(int versionId, decimal batchQtyM3)
        {
            // A non-positive batch size is replaced by 1, so a request for 0 m3 returns the
            // figures for 1 m3.
            if (batchQtyM3 <= 0)
                batchQtyM3 = 1;

            DataTable dt = new DataTable();
            // Both the version id and the batch size are passed to the query, so the batch figures
            // are worked out in SQL and not in C#.
            _db.GetData(
                Localization2.UiStrings.JEl(),
                new[]
                {
                    new MySqlParameter(Localization2.UiStrings.JEc(), MySqlDbType.Int32) { Value = versionId },
                    new MySqlParameter(Localization2.UiStrings.JEM(), MySqlDbType.Decimal) { Value = batchQtyM3 }
                },
                dt);

            return dt;
        }
    }
}
