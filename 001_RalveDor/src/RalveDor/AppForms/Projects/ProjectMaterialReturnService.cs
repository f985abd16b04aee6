/*
 * Returns materials that were issued to a project cost center back into a store, valuing each unit
 * at its average issue cost. ReadIssueHistory and LoadReturnableItems total posted, active store
 * transfers per item unit: types 1, 3 and 4 count as issues and type 2 as returns. Preview checks
 * a ReturnDraft against those totals and builds per-line amounts plus a balanced journal entry.
 * Post runs Preview again and writes the data inside one database transaction. It saves a type 2
 * transfer, an inventory movement into the store, an unposted journal entry linked back to the
 * transfer, and an audit record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Items;
using RalveDor.AppForms.Invoice;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Project material return: returns existing same-center inventory back to stock.
    /// </summary>
    public sealed class ProjectMaterialReturnService
    {
        /// <summary>
        /// Public constant that nothing in this class reads.
        /// </summary>
        public const string PermissionKey = "FrmStoreTransfer";
        /// <summary>
        /// Action name that Post passes to both the in-transaction audit trail and the application
        /// log written after the transaction.
        /// </summary>
        public const string AuditAction = "PROJECT_MATERIAL_RETURN";

        private const decimal Dust = 0.0005m;

        private readonly DatabaseAccess _db;
        /// <summary>
        /// The parameterless constructor creates its own DatabaseAccess, and the other constructor
        /// rejects null with ArgumentNullException. Every query and the posting transaction run
        /// through this one instance.
        /// </summary>
        public ProjectMaterialReturnService() : this(new DatabaseAccess()) { }
        public ProjectMaterialReturnService(DatabaseAccess db) { _db = db ?? throw new ArgumentNullException(nameof(db)); }

        /// <summary>Issued vs already-returned quantities for one project center + unit.</summary>
        public void ReadIssueHistory(int centerId, int itemUnitId, DateTime asOf,
            out decimal issuedQty, out decimal issuedCost, out decimal returnedQty)
        {
            // Sums one center's one unit in a single aggregate row. Only transfers matching the
            // posted and active parameter values count, and the cutoff is midnight after asOf. So
            // an asOf of 14:30 still includes every transfer dated on that whole day.
            DataTable dt = _db.GetData(
                @"SELECT
                    IFNULL(SUM(CASE WHEN t.TransferTypeID IN (1,3,4) AND l.ItemUnitID=@UID AND t.CostCenterID=@CID
                                    THEN l.Qty ELSE 0 END),0) AS IssuedQty,
                    IFNULL(SUM(CASE WHEN t.TransferTypeID IN (1,3,4) AND l.ItemUnitID=@UID AND t.CostCenterID=@CID
                                    THEN l.TotalCost ELSE 0 END),0) AS IssuedCost,
                    IFNULL(SUM(CASE WHEN t.TransferTypeID=2 AND l.ItemUnitID=@UID AND t.CostCenterID=@CID
                                    THEN l.Qty ELSE 0 END),0) AS ReturnedQty
                   FROM StoreTransfer t
                   JOIN StoreTransferLine l ON l.TransferID=t.TransferID
                   WHERE t.ActionStatus=@Posted AND t.Status=@Active
                     AND t.CostCenterID IS NOT NULL AND t.TransferDate < @Next;",
                new MySqlParameter("@Posted", MySqlDbType.Int32) { Value = 0 },
                new MySqlParameter("@Active", MySqlDbType.Int32) { Value = 1 },
                new MySqlParameter("@T1", MySqlDbType.Int32) { Value = 7 },
                new MySqlParameter("@T2", MySqlDbType.Int32) { Value = 51 },
                new MySqlParameter("@CID", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@UID", MySqlDbType.Int32) { Value = itemUnitId },
                new MySqlParameter("@Next", MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) });

            // An aggregate query normally returns one row, and IFNULL turns empty sums into 0. The
            // null-row branch still reports all three outputs as zero.
            DataRow r = dt.Rows.Count > 0 ? dt.Rows[0] : null;
            issuedQty = r == null ? 0m : Convert.ToDecimal(r["IssuedQty"], CultureInfo.InvariantCulture);
            issuedCost = r == null ? 0m : Convert.ToDecimal(r["IssuedCost"], CultureInfo.InvariantCulture);
            returnedQty = r == null ? 0m : Convert.ToDecimal(r["ReturnedQty"], CultureInfo.InvariantCulture);
        }

        /// <summary>Posted, in-center issued minus already-returned per unit (fully returned excluded).</summary>
        public List<ReturnableItem> LoadReturnableItems(int centerId, DateTime asOf)
        {
            // A non-positive center id returns an empty list without querying.
            var list = new List<ReturnableItem>();
            if (centerId <= 0) return list;
            // Groups the same issue and return sums by item unit for the whole center. HAVING
            // drops units whose issued minus returned is not above 0.00009, so fully returned
            // units never come back. DefaultStoreID is the highest destination store among the
            // type 1 transfers.
            DataTable dt = _db.GetData(
                @"SELECT l.ItemUnitID, iu.ItemID, i.ItemCode, i.ItemName, uom.UnitName,
                    IFNULL(SUM(CASE WHEN t.TransferTypeID IN (1,3,4) THEN l.Qty ELSE 0 END),0) AS IssuedQty,
                    IFNULL(SUM(CASE WHEN t.TransferTypeID IN (1,3,4) THEN l.TotalCost ELSE 0 END),0) AS IssuedCost,
                    IFNULL(SUM(CASE WHEN t.TransferTypeID=2 THEN l.Qty ELSE 0 END),0) AS ReturnedQty,
                    MAX(CASE WHEN t.TransferTypeID=1 THEN t.DestStoreID ELSE NULL END) AS DefaultStoreID
                   FROM StoreTransfer t
                   JOIN StoreTransferLine l ON l.TransferID = t.TransferID
                   JOIN ItemsUnits iu ON iu.ItemUnitID = l.ItemUnitID
                   JOIN tbl_Items i ON i.ItemID = iu.ItemID
                   LEFT JOIN tbl_UnitsOfMeasure uom ON uom.UnitID = iu.ItemUnitID
                   WHERE t.ActionStatus=@Posted AND t.Status=@Active
                     AND t.CostCenterID = @CID AND t.TransferDate < @Next
                   GROUP BY l.ItemUnitID, iu.ItemID, i.ItemCode, i.ItemName, uom.UnitName
                   HAVING (IssuedQty - ReturnedQty) > 0.00009
                   ORDER BY i.ItemName;",
                new MySqlParameter("@Posted", MySqlDbType.Int32) { Value = 0 },
                new MySqlParameter("@Active", MySqlDbType.Int32) { Value = 1 },
                new MySqlParameter("@T1", MySqlDbType.Int32) { Value = 7 },
                new MySqlParameter("@T2", MySqlDbType.Int32) { Value = 51 },
                new MySqlParameter("@CID", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@Next", MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) });

            foreach (DataRow r in dt.Rows)
            {
                decimal issued = Convert.ToDecimal(r["IssuedQty"], CultureInfo.InvariantCulture);
                decimal returned = Convert.ToDecimal(r["ReturnedQty"], CultureInfo.InvariantCulture);
                // Second check in decimal with a smaller tolerance on the converted values, which
                // skips any row whose remaining quantity is not positive.
                if (issued - returned <= 0.0000001m) continue;
                int unitId = Convert.ToInt32(r["ItemUnitID"], CultureInfo.InvariantCulture);
                // When no type 1 transfer exists, DefaultStoreID is NULL and converts to an empty
                // string. TryParse then fails and leaves defaultStoreId at 0, so LastStoreID is 0
                // in that case.
                int.TryParse(Convert.ToString(r["DefaultStoreID"], CultureInfo.InvariantCulture), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int defaultStoreId);
                // AverageIssueCost is total issue cost over issued quantity, rounded to 7 places.
                // For example, 250 over 10 gives 25. The issued > 0 guard avoids dividing by zero.
                list.Add(new ReturnableItem
                {
                    ItemUnitID = unitId,
                    ItemID = Convert.ToInt32(r["ItemID"], CultureInfo.InvariantCulture),
                    ItemCode = Convert.ToString(r["ItemCode"], CultureInfo.InvariantCulture),
                    ItemName = Convert.ToString(r["ItemName"], CultureInfo.InvariantCulture),
                    UnitName = Convert.ToString(r["UnitName"], CultureInfo.InvariantCulture),
                    IssuedQty = issued,
                    ReturnedQty = returned,
                    AverageIssueCost = issued > 0m
                        ? Math.Round(Convert.ToDecimal(r["IssuedCost"], CultureInfo.InvariantCulture) / issued, 7, MidpointRounding.AwayFromZero) : 0m,
                    LastStoreID = defaultStoreId,
                    TracksSerial = MelroliaSerialService.TracksSerial(unitId)
                });
            }
            // Rows keep the query's order by item name.
            return list;
        }

        /// <summary>
        /// One requested return line. Preview drops lines that are null or have a non-positive unit
        /// or quantity.
        /// </summary>
        public sealed class ReturnLine
        {
            public int ItemUnitID { get; set; }
            public decimal Quantity { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// Input to Preview and Post. Date defaults to today and sets both the history cutoff and
        /// the posting date. Lines is get-only, so callers add to the existing list.
        /// </summary>
        public sealed class ReturnDraft
        {
            public int CenterID { get; set; }
            public int StoreID { get; set; }
            public DateTime Date { get; set; } = DateTime.Today;
            public string Notes { get; set; }
            public List<ReturnLine> Lines { get; } = new List<ReturnLine>();
        }

        /// <summary>
        /// One validated line. Amount is the rounded cost being returned, and IssueUnitCost is that
        /// amount divided back by the quantity.
        /// </summary>
        public sealed class ReturnLinePreview
        {
            public int ItemUnitID { get; set; }
            public int ItemID { get; set; }
            public string ItemName { get; set; }
            public decimal Quantity { get; set; }
            public decimal IssuedQty { get; set; }
            public decimal ReturnedBefore { get; set; }
            /// <summary>
            /// Remaining quantity at preview time, before this return is counted.
            /// </summary>
            public decimal AvailableToReturn => IssuedQty - ReturnedBefore;
            public decimal IssueUnitCost { get; set; }
            public decimal Amount { get; set; }
            public int InventoryAccountID { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// Result of Preview. CanPost stays false unless every check passes, and BlockReason holds
        /// the first failing check's message.
        /// </summary>
        public sealed class ReturnPreview
        {
            public List<ReturnLinePreview> Lines { get; } = new List<ReturnLinePreview>();
            /// <summary>
            /// Recomputed on each read from the current lines. It equals the WIP credit that
            /// Preview adds to the entry lines.
            /// </summary>
            public decimal Total => Lines.Sum(f => f.Amount);
            /// <summary>
            /// One debit per inventory account plus a single WIP credit for Total, so the entry
            /// balances.
            /// </summary>
            public List<ProjectOperationsService.Line> EntryLines { get; } = new List<ProjectOperationsService.Line>();
            public List<string> Warnings { get; } = new List<string>();
            public int WipAccountID { get; set; }
            public string CenterCode { get; set; }
            public string CenterName { get; set; }
            public string PlainExplanation { get; set; }
            public bool CanPost { get; set; }
            public string BlockReason { get; set; }
        }

        /// <summary>
        /// Display row for picking returnable units. The quantities come from the center-wide query
        /// in LoadReturnableItems.
        /// </summary>
        public sealed class ReturnableItem
        {
            public int ItemUnitID { get; set; }
            public int ItemID { get; set; }
            public string ItemCode { get; set; }
            public string ItemName { get; set; }
            public string UnitName { get; set; }
            public decimal IssuedQty { get; set; }
            public decimal ReturnedQty { get; set; }
            public decimal AvailableToReturn => IssuedQty - ReturnedQty;
            public decimal AverageIssueCost { get; set; }
            public int LastStoreID { get; set; }
            public bool TracksSerial { get; set; }
        }

        /// <summary>
        /// Validation stops at the first failure and returns the partly filled preview through
        /// Block. Lines already added stay in p.Lines, but CanPost is false.
        /// </summary>
        public ReturnPreview Preview(ReturnDraft d)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            var p = new ReturnPreview();
            if (d.CenterID <= 0) return Block(p, "كراكز المشروع مطلوب.");
            if (d.StoreID <= 0) return Block(p, "مخزن الإرجاع مطلوب.");
            // Invalid lines are dropped silently here. Only when none remain does the draft get
            // blocked.
            var rows = d.Lines.Where(f => f != null && f.ItemUnitID > 0 && f.Quantity > 0m).ToList();
            if (rows.Count == 0) return Block(p, "لا توجد بنود إرجاع.");
            // A unit may appear only once, because each line is checked separately against the
            // same issued and returned totals. Two lines could each pass while together they
            // exceed what is available.
            if (rows.GroupBy(f => f.ItemUnitID).Any(f => f.Count() > 1))
                return Block(p, "لا يمكن تكرار نفس الصنف داخل مذكرة الإرجاع.");

            var svc = new ProjectProfileService(_db);
            if (!svc.IsProjectCenter(d.CenterID)) return Block(p, "مركز التكلفة المحدد ليس مشروعاً.");
            if (svc.IsProjectClosed(d.CenterID)) return Block(p, "لا يمكن تنفيذ إرجاع على مشروع مغلق.");

            // A non-positive WIP account id blocks the draft, since the credit side of the entry
            // needs that account.
            p.WipAccountID = svc.ResolveWipAccountId(d.CenterID);
            if (p.WipAccountID <= 0) return Block(p, "صنف الأعمال تحت التنفيذ غير مرتبط بالمشروع.");
            DataTable info = _db.GetData("SELECT CostCenterCode,CostCenterName FROM tbl_CostCenters WHERE CostCenterID=@CID;", new MySqlParameter("@CID", MySqlDbType.Int32) { Value = d.CenterID });
            if (info.Rows.Count > 0) { p.CenterCode = Convert.ToString(info.Rows[0]["CostCenterCode"]); p.CenterName = Convert.ToString(info.Rows[0]["CostCenterName"]); }

            var posting = new PostingAccountSettingsService();
            var behavior = new InvoiceItemBehaviorResolverService();
            foreach (ReturnLine line in rows)
            {
                // Serialized (IMEI) items are not eligible for project return.
                if (MelroliaSerialService.TracksSerial(line.ItemUnitID))
                    return Block(p, "الإرجاع لا يدعم الأصناف المسلسلة (IMEI) في هذا الإصدار.");
                DataTable item = _db.GetData("SELECT ItemUnitID,ItemID,UnitName,ItemName FROM ItemsUnits iu INNER JOIN tbl_Items i ON i.ItemID=iu.ItemID INNER JOIN tbl_UnitsOfMeasure uom ON uom.UnitID=iu.ItemUnitID WHERE iu.ItemUnitID=@UID LIMIT 1;", new MySqlParameter("@UID", MySqlDbType.Int32) { Value = line.ItemUnitID });
                if (item.Rows.Count == 0) return Block(p, $"الصنف {line.ItemUnitID} غير موجود.");
                // History is read per line up to the draft date. Returns posted earlier on the
                // same day are therefore already subtracted.
                ReadIssueHistory(d.CenterID, line.ItemUnitID, d.Date, out decimal issued, out decimal issuedCost, out decimal returnedBefore);
                string itemName = Convert.ToString(item.Rows[0]["ItemName"]);
                if (issued <= 0m) return Block(p, $"الصنف «{itemName}» لم يسحب على هذا المشروع.");
                decimal available = issued - returnedBefore;
                // A 0.0000001 tolerance absorbs decimal noise. For example, with issued 10,
                // returned 4 and available 6, a request for 6.00000005 passes but 6.001 is
                // blocked.
                if (line.Quantity > available + 0.0000001m) return Block(p, $"كمية الإرجاع لـ «{itemName}» ({line.Quantity.ToString("0.###", CultureInfo.InvariantCulture)}) تتجاوز المتاح للإرجاع ({available.ToString("0.###", CultureInfo.InvariantCulture)}).");
                // Unrounded average over the whole issue history. For example, issued cost 250
                // over 10 units gives 25, so returning 3 gives an amount of 75.
                decimal avg = issuedCost / issued;
                decimal amount = ProjectMoneyRounding.Round(line.Quantity * avg);
                // If the issue cost was zero, or rounding takes the amount to zero, the draft is
                // blocked rather than posting an entry with no value.
                if (amount <= 0m) return Block(p, $"تكلفة الإرجاع لـ «{itemName}» صفر.");
                int inventoryAccount;
                // Raw-material units use their own configured inventory account when it is
                // positive, and otherwise the INV_RAW setting. Manufactured units use INV_MFG, and
                // all other units use INV_GOODS.
                if (behavior.IsRawMaterialUnit(line.ItemUnitID))
                {
                    var beh = behavior.Resolve(line.ItemUnitID);
                    inventoryAccount = beh != null && beh.RawMaterialInventoryAccID > 0
                        ? beh.RawMaterialInventoryAccID
                        : posting.ResolveRequiredAccount("INV_RAW", "خامات", 0, null, false);
                }
                else if (InvoiceAdvancedExecutionService.IsManufacturedItemUnit(line.ItemUnitID))
                    inventoryAccount = posting.ResolveRequiredAccount("INV_MFG", "إنتاج تام", 0, null, false);
                else
                    inventoryAccount = posting.ResolveRequiredAccount("INV_GOODS", "بضاعة", 0, null, false);
                // IssueUnitCost is derived back from the rounded amount, so unit cost times
                // quantity matches Amount on the transfer line.
                p.Lines.Add(new ReturnLinePreview { ItemUnitID = line.ItemUnitID, ItemID = Convert.ToInt32(item.Rows[0]["ItemID"]), ItemName = itemName, Quantity = line.Quantity, IssuedQty = issued, ReturnedBefore = returnedBefore, IssueUnitCost = Math.Round(amount / line.Quantity, 7, MidpointRounding.AwayFromZero), Amount = amount, InventoryAccountID = inventoryAccount, Notes = line.Notes });
            }
            string cn = p.CenterName ?? string.Empty;
            // Lines sharing an inventory account merge into one debit. For example, 75 and 40 on
            // one account give one debit of 115 against a WIP credit of 115.
            foreach (var g in p.Lines.GroupBy(f => f.InventoryAccountID))
                p.EntryLines.Add(new ProjectOperationsService.Line { AccountID = g.Key, Debit = g.Sum(f => f.Amount), CostCenterID = d.CenterID, Note = "إرجاع خامات للمخزون — مشروع " + cn });
            p.EntryLines.Add(new ProjectOperationsService.Line { AccountID = p.WipAccountID, Credit = p.Total, CostCenterID = d.CenterID, Note = "إرجاع خامات لمخزون — مشروع " + cn });

            var cc = new ProjectCostCenterValidationService(_db);
            // Cost-center rule failures that are flagged as user-facing become block reasons. Any
            // other exception leaves Preview uncaught.
            try { cc.EnsureCanPostInventoryTransfer(d.CenterID); cc.EnsureNoNewCostOnSuspendedProjects(d.CenterID, p.EntryLines.Select(f => (f.AccountID, f.Debit, f.Credit, (int?)f.CostCenterID)), 3); }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex)) { return Block(p, ex.Message); }

            p.PlainExplanation = "إرجاع خامات من مشروع | صفوف " + p.Lines.Count + " | مشروع «" + cn + "» | إجمالي " + ProjectOperationsService.Money(p.Total) + " | تعبئة تمت بواسطة النظام.";
            // Reached only after every check above has passed.
            p.CanPost = true;
            return p;
        }

        /// <summary>
        /// Success stays false when Preview blocks, and Message then carries the block reason.
        /// </summary>
        public sealed class ReturnResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int TransferID { get; set; }
            public string TransferNo { get; set; }
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; }
        }

        public ReturnResult Post(ReturnDraft d, int userId)
        {
            var r = new ReturnResult();
            // Post rebuilds the preview instead of accepting one from the caller. Quantities and
            // costs are rechecked against the history as it stands at posting time.
            ReturnPreview p = Preview(d);
            if (!p.CanPost) { r.Message = p.BlockReason; return r; }
            // The fiscal year is resolved before the transaction starts. The same id is stamped on
            // the transfer, the journal header and the audit record.
            int fyId = new FiscalYear().EnsureOpenYearForDate(d.Date.Date);
            // Type 2 is the transfer type that both history queries count as returned. After a
            // successful post, these quantities reduce what can be returned later.
            var transfer = new StoreTransfer
            {
                TransferTypeID = 2,
                SourceStoreID = d.StoreID, DestStoreID = null, TransferDate = d.Date.Date,
                Notes = "إرجاع خامات وخدمات من مشروع «" + (p.CenterName ?? string.Empty) + "»" + (string.IsNullOrWhiteSpace(d.Notes) ? string.Empty : " — " + d.Notes.Trim()),
                CreatedBy = userId, CreatedAt = DateTime.Now, Status = 1,
                FiscalYearID = fyId, CostCenterID = d.CenterID, TotalQty = p.Lines.Sum(f => f.Quantity), TotalCost = p.Total
            };
            foreach (ReturnLinePreview line in p.Lines)
            {
                // Each transfer line copies the preview's quantity, unit cost and amount.
                // BaseFactor is fixed at 1, and batch and date fields are left empty.
                DataRow row = transfer.Dt_Lines.NewRow();
                row["ItemUnitID"] = line.ItemUnitID; row["ItemID"] = line.ItemID; row["Qty"] = line.Quantity;
                row["UnitCost"] = line.IssueUnitCost; row["BaseFactor"] = 1m;
                row["ProductionDate"] = DBNull.Value; row["ExpiryDate"] = DBNull.Value; row["BatchCode"] = DBNull.Value;
                row["Notes"] = line.Notes ?? string.Empty; row["ItemName"] = line.ItemName; row["TotalCost"] = line.Amount;
                transfer.Dt_Lines.Rows.Add(row);
            }
            var db = _db;
            transfer.xClsDb = db;
            Regs reg = null;
            // All writes below share connection c and transaction t. If any step throws inside the
            // lambda, nothing after InTransaction runs, so the result fields are not filled.
            db.InTransaction((c, t) =>
            {
                // The transfer number is generated inside the transaction. Later it is used in the
                // journal notes, the detail voucher codes and the audit text.
                transfer.TransferNo = transfer.GenerateTransferNo(t);
                transfer.MovementRef = RalveDor.Classes.ClsMain.Instance.GetRefCode();
                // The header must be inserted first because the movement, journal source and link
                // update below all use transfer.TransferID.
                transfer.InsertHeader(t);
                foreach (DataRow row in transfer.Dt_Lines.Rows) transfer.InsertLine(row, t);
                transfer.WriteHeaderCostCenter(t);
                DataTable movementLines = RalveDor.AppForms.Items.StoreTransferEntryService.CreateMovementLinesForPosting(transfer);
                // Adds the returned quantities into the draft's store as a plus adjustment, tagged
                // with the transfer id, movement reference, date and center.
                new InventoryMovements().ExecuteWithTransaction(InventoryMovements.MovementKind.AdjustPlus, d.StoreID, null, movementLines, transfer.Notes, c, t, transfer.TransferID, transfer.MovementRef, d.Date.Date, d.CenterID);
                // The journal header is created unposted, with the transfer recorded as its source
                // document.
                reg = new Regs
                {
                    RegHeadType = 3, CreatedDate = d.Date.Date,
                    FiscalYearID = fyId, UserID = userId, RegHeadStatus = Regs.RegStatusUnposted,
                    CostCenterID = d.CenterID,
                    SourceDocType = ProjectOperationsService.SourceDocTypeFor(ProjectOperationsService.OperationKind.MaterialReturn),
                    SourceDocID = transfer.TransferID, RegHeadNotes = p.PlainExplanation + " | حركة " + transfer.TransferNo,
                    xClsDb = db
                };
                // The details table must be initialized before rows are added to it.
                reg.InitializeDetailsTable();
                // Detail rows are numbered from 1 in entry-line order, so the inventory debits
                // come before the WIP credit.
                int seq = 1;
                foreach (ProjectOperationsService.Line line in p.EntryLines)
                {
                    DataRow det = reg.Dt_Details.NewRow();
                    det["AccountID"] = line.AccountID; det["Debit"] = line.Debit; det["Credit"] = line.Credit;
                    det["Info"] = line.Note; det["ManualRef"] = "DRYVALUE#294";
                    det["RowSequence"] = seq++; det["VoucherCode"] = transfer.TransferNo ?? string.Empty; det["CostCenterID"] = d.CenterID;
                    reg.Dt_Details.Rows.Add(det);
                }
                // Checks the detail rows against cost-center rules before they are saved.
                new ProjectCostCenterValidationService(db).EnsureCanPostRegsDetails(d.CenterID, reg.Dt_Details);
                reg.SaveManualRegInTransaction(false, c, t);
                // Links the transfer back to its journal header. This runs after the save, which
                // is where RegHeadID is filled.
                using (var cmd = new MySqlCommand("UPDATE StoreTransfer SET RegHeadID=@R WHERE TransferID=@T;", c, t))
                {
                    cmd.Parameters.Add(new MySqlParameter("@R", MySqlDbType.Int32) { Value = reg.RegHeadID });
                    cmd.Parameters.Add(new MySqlParameter("@T", MySqlDbType.Int32) { Value = transfer.TransferID });
                    cmd.ExecuteNonQuery();
                }
                new AuditTrailService(c, t).Log(ProjectMaterialReturnService.AuditAction, "StoreTransfer", transfer.TransferID.ToString(CultureInfo.InvariantCulture), "إرجاع خامات مشروع «" + (p.CenterName ?? string.Empty) + "» — إجمالي تكلفة " + ProjectOperationsService.Money(p.Total) + " — حركة " + transfer.TransferNo + " — قيد " + reg.RegHeadCode, userId, fyId, d.CenterID);
            });
            // This runs only after the transaction returns, and reg was assigned inside it.
            r.Success = true; r.TransferID = transfer.TransferID; r.TransferNo = transfer.TransferNo;
            r.RegHeadID = reg.RegHeadID; r.RegHeadCode = reg.RegHeadCode;
            r.Message = "تم ترحيل إرجاع خامات بقيمة " + ProjectOperationsService.Money(p.Total) + " — حركة " + transfer.TransferNo + " — قيد " + reg.RegHeadCode + ".";
            // Application log entry written outside the transaction, in addition to the audit
            // trail row written inside it.
            RalveDor.Classes.ClsMain.Instance.LogAction(ProjectMaterialReturnService.AuditAction, r.Message, RalveDor.Classes.SystemRecord.RecordLevel.Info, "Projects", "StoreTransfer", transfer.TransferID.ToString(CultureInfo.InvariantCulture));
            return r;
        }

        /// <summary>
        /// Returns the same preview object after marking it blocked, so callers can return it
        /// directly.
        /// </summary>
        private static ReturnPreview Block(ReturnPreview p, string message) { p.CanPost = false; p.BlockReason = message; return p; }
    }
}
