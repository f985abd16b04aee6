/*
 * Manages scale profiles, the per-profile item links that feed a scale, and sync jobs, all stored
 * through DatabaseAccess. Every public method first calls EnsureSchema, which checks the required
 * tables, columns and indexes once per process until a registered callback clears the cached
 * result. Saving profiles and item links normalizes and validates input, then writes inside one
 * transaction. A sync reads the eligible item lines, writes a CSV or clear file to the first
 * writable export directory, and for one connection type also pushes the same text over TCP. It
 * then records a job row, one detail row per line, and for normal syncs a status update on each
 * link.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using ItemEditor;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RalveDor.AppForms.Invoice
{
    public sealed class ScaleSyncService
    {
        /// <summary>
        /// Database gateway shared by every query and transaction in this instance; a new
        /// DatabaseAccess is created when the constructor gets null.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Guards _schemaReady for both the validation pass and the reset callback, and is static,
        /// so all instances share one schema check.
        /// </summary>
        private static readonly object _schemaLock = new object();
        /// <summary>
        /// Static flag: once true, EnsureSchema returns without touching the database until the
        /// registered callback sets it back to false.
        /// </summary>
        private static bool _schemaReady;

        /// <summary>
        /// Registers a reset callback with MelroliaDatabaseContext under a UiStrings key; whenever
        /// that callback runs, the next EnsureSchema call validates the schema again.
        /// </summary>
        static ScaleSyncService()
        {
            MelroliaDatabaseContext.Register(Localization2.UiStrings.Hpx(), () =>
            {
                lock (_schemaLock)
                    _schemaReady = false;
            });
        }

        public ScaleSyncService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        public void EnsureSchema()
        {
            // Fast path read outside the lock so the common case after the first validation costs
            // no locking.
            if (_schemaReady)
                return;

            lock (_schemaLock)
            {
                // Second check inside the lock: another thread may have finished validation while
                // this one waited.
                if (_schemaReady)
                    return;

                // The application-wide check runs before the per-table checks; any validation call
                // that throws leaves _schemaReady false, so the next call retries the whole
                // sequence.
                MelroliaSchemaContract.ValidateApplicationSchema(_db, false);

                MelroliaSchemaContract.ValidateRequiredColumns(_db, Localization2.UiStrings.ceV(), new[]
                {
                    Localization2.UiStrings.cev(), Localization2.UiStrings.ByF(),
                    Localization2.UiStrings.frv(), Localization2.UiStrings.frW(),
                    Localization2.UiStrings.frw(), Localization2.UiStrings.aWI(),
                    Localization2.UiStrings.frX(), Localization2.UiStrings.HpY(),
                    Localization2.UiStrings.frY(), Localization2.UiStrings.fry(),
                    Localization2.UiStrings.frZ(), Localization2.UiStrings.frz(),
                    Localization2.UiStrings.fSA(), Localization2.UiStrings.fSa(),
                    Localization2.UiStrings.fSB(), Localization2.UiStrings.fSb(),
                    Localization2.UiStrings.fSC(), Localization2.UiStrings.fSc(),
                    Localization2.UiStrings.fSD(), Localization2.UiStrings.fSd(),
                    Localization2.UiStrings.Hpe(), Localization2.UiStrings.frx(),
                    Localization2.UiStrings.Hpy(), Localization2.UiStrings.HpZ(),
                    Localization2.UiStrings.ByJ(), Localization2.UiStrings.tR(),
                    Localization2.UiStrings.HA(), Localization2.UiStrings.HB(),
                    Localization2.UiStrings.HC()
                });

                MelroliaSchemaContract.ValidateRequiredColumns(_db, Localization2.UiStrings.ceW(), new[]
                {
                    Localization2.UiStrings.cew(), Localization2.UiStrings.UnitIdField(),
                    Localization2.UiStrings.cev(), Localization2.UiStrings.fIC(),
                    Localization2.UiStrings.Hpz(), Localization2.UiStrings.HpF(),
                    Localization2.UiStrings.Hpf(), Localization2.UiStrings.HpG(),
                    Localization2.UiStrings.Hpg(), Localization2.UiStrings.HpH(),
                    Localization2.UiStrings.tR(), Localization2.UiStrings.fsl(),
                    Localization2.UiStrings.Hph(), Localization2.UiStrings.HpI(),
                    Localization2.UiStrings.HQA(), Localization2.UiStrings.fsM(),
                    Localization2.UiStrings.HQa(), Localization2.UiStrings.HA(),
                    Localization2.UiStrings.HC()
                });

                MelroliaSchemaContract.ValidateRequiredColumns(_db, Localization2.UiStrings.edA(), new[]
                {
                    Localization2.UiStrings.fsm(), Localization2.UiStrings.cev(),
                    Localization2.UiStrings.CZO(), Localization2.UiStrings.fsN(),
                    Localization2.UiStrings.Bzd(), Localization2.UiStrings.fsn(),
                    Localization2.UiStrings.fso(), Localization2.UiStrings.fsP(),
                    Localization2.UiStrings.Ehb(), Localization2.UiStrings.tt(),
                    Localization2.UiStrings.fsp(), Localization2.UiStrings.HA()
                });

                MelroliaSchemaContract.ValidateRequiredColumns(_db, Localization2.UiStrings.edB(), new[]
                {
                    Localization2.UiStrings.adF(), Localization2.UiStrings.fsm(),
                    Localization2.UiStrings.cew(), Localization2.UiStrings.bot(),
                    Localization2.UiStrings.UnitIdField(), Localization2.UiStrings.HQB(),
                    Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.MZ(),
                    Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.PriceAltField(),
                    Localization2.UiStrings.Bzd(), Localization2.UiStrings.HQb(),
                    Localization2.UiStrings.HB()
                });

                // Index checks follow the column checks for the same four tables, in the same
                // table order.
                MelroliaSchemaContract.ValidateRequiredIndexes(_db, Localization2.UiStrings.ceW(), new[]
                {
                    Localization2.UiStrings.Hpi(),
                    Localization2.UiStrings.HpJ(),
                    Localization2.UiStrings.Hpj()
                });
                MelroliaSchemaContract.ValidateRequiredIndexes(_db, Localization2.UiStrings.ceV(), new[]
                {
                    Localization2.UiStrings.HQC()
                });
                MelroliaSchemaContract.ValidateRequiredIndexes(_db, Localization2.UiStrings.edA(), new[]
                {
                    Localization2.UiStrings.HQc(),
                    Localization2.UiStrings.HQD()
                });
                MelroliaSchemaContract.ValidateRequiredIndexes(_db, Localization2.UiStrings.edB(), new[]
                {
                    Localization2.UiStrings.HQd(),
                    Localization2.UiStrings.HQE(),
                    Localization2.UiStrings.HQe()
                });

                // Set only after every column and index check has returned without throwing.
                _schemaReady = true;
            }
        }

        public DataTable GetProfilesTable()
        {
            EnsureSchema();
            var table = new DataTable();
            _db.GetData(Localization2.UiStrings.HQF(), null, table);
            return table;
        }

        /// <summary>
        /// Returns the profile whose id column equals profileId, or else the first row of the
        /// table, so an unknown id such as 0 still yields a profile when any exist; null only when
        /// the table is empty.
        /// </summary>
        public ScaleProfileDto GetProfile(int profileId)
        {
            var table = GetProfilesTable();
            var row = table.Rows.Cast<DataRow>()
                .FirstOrDefault(x => ToInt(x[Localization2.UiStrings.cev()]) == profileId)
                ?? table.Rows.Cast<DataRow>().FirstOrDefault();
            return row == null ? null : Map(row);
        }

        /// <summary>
        /// Trims and clamps the profile in place, validates its barcode layout, then writes it in
        /// one transaction; the caller's object is modified even if validation later throws.
        /// </summary>
        public void SaveProfile(ScaleProfileDto profile)
        {
            EnsureSchema();
            if (profile == null) throw new ArgumentNullException(Localization2.UiStrings.GBq());
            NormalizeProfile(profile);
            ValidateProfile(profile);

            _db.InTransaction(delegate ()
            {
                // When this profile becomes the default, a fixed statement runs first in the same
                // transaction, before the insert or update writes the new default flag.
                if (profile.IsDefault)
                    _db.RunSql(Messages.MessageTexts.wD(), null);

                // Numeric form of the normalized connection type: 0, 1 or 2 as mapped by
                // ConnectionTypeToDb; the text form is sent as a separate parameter.
                var connectionType = ConnectionTypeToDb(profile.ConnectionType);
                MySqlParameter[] parameters =
                {
                    new MySqlParameter(Localization2.UiStrings.ByE(), MySqlDbType.Int32) { Value = profile.ScaleProfileID },
                    new MySqlParameter(Messages.MessageTexts.WJ(), MySqlDbType.VarChar) { Value = profile.ProfileName },
                    new MySqlParameter(Messages.MessageTexts.wd(), MySqlDbType.VarChar) { Value = NullableText(profile.ScaleModel) },
                    new MySqlParameter(Messages.MessageTexts.wE(), MySqlDbType.VarChar) { Value = NullableText(profile.VendorName) },
                    new MySqlParameter(Messages.MessageTexts.we(), MySqlDbType.VarChar) { Value = profile.ConnectionType },
                    new MySqlParameter(Messages.MessageTexts.wF(), MySqlDbType.VarChar) { Value = NullableText(profile.IPAddress) },
                    new MySqlParameter(Messages.MessageTexts.wf(), MySqlDbType.Int32) { Value = profile.Port },
                    new MySqlParameter(Messages.MessageTexts.wG(), MySqlDbType.VarChar) { Value = NullableText(profile.ExportPath) },
                    new MySqlParameter(Messages.MessageTexts.Wj(), MySqlDbType.VarChar) { Value = NullableText(profile.BarcodePrefix) },
                    new MySqlParameter(Messages.MessageTexts.WK(), MySqlDbType.Int32) { Value = profile.BarcodeLength },
                    new MySqlParameter(Messages.MessageTexts.Wk(), MySqlDbType.Int32) { Value = profile.PluStart },
                    new MySqlParameter(Messages.MessageTexts.WL(), MySqlDbType.Int32) { Value = profile.PluLength },
                    new MySqlParameter(Messages.MessageTexts.Wl(), MySqlDbType.Byte) { Value = profile.PrimaryValueKind },
                    new MySqlParameter(Messages.MessageTexts.WM(), MySqlDbType.Int32) { Value = profile.PrimaryValueKind == 0 ? (object)DBNull.Value : profile.PrimaryValueStart },
                    new MySqlParameter(Messages.MessageTexts.Wm(), MySqlDbType.Int32) { Value = profile.PrimaryValueKind == 0 ? (object)DBNull.Value : profile.PrimaryValueLength },
                    new MySqlParameter(Messages.MessageTexts.WN(), MySqlDbType.Int32) { Value = profile.PrimaryValueDecimals },
                    new MySqlParameter(Messages.MessageTexts.Wn(), MySqlDbType.Byte) { Value = profile.SecondaryValueKind },
                    new MySqlParameter(Messages.MessageTexts.WO(), MySqlDbType.Int32) { Value = profile.SecondaryValueKind == 0 ? (object)DBNull.Value : profile.SecondaryValueStart },
                    new MySqlParameter(Messages.MessageTexts.Wo(), MySqlDbType.Int32) { Value = profile.SecondaryValueKind == 0 ? (object)DBNull.Value : profile.SecondaryValueLength },
                    new MySqlParameter(Messages.MessageTexts.WP(), MySqlDbType.Int32) { Value = profile.SecondaryValueDecimals },
                    new MySqlParameter(Messages.MessageTexts.wg(), MySqlDbType.Byte) { Value = connectionType },
                    new MySqlParameter(Localization2.UiStrings.kWz(), MySqlDbType.Byte) { Value = profile.IsDefault ? 1 : 0 },
                    new MySqlParameter(Localization2.UiStrings.fpl(), MySqlDbType.Byte) { Value = profile.IsActive ? 1 : 0 },
                    new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar) { Value = NullableText(profile.Notes) }
                };

                // A positive id selects the update statement; 0 or less selects the insert, with
                // the same parameter array for both.
                if (profile.ScaleProfileID > 0)
                    _db.RunSql(Messages.MessageTexts.wH(), parameters);
                else
                    _db.RunSql(Messages.MessageTexts.wh(), parameters);

                // Runs inside the same transaction, so a failure here also rolls back the profile
                // write.
                UpdateIncompleteJobs();
            });
        }

        public DataTable GetScaleItemsTable(int scaleProfileId)
        {
            EnsureSchema();
            var table = new DataTable();
            _db.GetData(Localization2.UiStrings.HQf(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.HpP(), MySqlDbType.Int32) { Value = scaleProfileId },
                new MySqlParameter(Localization2.UiStrings.HQG(), MySqlDbType.Int32) { Value = 5 }
            }, table);
            return table;
        }

        /// <summary>
        /// Replaces the stored item links of a profile with the rows of the given table; throws for
        /// a profile id of 0 or less, does nothing for a null table, and validates all rows before
        /// opening the transaction.
        /// </summary>
        public void SaveScaleItems(int scaleProfileId, DataTable table)
        {
            EnsureSchema();
            if (scaleProfileId <= 0) throw new InvalidOperationException(Localization2.UiStrings.HQg());
            if (table == null) return;
            ValidateScaleItems(scaleProfileId, table);

            _db.InTransaction(delegate ()
            {
                // The first statement is keyed only by the profile id and runs before any row is
                // written, all inside one transaction so a failing row leaves the stored links as
                // they were.
                _db.RunSql(Messages.MessageTexts.WW(), new[] { new MySqlParameter(Localization2.UiStrings.HpP(), MySqlDbType.Int32) { Value = scaleProfileId } });

                foreach (DataRow row in table.Rows)
                {
                    // Rows marked Deleted in the DataTable are skipped; their values can no longer
                    // be read through the indexer.
                    if (row.RowState == DataRowState.Deleted) continue;
                    var itemUnitId = ToInt(row[Localization2.UiStrings.UnitIdField()]);
                    var plu = ToText(row[Localization2.UiStrings.fIC()]);
                    var active = ToBool(row[Localization2.UiStrings.tR()]);
                    var manualOnly = ToBool(row[Localization2.UiStrings.fsl()]);
                    ToBool(row[Localization2.UiStrings.Hpf()]);
                    var pluSource = ToText(row[Localization2.UiStrings.HpF()]);
                    // Rows without a positive item unit id are never written, whatever their other
                    // columns hold.
                    if (itemUnitId <= 0) continue;
                    // A row is written only when it has a PLU or is active, manual-only or has a
                    // PLU source; a row with none of these is left out.
                    if (!string.IsNullOrWhiteSpace(plu) || active || manualOnly || !string.IsNullOrWhiteSpace(pluSource))
                    {
                        // A row that passed the test above but has a blank PLU is still skipped.
                        // ValidateScaleItems has already thrown for active or manual-only rows
                        // without a PLU, so this mainly drops rows that have only a PLU source.
                        if (string.IsNullOrWhiteSpace(plu)) continue;

                        _db.RunSql(Messages.MessageTexts.Ww(), BuildScaleItemParameters(scaleProfileId, row));
                    }
                }
            });
        }

        /// <summary>
        /// Reads recent sync jobs for a profile; maxRows is clamped to at least 1, so 0 or -5
        /// becomes 1.
        /// </summary>
        public DataTable GetSyncJobs(int scaleProfileId, int maxRows = 100)
        {
            EnsureSchema();
            var table = new DataTable();
            _db.GetData(Localization2.UiStrings.HQH(), new[]
            {
                new MySqlParameter(Localization2.UiStrings.HpP(), MySqlDbType.Int32) { Value = scaleProfileId },
                new MySqlParameter(Localization2.UiStrings.HQh(), MySqlDbType.Int32) { Value = Math.Max(1, maxRows) }
            }, table);
            return table;
        }

        /// <summary>
        /// Checks the profile's connection: a TCP connect for one connection type, a fixed message
        /// for a second, and for any other type a writable export directory whose full path is
        /// appended to the returned message.
        /// </summary>
        public string TestConnection(int profileId)
        {
            EnsureSchema();
            var profile = GetProfile(profileId);
            if (profile == null) throw new InvalidOperationException(Localization2.UiStrings.HQI());
            var type = NormalizeConnectionType(profile.ConnectionType);
            if (type == Localization2.UiStrings.frj())
            {
                // TCP testing requires an address and a positive port; a blank address or port 0
                // throws before any socket is opened.
                if (string.IsNullOrWhiteSpace(profile.IPAddress) || profile.Port <= 0)
                    throw new InvalidOperationException(Localization2.UiStrings.HQi());
                using (var client = new TcpClient())
                {
                    var async = client.BeginConnect(profile.IPAddress, profile.Port, null, null);
                    // Waits at most 3 seconds for the connect; EndConnect afterwards surfaces a
                    // refused or failed connection as an exception.
                    if (!async.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)))
                        throw new TimeoutException(Localization2.UiStrings.HQJ());
                    client.EndConnect(async);
                }
                return Localization2.UiStrings.HQj();
            }
            if (type == Localization2.UiStrings.aVs())
                return Localization2.UiStrings.HQK();
            var path = PrepareExportDirectory(profile.ExportPath, Localization2.UiStrings.cND());
            return Localization2.UiStrings.HQk() + path;
        }

        public ScaleSyncResult Preview(int profileId, IEnumerable<int> selectedItemUnitIds = null)
        {
            return ExecuteSync(profileId, ScaleSyncMode.Preview, selectedItemUnitIds, 0, CancellationToken.None);
        }

        /// <summary>
        /// Builds the sync lines, produces the export file and optional TCP push for the chosen
        /// mode, then records the job and its lines in one transaction. Any exception from file or
        /// network work happens before the transaction, so no job row is written for it.
        /// </summary>
        public ScaleSyncResult ExecuteSync(int profileId, ScaleSyncMode mode, IEnumerable<int> selectedItemUnitIds, int userId, CancellationToken token)
        {
            EnsureSchema();
            var profile = GetProfile(profileId);
            if (profile == null) throw new InvalidOperationException(Localization2.UiStrings.HQI());
            // Lines are read for every mode, including Preview and ClearAll, because they are
            // recorded as job detail rows below.
            var lines = BuildSyncLines(profileId, mode, selectedItemUnitIds);
            // Cancellation is checked once, after the database read and before any file or network
            // work starts.
            token.ThrowIfCancellationRequested();

            var exportFile = "";
            var status = Localization2.UiStrings.avb();
            var message = Localization2.UiStrings.HQL();
            var type = NormalizeConnectionType(profile.ConnectionType);
            // ClearAll always writes a clear file and only pushes the clear payload for the TCP
            // connection type; the lines read above are not sent.
            if (mode == ScaleSyncMode.ClearAll)
            {
                exportFile = ExportClear(profile);
                if (type == Localization2.UiStrings.frj())
                {
                    CheckScaleResponse(profile, BuildClearPayload(), Localization2.UiStrings.HQl());
                    message = Localization2.UiStrings.HQM();
                }
                else
                {
                    message = Localization2.UiStrings.HQm();
                }
            }
            else if (mode == ScaleSyncMode.Preview)
            {
                message = Localization2.UiStrings.HQN();
            }
            else if (lines.Count == 0)
            {
                status = Localization2.UiStrings.CTu();
                message = Localization2.UiStrings.HQn();
            }
            else
            {
                // The CSV file is written before the TCP push, so a push failure still leaves the
                // file on disk while no job row is recorded.
                exportFile = ExportCsv(profile, lines);
                if (type == Localization2.UiStrings.frj())
                {
                    CheckScaleResponse(profile, BuildPayload(lines), Localization2.UiStrings.HQO());
                    message = Localization2.UiStrings.HQo();
                }
                else
                {
                    message = Localization2.UiStrings.HQP();
                }
            }

            // Assigned inside the transaction delegate and returned in the result; stays 0 only if
            // the insert does not run.
            long jobId = 0;
            _db.InTransaction(delegate ()
            {
                // The job row stores the line count as both the total and the success count, and 0
                // as the failed count, mirroring the result returned below.
                jobId = _db.ExecuteInsertGetId(Messages.MessageTexts.WX(), new[]
                {
                    new MySqlParameter(Localization2.UiStrings.HpP(), MySqlDbType.Int32) { Value = profileId },
                    new MySqlParameter(Localization2.UiStrings.bZw(), MySqlDbType.VarChar) { Value = status },
                    new MySqlParameter(Messages.MessageTexts.Wx(), MySqlDbType.VarChar) { Value = mode.ToString() },
                    new MySqlParameter(Messages.MessageTexts.WY(), MySqlDbType.Int32) { Value = lines.Count },
                    new MySqlParameter(Messages.MessageTexts.Wy(), MySqlDbType.Int32) { Value = lines.Count },
                    new MySqlParameter(Messages.MessageTexts.WZ(), MySqlDbType.Int32) { Value = 0 },
                    new MySqlParameter(Localization2.UiStrings.aDT(), MySqlDbType.Int32) { Value = userId <= 0 ? (object)DBNull.Value : userId },
                    new MySqlParameter(Messages.MessageTexts.Wz(), MySqlDbType.VarChar) { Value = NullableText(exportFile) },
                    new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar) { Value = message }
                });

                // One detail row per line, for every mode; each line's status collapses to avb()
                // when the job status is avb() and to CTu() otherwise.
                foreach (var line in lines)
                {
                    _db.RunSql(Messages.MessageTexts.wA(), new[]
                    {
                        new MySqlParameter(Messages.MessageTexts.wa(), MySqlDbType.Int64) { Value = jobId },
                        new MySqlParameter(Messages.MessageTexts.wB(), MySqlDbType.Int32) { Value = line.LinkID <= 0 ? (object)DBNull.Value : line.LinkID },
                        new MySqlParameter(Localization2.UiStrings.CvC(), MySqlDbType.Int32) { Value = line.ItemID },
                        new MySqlParameter(Localization2.UiStrings.ByB(), MySqlDbType.Int32) { Value = line.ItemUnitID },
                        new MySqlParameter(Messages.MessageTexts.wb(), MySqlDbType.VarChar) { Value = line.PLU },
                        new MySqlParameter(Localization2.UiStrings.LhK(), MySqlDbType.VarChar) { Value = line.ItemName },
                        new MySqlParameter(Localization2.UiStrings.fpL(), MySqlDbType.VarChar) { Value = NullableText(line.Barcode) },
                        new MySqlParameter(Localization2.UiStrings.Lob(), MySqlDbType.VarChar) { Value = NullableText(line.UnitName) },
                        new MySqlParameter(Localization2.UiStrings.JvQ(), MySqlDbType.Decimal) { Value = line.Price },
                        new MySqlParameter(Localization2.UiStrings.bZw(), MySqlDbType.VarChar) { Value = status == Localization2.UiStrings.avb() ? Localization2.UiStrings.avb() : Localization2.UiStrings.CTu() },
                        new MySqlParameter(Messages.MessageTexts.wC(), MySqlDbType.VarChar) { Value = message }
                    });
                }

                // Only normal sync modes update the link rows; Preview and ClearAll leave each
                // link's stored status and message untouched.
                if (mode != ScaleSyncMode.Preview && mode != ScaleSyncMode.ClearAll)
                {
                    foreach (var line in lines)
                        _db.RunSql(Messages.MessageTexts.wc(), new[]
                        {
                            new MySqlParameter(Localization2.UiStrings.bZw(), MySqlDbType.VarChar) { Value = status },
                            new MySqlParameter(Messages.MessageTexts.wC(), MySqlDbType.VarChar) { Value = message },
                            new MySqlParameter(Localization2.UiStrings.ByE(), MySqlDbType.Int32) { Value = line.LinkID }
                        });
                }
            });

            return new ScaleSyncResult
            {
                Success = status == Localization2.UiStrings.avb(),
                JobID = jobId,
                Status = status,
                Message = message,
                ExportFilePath = exportFile,
                TotalItems = lines.Count,
                SuccessCount = lines.Count,
                FailedCount = 0
            };
        }

        /// <summary>
        /// Reads the sync lines for a profile. The retry flag parameter is 1 only for RetryFailed,
        /// and a parameter list is added only for SyncSelected with at least one positive id.
        /// </summary>
        private List<ScaleLine> BuildSyncLines(int profileId, ScaleSyncMode mode, IEnumerable<int> selectedItemUnitIds)
        {
            var table = new DataTable();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.HpP(), MySqlDbType.Int32) { Value = profileId },
                new MySqlParameter(Localization2.UiStrings.HQp(), MySqlDbType.Byte) { Value = mode == ScaleSyncMode.RetryFailed ? 1 : 0 }
            };
            var filter = "";
            // Ids are filtered to positive values and deduplicated, e.g. {7, 7, 0, 12} becomes {7,
            // 12}.
            var selectedIds = (selectedItemUnitIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToList();
            // SyncSelected with no usable ids adds no filter, so the query returns the same lines
            // as an unfiltered sync.
            if (mode == ScaleSyncMode.SyncSelected && selectedIds.Count > 0)
            {
                var names = new List<string>();
                for (var i = 0; i < selectedIds.Count; i++)
                {
                    // Each id gets its own numbered parameter name, ByE() followed by 0, 1 and so
                    // on, which the filter joins between HQQ() and EU(), so the ids are passed as
                    // values rather than spliced into the SQL.
                    var p = Localization2.UiStrings.ByE() + i;
                    names.Add(p);
                    parameters.Add(new MySqlParameter(p, MySqlDbType.Int32) { Value = selectedIds[i] });
                }
                filter = Localization2.UiStrings.HQQ() + string.Join(Localization2.UiStrings.ld(), names) + Localization2.UiStrings.EU();
            }

            // The SQL is assembled as HQq(), then the optional filter, then HQR(); the filter must
            // stay between those two parts.
            _db.GetData(Localization2.UiStrings.HQq() + filter + Localization2.UiStrings.HQR(), parameters.ToArray(), table);
            // Every column is read through the tolerant converters, so a NULL price becomes 0 and
            // a NULL name becomes an empty string.
            return table.Rows.Cast<DataRow>().Select(r => new ScaleLine
            {
                LinkID = ToInt(r[Localization2.UiStrings.cew()]),
                ItemID = ToInt(r[Localization2.UiStrings.bot()]),
                ItemUnitID = ToInt(r[Localization2.UiStrings.UnitIdField()]),
                PLU = ToText(r[Localization2.UiStrings.fIC()]),
                ItemName = ToText(r[Localization2.UiStrings.ItemCodeField()]),
                Barcode = ToText(r[Localization2.UiStrings.MZ()]),
                UnitName = ToText(r[Localization2.UiStrings.ItemNameField()]),
                Price = ToDecimal(r[Localization2.UiStrings.PriceAltField()])
            }).ToList();
        }

        /// <summary>
        /// Writes the lines to a new file named from a prefix, the sanitized profile name and a
        /// timestamp, in the first writable export directory, and returns its full path.
        /// </summary>
        private string ExportCsv(ScaleProfileDto profile, List<ScaleLine> lines)
        {
            var fileName = Path.Combine(PrepareExportDirectory(profile.ExportPath, Localization2.UiStrings.HQr()), Localization2.UiStrings.HQS() + SafeFile(profile.ProfileName) + Localization2.UiStrings.pF() + DateTime.Now.ToString(Localization2.UiStrings.Cqm()) + Localization2.UiStrings.BMi());
            // Opened with append set to false, so a file with the same timestamped name is
            // overwritten; the encoder writes a UTF-8 byte order mark.
            using (var writer = new StreamWriter(fileName, false, new UTF8Encoding(true)))
            {
                // The header and row format here must match BuildPayload, which sends the same
                // layout over TCP.
                writer.WriteLine(Localization2.UiStrings.HQs());
                foreach (var line in lines)
                    writer.WriteLine(string.Join(Localization2.UiStrings.axF(), Csv(line.PLU), Csv(line.ItemName), Csv(line.Barcode), Csv(line.UnitName), line.Price.ToString(Localization2.UiStrings.bPt(), CultureInfo.InvariantCulture)));
            }
            return fileName;
        }

        /// <summary>
        /// Writes the clear marker text to a timestamped file and returns its path; the timestamp
        /// inside the file uses the current culture, unlike BuildClearPayload.
        /// </summary>
        private string ExportClear(ScaleProfileDto profile)
        {
            var fileName = Path.Combine(PrepareExportDirectory(profile.ExportPath, Localization2.UiStrings.HQT()), Localization2.UiStrings.HQt() + SafeFile(profile.ProfileName) + Localization2.UiStrings.pF() + DateTime.Now.ToString(Localization2.UiStrings.Cqm()) + Localization2.UiStrings.CQI());
            File.WriteAllText(fileName, Localization2.UiStrings.HQU() + Environment.NewLine + Localization2.UiStrings.HQu() + Environment.NewLine + Localization2.UiStrings.HQV() + DateTime.Now.ToString(Localization2.UiStrings.CrR()), new UTF8Encoding(true));
            return fileName;
        }

        /// <summary>
        /// Builds in memory the same header and rows that ExportCsv writes to disk, for sending
        /// over TCP.
        /// </summary>
        private string BuildPayload(List<ScaleLine> lines)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Localization2.UiStrings.HQs());
            foreach (var line in lines)
                sb.AppendLine(string.Join(Localization2.UiStrings.axF(), Csv(line.PLU), Csv(line.ItemName), Csv(line.Barcode), Csv(line.UnitName), line.Price.ToString(Localization2.UiStrings.bPt(), CultureInfo.InvariantCulture)));
            return sb.ToString();
        }

        /// <summary>
        /// Same three parts as the ExportClear file text, but the timestamp is formatted with the
        /// invariant culture and a trailing newline is added.
        /// </summary>
        private string BuildClearPayload()
        {
            return Localization2.UiStrings.HQU() + Environment.NewLine + Localization2.UiStrings.HQu() + Environment.NewLine + Localization2.UiStrings.HQV() + DateTime.Now.ToString(Localization2.UiStrings.CrR(), CultureInfo.InvariantCulture) + Environment.NewLine;
        }

        /// <summary>
        /// Connects to the profile's address and port and writes the payload as UTF-8 without a
        /// byte order mark; it returns once the bytes are flushed and reads nothing back.
        /// </summary>
        private void CheckScaleResponse(ScaleProfileDto profile, string payload, string successMessage)
        {
            if (profile == null) throw new ArgumentNullException(Localization2.UiStrings.GBq());
            // Repeats the address and port check of TestConnection because ExecuteSync calls this
            // directly.
            if (string.IsNullOrWhiteSpace(profile.IPAddress) || profile.Port <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.HQv());

            var bytes = new UTF8Encoding(false).GetBytes(payload ?? string.Empty);
            using (var client = new TcpClient())
            {
                client.NoDelay = true;
                client.SendTimeout = 5000;
                client.ReceiveTimeout = 5000;
                var async = client.BeginConnect(profile.IPAddress, profile.Port, null, null);
                // The connect is limited to 5 seconds; the send and receive timeouts cover the
                // write that follows.
                if (!async.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
                    throw new TimeoutException(Localization2.UiStrings.HQW());

                client.EndConnect(async);
                using (var stream = client.GetStream())
                {
                    stream.WriteTimeout = 5000;
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
            }
        }

        /// <summary>
        /// Runs one fixed statement with no parameters; SaveProfile calls it inside its transaction
        /// after the profile write.
        /// </summary>
        private void UpdateIncompleteJobs()
        {
            _db.RunSql(Localization2.UiStrings.HQw(), null);
        }

        /// <summary>
        /// Checks that a name is present and that each barcode field lies within the barcode
        /// length. Positions are 1-based: with BarcodeLength 13, PluStart 3 and PluLength 5 the PLU
        /// ends at 3 + 5 - 1 = 7, which passes, while PluStart 10 would end at 14 and throw.
        /// </summary>
        private void ValidateProfile(ScaleProfileDto profile)
        {
            if (string.IsNullOrWhiteSpace(profile.ProfileName))
                throw new InvalidOperationException(Localization2.UiStrings.HQX());

            if (profile.BarcodeLength <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.HQx());

            if (profile.PluStart <= 0 || profile.PluLength <= 0)
                throw new InvalidOperationException(Localization2.UiStrings.HQY());
            if (profile.PluStart + profile.PluLength - 1 > profile.BarcodeLength)
                throw new InvalidOperationException(Localization2.UiStrings.HQy());

            // The primary value range is only checked when its kind is non-zero; kind 0 means the
            // field is not used.
            if (profile.PrimaryValueKind != 0 && (profile.PrimaryValueStart <= 0 || profile.PrimaryValueLength <= 0))
                throw new InvalidOperationException(Localization2.UiStrings.HQZ());
            if (profile.PrimaryValueKind != 0 && profile.PrimaryValueStart + profile.PrimaryValueLength - 1 > profile.BarcodeLength)
                throw new InvalidOperationException(Localization2.UiStrings.HQz());

            // The secondary value follows the same rules as the primary one.
            if (profile.SecondaryValueKind != 0 && (profile.SecondaryValueStart <= 0 || profile.SecondaryValueLength <= 0))
                throw new InvalidOperationException(Localization2.UiStrings.HqA());
            if (profile.SecondaryValueKind != 0 && profile.SecondaryValueStart + profile.SecondaryValueLength - 1 > profile.BarcodeLength)
                throw new InvalidOperationException(Localization2.UiStrings.Hqa());
        }

        /// <summary>
        /// Considers only non-deleted rows that are active, manual-only or have a PLU, and throws
        /// on the first problem: an active or manual-only row without a PLU, a repeated PLU, or a
        /// repeated item unit id.
        /// </summary>
        private void ValidateScaleItems(int scaleProfileId, DataTable table)
        {
            var rows = table.Rows.Cast<DataRow>()
                .Where(x => x.RowState != DataRowState.Deleted)
                .Where(x => ToBool(x[Localization2.UiStrings.tR()])
                    || ToBool(x[Localization2.UiStrings.fsl()])
                    || !string.IsNullOrWhiteSpace(ToText(x[Localization2.UiStrings.fIC()])))
                .ToList();

            foreach (var row in rows)
            {
                if (ToBool(row[Localization2.UiStrings.tR()]) || ToBool(row[Localization2.UiStrings.fsl()]))
                {
                    // The message carries the row's ItemCodeField value so the user can find the
                    // offending row.
                    if (string.IsNullOrWhiteSpace(ToText(row[Localization2.UiStrings.fIC()])))
                        throw new InvalidOperationException(Localization2.UiStrings.HqB() + ToText(row[Localization2.UiStrings.ItemCodeField()]));
                }
            }

            // PLUs are compared ignoring case, so "a12" and "A12" count as duplicates; blank PLUs
            // are excluded.
            var duplicatePlu = rows.Select(x => ToText(x[Localization2.UiStrings.fIC()]))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicatePlu != null)
                throw new InvalidOperationException(Localization2.UiStrings.Hqb() + duplicatePlu.Key);

            // Unit ids of 0 or less are ignored here; SaveScaleItems skips those rows anyway.
            var duplicateUnit = rows.Select(x => ToInt(x[Localization2.UiStrings.UnitIdField()]))
                .Where(x => x > 0)
                .GroupBy(x => x)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicateUnit != null)
                throw new InvalidOperationException(Localization2.UiStrings.HqC() + duplicateUnit.Key);
        }

        /// <summary>
        /// Maps one grid row to the parameters of the link write; text columns that are blank
        /// become NULL, and flag columns become 1 or 0.
        /// </summary>
        private MySqlParameter[] BuildScaleItemParameters(int scaleProfileId, DataRow row)
        {
            return new[]
            {
                new MySqlParameter(Localization2.UiStrings.ByB(), MySqlDbType.Int32) { Value = ToInt(row[Localization2.UiStrings.UnitIdField()]) },
                new MySqlParameter(Localization2.UiStrings.HpP(), MySqlDbType.Int32) { Value = scaleProfileId },
                new MySqlParameter(Localization2.UiStrings.Hpo(), MySqlDbType.VarChar) { Value = ToText(row[Localization2.UiStrings.fIC()]) },
                new MySqlParameter(Localization2.UiStrings.Hqc(), MySqlDbType.VarChar) { Value = NullableText(ToText(row[Localization2.UiStrings.Hpz()])) },
                new MySqlParameter(Localization2.UiStrings.HqD(), MySqlDbType.VarChar) { Value = NullableText(ToText(row[Localization2.UiStrings.HpF()])) },
                new MySqlParameter(Localization2.UiStrings.Hqd(), MySqlDbType.Byte) { Value = ToBool(row[Localization2.UiStrings.Hpf()]) ? 1 : 0 },
                new MySqlParameter(Localization2.UiStrings.HqE(), MySqlDbType.Byte) { Value = ToBool(row[Localization2.UiStrings.HpG()]) ? 1 : 0 },
                new MySqlParameter(Localization2.UiStrings.Hqe(), MySqlDbType.Byte) { Value = ToBool(row[Localization2.UiStrings.Hpg()]) ? 1 : 0 },
                new MySqlParameter(Localization2.UiStrings.HqF(), MySqlDbType.Byte) { Value = ToInt(row[Localization2.UiStrings.HpH()]) },
                new MySqlParameter(Localization2.UiStrings.fpl(), MySqlDbType.Byte) { Value = ToBool(row[Localization2.UiStrings.tR()]) ? 1 : 0 },
                new MySqlParameter(Localization2.UiStrings.Hqf(), MySqlDbType.Byte) { Value = ToBool(row[Localization2.UiStrings.fsl()]) ? 1 : 0 },
                new MySqlParameter(Localization2.UiStrings.BZf(), MySqlDbType.VarChar) { Value = NullableText(ToText(row[Localization2.UiStrings.HA()])) }
            };
        }

        /// <summary>
        /// Converts a profile row into a DTO; NULL columns become 0, false or an empty string, and
        /// the connection type is normalized on the way in.
        /// </summary>
        private static ScaleProfileDto Map(DataRow row)
        {
            return new ScaleProfileDto
            {
                ScaleProfileID = ToInt(row[Localization2.UiStrings.cev()]),
                ProfileName = ToText(row[Localization2.UiStrings.ByF()]),
                ScaleModel = ToText(row[Localization2.UiStrings.frv()]),
                VendorName = ToText(row[Localization2.UiStrings.frW()]),
                ConnectionType = NormalizeConnectionType(ToText(row[Localization2.UiStrings.frw()])),
                IPAddress = ToText(row[Localization2.UiStrings.aWI()]),
                Port = ToInt(row[Localization2.UiStrings.frX()]),
                ExportPath = ToText(row[Localization2.UiStrings.frx()]),
                BarcodePrefix = ToText(row[Localization2.UiStrings.frY()]),
                BarcodeLength = ToInt(row[Localization2.UiStrings.fry()]),
                PluStart = ToInt(row[Localization2.UiStrings.frZ()]),
                PluLength = ToInt(row[Localization2.UiStrings.frz()]),
                PrimaryValueKind = ToInt(row[Localization2.UiStrings.fSA()]),
                PrimaryValueStart = ToInt(row[Localization2.UiStrings.fSa()]),
                PrimaryValueLength = ToInt(row[Localization2.UiStrings.fSB()]),
                PrimaryValueDecimals = ToInt(row[Localization2.UiStrings.fSb()]),
                SecondaryValueKind = ToInt(row[Localization2.UiStrings.fSC()]),
                SecondaryValueStart = ToInt(row[Localization2.UiStrings.fSc()]),
                SecondaryValueLength = ToInt(row[Localization2.UiStrings.fSD()]),
                SecondaryValueDecimals = ToInt(row[Localization2.UiStrings.fSd()]),
                IsDefault = ToBool(row[Localization2.UiStrings.ByJ()]),
                IsActive = ToBool(row[Localization2.UiStrings.tR()]),
                Notes = ToText(row[Localization2.UiStrings.HA()])
            };
        }

        /// <summary>
        /// Cleans the DTO in place before validation: nulls become empty trimmed text, the barcode
        /// prefix keeps only digits (e.g. "20-a1" becomes "201"), and lengths and starts are raised
        /// to at least 1.
        /// </summary>
        private static void NormalizeProfile(ScaleProfileDto profile)
        {
            profile.ProfileName = (profile.ProfileName ?? "").Trim();
            profile.ScaleModel = (profile.ScaleModel ?? "").Trim();
            profile.VendorName = (profile.VendorName ?? "").Trim();
            profile.ConnectionType = NormalizeConnectionType(profile.ConnectionType);
            profile.IPAddress = (profile.IPAddress ?? "").Trim();
            profile.ExportPath = (profile.ExportPath ?? "").Trim();
            profile.BarcodePrefix = DigitsOnly(profile.BarcodePrefix);
            profile.BarcodeLength = Math.Max(1, profile.BarcodeLength);
            profile.PluStart = Math.Max(1, profile.PluStart);
            profile.PluLength = Math.Max(1, profile.PluLength);
            profile.PrimaryValueKind = Math.Max(0, profile.PrimaryValueKind);
            // With kind 0 the start and length are forced to 0; otherwise they are raised to at
            // least 1, so a start of -3 becomes 1.
            profile.PrimaryValueStart = profile.PrimaryValueKind == 0 ? 0 : Math.Max(1, profile.PrimaryValueStart);
            profile.PrimaryValueLength = profile.PrimaryValueKind == 0 ? 0 : Math.Max(1, profile.PrimaryValueLength);
            profile.PrimaryValueDecimals = Math.Max(0, profile.PrimaryValueDecimals);
            profile.SecondaryValueKind = Math.Max(0, profile.SecondaryValueKind);
            profile.SecondaryValueStart = profile.SecondaryValueKind == 0 ? 0 : Math.Max(1, profile.SecondaryValueStart);
            profile.SecondaryValueLength = profile.SecondaryValueKind == 0 ? 0 : Math.Max(1, profile.SecondaryValueLength);
            profile.SecondaryValueDecimals = Math.Max(0, profile.SecondaryValueDecimals);
            profile.Notes = (profile.Notes ?? "").Trim();
        }

        /// <summary>
        /// Maps free text to one of three canonical values: three aliases or frj() itself give
        /// frj(), aVs() or CIN() give aVs(), and anything else, including null or empty, gives
        /// frk(); comparisons ignore case and surrounding spaces.
        /// </summary>
        private static string NormalizeConnectionType(string value)
        {
            value = (value ?? "").Trim();
            if (value.Equals(Localization2.UiStrings.fSR(), StringComparison.OrdinalIgnoreCase) || value.Equals(Localization2.UiStrings.fSr(), StringComparison.OrdinalIgnoreCase) || value.Equals(Localization2.UiStrings.fSS(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.frj();
            if (value.Equals(Localization2.UiStrings.frj(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.frj();
            if (value.Equals(Localization2.UiStrings.aVs(), StringComparison.OrdinalIgnoreCase) || value.Equals(Localization2.UiStrings.CIN(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.aVs();
            return Localization2.UiStrings.frk();
        }

        /// <summary>
        /// Stores the normalized type as a number: aVs() is 0, frj() is 2, and every other value,
        /// the frk() fallback included, is 1.
        /// </summary>
        private static int ConnectionTypeToDb(string value)
        {
            value = NormalizeConnectionType(value);
            if (value == Localization2.UiStrings.aVs()) return 0;
            if (value == Localization2.UiStrings.frj()) return 2;
            return 1;
        }

        /// <summary>
        /// A configured path is trimmed of spaces and then of surrounding double quotes; a blank
        /// value falls back to the default export directory.
        /// </summary>
        private static string NormalizeExportPath(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim().Trim('"');
            return BuildFallbackExportDirectory();
        }

        /// <summary>
        /// Tries each candidate directory in order and returns the first one that can be created
        /// and written to; errors are collected, and only when all fail is an IOException thrown
        /// with the last error as its inner exception.
        /// </summary>
        private static string PrepareExportDirectory(string value, string fileName)
        {
            var candidates = CreateExportCandidates(NormalizeExportPath(value));
            Exception lastError = null;
            foreach (var candidate in candidates)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(candidate)) continue;
                    // Environment variables in the path are expanded and the result made absolute
                    // before use, so the returned path is always a full path.
                    var directory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate.Trim().Trim('"')));
                    // A file occupying the directory path counts as a failure for that candidate,
                    // and the loop moves on to the next one.
                    if (File.Exists(directory))
                        throw new IOException(Localization2.UiStrings.HqG() + directory);
                    Directory.CreateDirectory(directory);
                    // Creating the directory is not enough; a probe file is written and deleted to
                    // prove the directory is writable.
                    TestDirectoryWrite(directory);
                    return directory;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw new IOException(Localization2.UiStrings.Hqg(), lastError);
        }

        /// <summary>
        /// Builds the ordered list of directories to try: the preferred path, the default fallback,
        /// a folder under local application data, and one under the application's base directory.
        /// </summary>
        private static List<string> CreateExportCandidates(string preferred)
        {
            var result = new List<string>();
            AddCandidate(result, preferred);
            AddCandidate(result, BuildFallbackExportDirectory());
            AddCandidate(result, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization2.UiStrings.PW(), Localization2.UiStrings.HqH()));
            AddCandidate(result, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Localization2.UiStrings.HqH()));
            return result;
        }

        /// <summary>
        /// Skips blank paths and paths already present ignoring case, so when the preferred path
        /// was already the fallback it appears only once.
        /// </summary>
        private static void AddCandidate(List<string> candidates, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!candidates.Any(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase)))
                candidates.Add(path);
        }

        /// <summary>
        /// Picks the export directory under the Personal folder if that exists, else under a named
        /// subfolder of the user profile if that exists, else under local application data, which
        /// is returned without an existence check.
        /// </summary>
        private static string BuildFallbackExportDirectory()
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!string.IsNullOrWhiteSpace(documents) && Directory.Exists(documents))
                return Path.Combine(documents, Localization2.UiStrings.HqH());

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var documentsFolder = string.IsNullOrWhiteSpace(userProfile) ? "" : Path.Combine(userProfile, Localization2.UiStrings.Hqh());
            if (!string.IsNullOrWhiteSpace(documentsFolder) && Directory.Exists(documentsFolder))
                return Path.Combine(documentsFolder, Localization2.UiStrings.HqH());

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization2.UiStrings.PW(), Localization2.UiStrings.HqH());
        }

        private static void TestDirectoryWrite(string directory)
        {
            // The GUID in the probe name keeps concurrent probes in the same directory from
            // colliding.
            var probe = Path.Combine(directory, Localization2.UiStrings.HqI() + Guid.NewGuid().ToString(Localization2.UiStrings.Pv()) + Localization2.UiStrings.Cpo());
            File.WriteAllText(probe, Localization2.UiStrings.CpP(), Encoding.UTF8);
            // The probe is deleted right away; if either the write or the delete throws, the
            // caller treats the directory as unusable.
            File.Delete(probe);
        }

        /// <summary>
        /// Returns null as an empty string. If the value contains the separator, the CqF() string
        /// or either of the two other listed strings, it is wrapped in CqF() after every CqF()
        /// inside is replaced with cWd(); otherwise it is returned unchanged.
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? "";
            if (value.Contains(Localization2.UiStrings.axF()) || value.Contains(Localization2.UiStrings.CqF()) || value.Contains(Localization2.UiStrings.Dkc()) || value.Contains(Localization2.UiStrings.gc()))
                return Localization2.UiStrings.CqF() + value.Replace(Localization2.UiStrings.CqF(), Localization2.UiStrings.cWd()) + Localization2.UiStrings.CqF();
            return value;
        }

        /// <summary>
        /// Turns a profile name into a file name part: blank gives the Hqi() default, and each
        /// character invalid in file names becomes an underscore, e.g. "A/B" becomes "A_B".
        /// </summary>
        private static string SafeFile(string value)
        {
            value = string.IsNullOrWhiteSpace(value) ? Localization2.UiStrings.Hqi() : value.Trim();
            foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value;
        }

        private static string DigitsOnly(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return new string(value.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Blank or whitespace-only text is sent to the database as NULL; other text is trimmed
        /// first.
        /// </summary>
        private static object NullableText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Null and DBNull give an empty string; any other value is converted with the current
        /// culture and trimmed.
        /// </summary>
        private static string ToText(object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value)?.Trim() ?? "";
        }

        /// <summary>
        /// Parses the text form with the current culture, so a value like "12.5" or any unparseable
        /// text gives 0 instead of throwing.
        /// </summary>
        private static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            int result;
            return int.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        /// <summary>
        /// Tries the invariant culture first, so "3.5" parses as 3.5, then falls back to the
        /// current culture; text neither accepts gives 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            decimal result;
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return decimal.TryParse(Convert.ToString(value), out result) ? result : 0;
            return result;
        }

        /// <summary>
        /// Boolean and integer values map directly, with any non-zero integer true. Other values
        /// are compared as trimmed text to Ro() for true and RP() for false, then parsed as "true"
        /// or "false"; anything else is false.
        /// </summary>
        private static bool ToBool(object value)
        {
            if (value == null || value == DBNull.Value) return false;
            if (value is bool) return (bool)value;
            if (value is byte) return (byte)value != 0;
            if (value is short) return (short)value != 0;
            if (value is int) return (int)value != 0;
            if (value is long) return (long)value != 0;
            var text = Convert.ToString(value)?.Trim();
            if (text == Localization2.UiStrings.Ro()) return true;
            if (text == Localization2.UiStrings.RP()) return false;
            bool result;
            return bool.TryParse(text, out result) && result;
        }
    }
}
