/*
 * Loads, validates, saves and deletes multi-line receipt or payment vouchers for a cash box. Each
 * database operation runs on a thread-pool task that checks the cancellation token between steps.
 * LoadAsync turns a stored Sanad header and its detail rows into a MultiVoucherDraft. SaveAsync
 * goes the other way: ValidateDraft checks the draft, BuildSanad converts it into a Sanad with
 * local and foreign amounts per line, currency and project checks run, and one transaction writes
 * the document, reposts its ledger lines and posts realized FX. The ShRef value read by
 * GetVersionStamp acts as a concurrency stamp that LoadAsync hands out and SaveAsync compares
 * before updating.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiStrings = global::Localization2.UiStrings;
using MessageTexts = global::Messages.MessageTexts;

namespace RalveDor
{
    /// <summary>
    /// Keeps two policy helpers as instance fields; every other member is static or builds its own
    /// data objects per call.
    /// </summary>
    public sealed class MultiVoucherApplicationService : IMultiVoucherApplicationService
    {
        /// <summary>
        /// Shared by every SaveAsync call on this instance. ValidateSanadCurrencyPolicy asks it
        /// whether the cash box and each line account may carry the voucher's currency pair.
        /// </summary>
        private readonly global::ItemEditor.AccountCurrencyService _currencyPolicy = new global::ItemEditor.AccountCurrencyService(null);
        /// <summary>
        /// Runs the project and cost-center posting check on the built detail rows before the
        /// fiscal-year and duplicate checks in SaveAsync.
        /// </summary>
        private readonly RalveDor.AppForms.Projects.ProjectCostCenterValidationService _projectValidator = new RalveDor.AppForms.Projects.ProjectCostCenterValidationService();

        public Task<MultiVoucherLookupsDto> LoadLookupsAsync(CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run means a token already cancelled before the work starts
            // gives a cancelled task without running the body.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var account = new Account();
                // Fills account.Dt_Get_LkpAcc, which MapLookups reads below; the cash-box call on
                // the same object fills the second table it reads.
                account.Data_Get_LkpAcc_All_Sub(null, false, true);
                cancellationToken.ThrowIfCancellationRequested();
                account.Data_Get_LkpAcc_CashBox(true);
                var costCenter = new RalveDor.Models.CostCenter();
                costCenter.Data_Get_Lkp();
                var currency = new RalveDor.Classes.MultiCurrencyUiService(new RalveDor.Classes.DatabaseAccess());
                int baseCurrencyId = currency.GetBaseCurrencyId();
                // The currency list is read only when the feature is available; otherwise
                // MapCurrencies gets null and returns an empty list, while BaseCurrencyId is still
                // returned.
                DataTable currencyTable = currency.IsCurrencyFeatureAvailable() ? currency.GetCurrencies(true) : null;

                return new MultiVoucherLookupsDto
                {
                    Accounts = MapLookups(account.Dt_Get_LkpAcc),
                    CashBoxes = MapLookups(account.Dt_Get_LkpCashBox),
                    CostCenters = MapCostCenters(costCenter.Dt_Get_Lkp),
                    Currencies = MapCurrencies(currencyTable),
                    BaseCurrencyId = baseCurrencyId
                };
            }, cancellationToken);
        }

        public Task<MultiVoucherDraft> LoadAsync(int sanadId, CancellationToken cancellationToken)
        {
            // The method is not async, so this exception reaches the caller directly instead of
            // through the returned task.
            if (sanadId <= 0) throw new ArgumentOutOfRangeException(nameof(sanadId));
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sanad = new Sanad { ShID = sanadId };
                // The header must be read before the details; the cancellation check between the
                // two lets a cancelled load stop after one query.
                sanad.Data_Get_WithID();
                cancellationToken.ThrowIfCancellationRequested();
                sanad.Data_Get_Details();

                // Under a scope lock, access is granted if the header centre is reachable.
                // Otherwise every non-deleted line must be reachable, and a line with no centre
                // falls back to the header centre. Example: header 5 is refused and lines carry 7
                // and none; the second line checks 5 again and fails, so the load is rejected. A
                // voucher with no detail rows and a refused header is rejected.
                if (RalveDor.Classes.DaqiqCostCenterScope.IsLockedForForm("multi_voucher"))
                {
                    int? headerCentre = sanad.CenterID > 0 ? (int?)sanad.CenterID : null;
                    bool allowed = RalveDor.Classes.DaqiqCostCenterScope.CanAccessCenter(headerCentre, "multi_voucher", allowGlobal: true);
                    if (!allowed && sanad.Dt_Details != null && sanad.Dt_Details.Rows.Count > 0)
                    {
                        // Starts from allowed and lets the first failing line revoke it and stop
                        // the loop.
                        allowed = true;
                        foreach (DataRow row in sanad.Dt_Details.Rows)
                        {
                            if (row.RowState == DataRowState.Deleted) continue;
                            var effective = GetNullableInt(row, "LineCostCenterId") ?? headerCentre;
                            if (!RalveDor.Classes.DaqiqCostCenterScope.CanAccessCenter(effective, "multi_voucher", allowGlobal: true))
                            {
                                allowed = false;
                                break;
                            }
                        }
                    }

                    if (!allowed)
                    {
                        throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("این سند چندتایی در محدوده مرکز هزینه شما قرار نمی‌گیرد."));
                    }
                }
                // Foreign only when both ids are known and differ. For example, currency 2 with
                // base 1 is foreign, while an unset currency (0) is treated as local.
                int currencyId = sanad.CurrencyID ?? 0;
                int baseCurrencyId = sanad.BaseCurrencyID ?? 0;
                bool foreign = currencyId > 0 && baseCurrencyId > 0 && currencyId != baseCurrencyId;
                var lines = new List<MultiVoucherLineDraft>();
                int lineNumber = 1;
                foreach (DataRow row in sanad.Dt_Details.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    // For foreign vouchers the editable Amount is fx_amount, falling back to
                    // Amount when that column is missing or null; for local ones it is LocalAmount
                    // with the same fallback. Line numbers count only non-deleted rows, starting
                    // at 1.
                    lines.Add(new MultiVoucherLineDraft
                    {
                        LineNumber = lineNumber++,
                        AccountId = GetInt(row, "AccID"),
                        AccountCode = GetString(row, "Acc_Code"),
                        AccountName = GetString(row, "Acc_Aname"),
                        Amount = foreign
                            ? GetDecimal(row, "fx_amount", "Amount")
                            : GetDecimal(row, "LocalAmount", "Amount"),
                        ForeignAmount = GetDecimal(row, "fx_amount"),
                        CostCenterId = GetNullableInt(row, "LineCostCenterId"),
                        CostCenterName = GetString(row, "CostCenter_"),
                        Notes = GetString(row, "Nt_")
                    });
                }

                // The stamp here is read outside any transaction; SaveAsync later compares it with
                // the stored value inside its own transaction.
                return new MultiVoucherDraft
                {
                    SanadId = sanad.ShID,
                    Code = sanad.ShCode,
                    ExternalDocumentNo = sanad.ShNoPaper,
                    Date = sanad.ShDate,
                    Type = sanad.ShType,
                    CashBoxId = sanad.ShCashBoxID,
                    CurrencyId = sanad.CurrencyID ?? 0,
                    BaseCurrencyId = sanad.BaseCurrencyID ?? 0,
                    ExchangeRate = sanad.ExchangeRate,
                    ExchangeRateId = sanad.ExchangeRateID,
                    RateSource = sanad.RateSource,
                    HeaderCostCenterId = sanad.CenterID > 0 ? (int?)sanad.CenterID : null,
                    Notes = sanad.ShNotes,
                    EntrySource = sanad.EntrySource,
                    VersionStamp = GetVersionStamp(sanad.ShID, null, null),
                    Lines = lines
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Missing ids give an unavailable result instead of an exception. A same-currency voucher
        /// gets a fixed rate of 1 without touching the database.
        /// </summary>
        public Task<MultiVoucherExchangeRateDto> ResolveExchangeRateAsync(int currencyId, int baseCurrencyId, DateTime date, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (currencyId <= 0 || baseCurrencyId <= 0)
                {
                    return new MultiVoucherExchangeRateDto
                    {
                        IsAvailable = false,
                        UserMessage = "واحد پول پایه یا واحد پول برگه تعیین نشده است."
                    };
                }
                if (currencyId == baseCurrencyId)
                {
                    return new MultiVoucherExchangeRateDto
                    {
                        IsAvailable = true,
                        Rate = 1,
                        RateSource = "MultiCurrencyService"
                    };
                }

                var service = new RalveDor.Classes.MultiCurrencyUiService(new RalveDor.Classes.DatabaseAccess());
                // Only the date part is passed, so the time of day never changes which rate is
                // found.
                var result = service.ResolveDocumentExchangeRate(currencyId, date.Date, baseCurrencyId, null, false);
                // Availability requires a positive rate. A null result gives rate 0 and the
                // not-available message.
                return new MultiVoucherExchangeRateDto
                {
                    IsAvailable = result != null && result.ExchangeRate > 0,
                    Rate = result?.ExchangeRate ?? 0,
                    ExchangeRateId = result?.ExchangeRateID,
                    RateSource = result?.RateSource,
                    UserMessage = result != null && result.ExchangeRate > 0
                        ? MessageTexts.aZh()
                        : "نرخ ارز معتبر برای ثبت سند چندتایی در دسترس نیست."
                };
            }, cancellationToken);
        }

        public Task<MultiVoucherSaveResult> SaveAsync(MultiVoucherDraft draft, CancellationToken cancellationToken)
        {
            // Only a null draft fails synchronously; every later error, validation included,
            // surfaces through the returned task.
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Validation runs before BuildSanad, so rate resolution and cost-center
                // enforcement only see drafts with a type, a cash box, a date, lines with positive
                // account ids and amounts, and positive currency ids.
                ValidateDraft(draft);
                Sanad sanad = BuildSanad(draft);
                ValidateSanadCurrencyPolicy(sanad);
                _projectValidator.EnsureCanPostSanadDetails(
                    sanad.CenterID > 0 ? (int?)sanad.CenterID : null,
                    sanad.Dt_Details);
                // Assigns the fiscal year from the voucher date and throws if no open year covers
                // it; this happens before the duplicate checks.
                sanad.FiscalYearID = new FiscalYear().EnsureOpenFiscalYearOrThrow(sanad.ShDate, sanad.xClsDb);
                // ShID comes from draft.SanadId, so a positive id means update and zero or less
                // means insert.
                bool update = sanad.ShID > 0;
                if (!update && sanad.IsDuplicateForInsert())
                {
                    throw new InvalidOperationException("قبلاً سندی با همین شماره ثبت شده است.");
                }

                if (update && sanad.IsDuplicateForUpdate())
                {
                    throw new InvalidOperationException("برای سند چندتایی شماره سند تکراری ادامه‌دار قابل پذیرش نیست.");
                }
                var postedAccountIds = new List<int>();
                string savedStamp = null;
                try
                {
                    // Every write below, plus the stamp reads, runs on the connection and
                    // transaction supplied by InTransaction.
                    sanad.xClsDb.InTransaction((conn, tx) =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var regs = new Regs();
                        if (update)
                        {
                            // GetSanadRef throws for a missing, closed-year or deleted row and
                            // returns 0 when its computed stamp is null; this check turns that 0
                            // into an error.
                            sanad.ShRef = GetSanadRef(sanad.ShID, conn, tx);
                            if (sanad.ShRef <= 0)
                            {
                                throw new InvalidOperationException("امکان بازسازی سند چندتایی برای ویرایش وجود ندارد.");
                            }
                            // The concurrency check runs only when the draft carries a stamp. A
                            // draft with a null or empty VersionStamp skips the comparison and
                            // overwrites.
                            if (!string.IsNullOrEmpty(draft.VersionStamp) &&
                                !string.Equals(GetVersionStamp(sanad.ShID, conn, tx), draft.VersionStamp, StringComparison.Ordinal))
                            {
                                throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                                    "این سند چندتایی توسط کاربر دیگری تغییر کرده است و ذخیره نشد." + Environment.NewLine +
                                    "صفحه را تازه سازی کنید و تغییرات جدید را مجدداً اعمال کنید."));
                            }

                            sanad.Update(tx);
                        }
                        else
                        {
                            // A new voucher gets its code inside the transaction, just before the
                            // insert.
                            sanad.GenerateNewSanadCode();
                            sanad.Insert(tx);
                        }

                        // Reposts ledger entries from the local amounts of the detail rows with no
                        // discount; the returned id feeds the FX posting and the account-id read.
                        int postedSanadId = regs.RepostSanadDocument(
                            sanad,
                            BuildPostingLines(sanad),
                            tx,
                            0m,
                            Sanad.TasdedDiscountKind.None);

                        var fxPosting = new RalveDor.Classes.InvoiceSettlementFxService(sanad.xClsDb);
                        // Realized FX is posted against the reposted document. The account ids
                        // touched by both postings are collected so that the notification after
                        // the save covers both.
                        int averageSanadId = fxPosting.PostVoucherAverageRateRealizedFx(sanad, postedSanadId, null, tx);
                        postedAccountIds = fxPosting.ReadPostedAccountIds(new[] { postedSanadId, averageSanadId }, tx);
                        // Re-read after the writes on the same transaction, so the caller receives
                        // the value the next save will compare against.
                        savedStamp = GetVersionStamp(sanad.ShID, conn, tx);
                    });
                }
                catch (Exception ex) when ((ex.Message ?? string.Empty).Contains("NEGATIVE_CASH_APPROVAL_REQUIRED:"))
                {
                    // A negative-cash refusal is detected by a marker in the exception message and
                    // turned into a result instead of being rethrown. For example, a message of
                    // "NEGATIVE_CASH_APPROVAL_REQUIRED: box 3" gives the details "box 3". Any
                    // other exception propagates.
                    return new MultiVoucherSaveResult
                    {
                        Succeeded = false,
                        RequiresNegativeCashApproval = true,
                        NegativeCashDetails = ex.Message.Replace("NEGATIVE_CASH_APPROVAL_REQUIRED:", string.Empty).Trim(),
                        UserMessage = "این سند موجودی صندوق را خارج از سقف مجاز می‌کند؛ برای ثبت باید موجودی صندوق کافی باشد."
                    };
                }

                // Reached only when the transaction block returned without throwing, so
                // notification and logging follow a successful save only.
                RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.NotifyIfPostedOnHidden(postedAccountIds);
                // The action string differs between update and insert; LogSaveAction uses it to
                // choose the log prefix and level.
                LogSaveAction(update ? UiStrings.cGq() : UiStrings.cGQ(), sanad);
                return new MultiVoucherSaveResult
                {
                    Succeeded = true,
                    SanadId = sanad.ShID,
                    Code = sanad.ShCode,
                    UserMessage = update ? "سند چندتایی با موفقیت به‌روز شد." : "سند چندتایی با موفقیت ثبت شد.",
                    PostedAccountIds = postedAccountIds,
                    VersionStamp = savedStamp
                };
            }, cancellationToken);
        }

        public Task DeleteAsync(int sanadId, CancellationToken cancellationToken)
        {
            // The id check and the deletion guard both run on the caller's thread before any task
            // starts.
            if (sanadId <= 0) throw new ArgumentOutOfRangeException(nameof(sanadId));
            RalveDor.Classes.DaqiqDeletionGuard.Ensure("multi_voucher", "delete_sanad_document");
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sanad = new Sanad { ShID = sanadId };
                sanad.Data_Get_WithID();
                // Unlike LoadAsync, only the header centre is checked here; line centres are not
                // consulted.
                if (RalveDor.Classes.DaqiqCostCenterScope.IsLockedForForm("multi_voucher"))
                {
                    int? headerCentre = sanad.CenterID > 0 ? (int?)sanad.CenterID : null;
                    if (!RalveDor.Classes.DaqiqCostCenterScope.CanAccessCenter(headerCentre, "multi_voucher", allowGlobal: true))
                    {
                        throw Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("حذف این سند چندتایی در محدوده مرکز هزینه شما مجاز نیست."));
                    }
                }
                sanad.xClsDb.InTransaction((conn, tx) =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Deletion is refused while any invoice row with a nonzero BYear references
                    // this voucher. The count runs in the same transaction as the deletes that
                    // follow.
                    using (var cmd = new MySqlCommand(
                        "SELECT COUNT(*) FROM tblinvoice WHERE BYear>0 AND sanad_id=@id",
                        conn,
                        tx))
                    {
                        cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = sanadId;
                        object invoiceCount = cmd.ExecuteScalar();
                        if (Convert.ToInt32(invoiceCount ?? 0) != 0)
                            throw new InvalidOperationException("این سند به یک سطر فاکتور پیوند دارد؛ حذف مستقیم مجاز نیست.");
                    }
                    // Ledger entries are removed before the voucher row, both inside the same
                    // transaction.
                    sanad.Delete_Regs(tx);
                    sanad.Delete(tx);
                });
                // Logged only after the transaction block returns.
                LogSaveAction(UiStrings.cGR(), sanad);
            }, cancellationToken);
        }

        public Task<string> GetEditBlockReasonAsync(int sanadId, CancellationToken cancellationToken)
        {
            // The id check throws synchronously, as in LoadAsync.
            if (sanadId <= 0) throw new ArgumentOutOfRangeException(nameof(sanadId));
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var data = new DataTable();
                using (var db = new RalveDor.Classes.DatabaseAccess())
                {
                    db.GetData(
                        "SELECT BYear, BDel, BDate, IFNULL(BCount,0) BCount, IFNULL(IsCostingLocked,0) IsCostingLocked " +
                        "FROM dbshetab WHERE BCode=@id LIMIT 1",
                        new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = sanadId } },
                        data);
                }
                // Returns the message for the first blocking condition in this order: row missing,
                // BYear nonzero, BDel nonzero, locked posting period. Null means the voucher may
                // be edited.
                if (data.Rows.Count == 0) return "این سند دیگر در سیستم یافت نشد.";
                var row = data.Rows[0];
                if (Convert.ToInt32(row["BYear"]) != 0)
                    return "این سند متعلق به بسته مالی است و از این فرم قابل ثبت نیست." + Environment.NewLine +
                           "برای تغییر آن، سند را از فرم بستن دوره به صورت پیش‌نویس بازکنید.";
                if (Convert.ToInt32(row["BDel"]) != 0)
                    return "این سند حذف شده است و قابل ویرایش نیست.";
                // A null BDate skips the posting-lock check. A locked period is returned as its
                // exception message, not thrown.
                if (row["BDate"] != DBNull.Value)
                {
                    try
                    {
                        RalveDor.Models.DaqiqPostingLockService.EnsureExistingEntryNotLocked(
                            Convert.ToDateTime(row["BDate"]), null);
                    }
                    catch (RalveDor.Models.PostingPeriodLockedException ex)
                    {
                        return ex.Message;
                    }
                }
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// The rate is resolved first because each line's local amount depends on it; both header
        /// and line cost centres pass through the form's scope enforcement.
        /// </summary>
        private static Sanad BuildSanad(MultiVoucherDraft draft)
        {
            var resolvedRate = ResolveDraftRate(draft);
            // A missing header centre is passed to Enforce as 0.
            int headerCenterId = RalveDor.Classes.DaqiqCostCenterScope.Enforce(draft.HeaderCostCenterId.GetValueOrDefault(), "multi_voucher");
            // A positive ExchangeRateId and a non-blank RateSource from the draft win over the
            // resolved ones. EntrySource defaults to "multi_voucher" when blank, and the user id
            // comes from the current settings.
            var sanad = new Sanad
            {
                ShID = draft.SanadId,
                ShCode = draft.Code,
                ShNoPaper = (draft.ExternalDocumentNo ?? string.Empty).Trim(),
                ShDate = draft.Date.Date,
                ShType = draft.Type,
                ShCashBoxID = draft.CashBoxId,
                ShNotes = (draft.Notes ?? string.Empty).Trim(),
                UserID = global::App.AppSettings2.Default.CurrentUserID,
                CurrencyID = draft.CurrencyId,
                BaseCurrencyID = draft.BaseCurrencyId,
                ExchangeRate = resolvedRate.Rate,
                RateDate = draft.Date.Date,
                RateType = "Market",
                ExchangeRateID = draft.ExchangeRateId.HasValue && draft.ExchangeRateId.Value > 0
                    ? draft.ExchangeRateId
                    : resolvedRate.ExchangeRateID,
                RateSource = string.IsNullOrWhiteSpace(draft.RateSource)
                    ? resolvedRate.RateSource
                    : draft.RateSource,
                CenterID = headerCenterId,
                AllowNegativeCashOverride = draft.AllowNegativeCashOverride,
                EntrySource = string.IsNullOrWhiteSpace(draft.EntrySource) ? "multi_voucher" : draft.EntrySource.Trim()
            };
            // The table is initialized and cleared so only the draft's lines end up in it; the
            // currency and cost-center columns are added afterwards if the schema lacks them.
            sanad.InitializeDetailsTable();
            sanad.Dt_Details.Rows.Clear();
            EnsureLineColumns(sanad.Dt_Details);
            foreach (MultiVoucherLineDraft line in draft.Lines)
            {
                DataRow row = sanad.Dt_Details.NewRow();
                row["AccID"] = line.AccountId;
                // ValidateDraft has already made both ids positive, so this test matches the one
                // in LoadAsync. Worked case: currency 2, base 1, rate 1.25 and amount 100 store
                // fx_amount 100 and local 125. A local voucher stores fx_amount 0 and the typed
                // amount as local.
                bool foreign = draft.CurrencyId != draft.BaseCurrencyId;
                decimal foreignAmount = foreign ? line.Amount : 0m;
                decimal localAmount = foreign
                    ? Math.Round(foreignAmount * sanad.ExchangeRate, 6, MidpointRounding.AwayFromZero)
                    : line.Amount;
                row["Amount"] = localAmount;
                row["LocalAmount"] = localAmount;
                row["fx_amount"] = foreignAmount;
                row["CurrencyID"] = draft.CurrencyId;
                row["BaseCurrencyID"] = draft.BaseCurrencyId;
                row["ExchangeRate"] = sanad.ExchangeRate;
                int? lineCenterId = RalveDor.Classes.DaqiqCostCenterScope.EnforceNullable(
                    line.CostCenterId, "multi_voucher");
                // A null or non-positive enforced centre is stored as DBNull, so the line inherits
                // the header centre when BuildPostingLines runs.
                row["LineCostCenterId"] = lineCenterId.HasValue && lineCenterId.Value > 0
                    ? (object)lineCenterId.Value
                    : DBNull.Value;
                row["Nt_"] = (line.Notes ?? string.Empty).Trim();
                sanad.Dt_Details.Rows.Add(row);
            }
            return sanad;
        }

        /// <summary>
        /// Skips the database when the currency is unset, equals the base, or already has a
        /// positive draft rate. Otherwise it looks the rate up, and an unusable result goes to
        /// EnsureUsableOrThrow with the currency label for its message.
        /// </summary>
        private static RalveDor.Classes.ResolvedDocumentRate ResolveDraftRate(MultiVoucherDraft draft)
        {
            DateTime date = draft.Date.Date;
            const string rateType = "Market";
            if (draft.CurrencyId <= 0 || draft.CurrencyId == draft.BaseCurrencyId || draft.ExchangeRate > 0m)
            {
                return RalveDor.Classes.CurrencyRateContract.ResolveForDocument(
                    null,
                    draft.ExchangeRate,
                    draft.CurrencyId,
                    draft.BaseCurrencyId,
                    date,
                    rateType);
            }

            var db = new RalveDor.Classes.DatabaseAccess();
            var resolved = RalveDor.Classes.CurrencyRateContract.ResolveForDocument(
                db,
                draft.ExchangeRate,
                draft.CurrencyId,
                draft.BaseCurrencyId,
                date,
                rateType);
            if (!RalveDor.Classes.CurrencyRateContract.IsUsable(
                    resolved.Rate,
                    draft.CurrencyId,
                    draft.BaseCurrencyId))
            {
                RalveDor.Classes.CurrencyRateContract.EnsureUsableOrThrow(
                    resolved.Rate,
                    draft.CurrencyId,
                    draft.BaseCurrencyId,
                    RalveDor.Classes.CurrencyRateContract.CurrencyLabel(db, draft.CurrencyId),
                    date);
            }

            return resolved;
        }

        /// <summary>
        /// Checks run in order and the first failure throws. Only the two currency checks produce
        /// errors marked user-facing or built by CurrencyRateContract; the rest are plain
        /// InvalidOperationException.
        /// </summary>
        private static void ValidateDraft(MultiVoucherDraft draft)
        {
            if (draft.Type != SanadTypePolicy.Receipt &&
                draft.Type != SanadTypePolicy.Payment)
            {
                throw new InvalidOperationException("نوع سند باید دریافت یا پرداخت باشد.");
            }
            if (draft.CashBoxId <= 0) throw new InvalidOperationException("صندوق انتخاب نشده است.");
            if (draft.Date == default(DateTime)) throw new InvalidOperationException("تاریخ سند معتبر نیست.");
            if (draft.Lines == null || draft.Lines.Count == 0) throw new InvalidOperationException("حداقل یک سطر حساب باید ثبت شود.");
            if (draft.Lines.Any(line => line == null || line.AccountId <= 0 || line.Amount <= 0))
            {
                throw new InvalidOperationException("همه سطرها باید حساب و مبلغ مثبت داشته باشند.");
            }
            if (draft.CurrencyId <= 0)
            {
                throw Models.DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException("واحد پول برگه مشخص نشده است."));
            }
            if (draft.BaseCurrencyId <= 0)
            {
                throw RalveDor.Classes.CurrencyRateContract.BuildMissingBaseCurrency();
            }
        }

        /// <summary>
        /// The cash box is checked first, then the account on every detail row, each against the
        /// same currency pair; the first refusal throws with the policy's message. Unset ids become
        /// 0.
        /// </summary>
        private void ValidateSanadCurrencyPolicy(Sanad sanad)
        {
            int currencyId = sanad.CurrencyID.GetValueOrDefault();
            int baseCurrencyId = sanad.BaseCurrencyID.GetValueOrDefault();
            if (!_currencyPolicy.CheckCurrency(
                    sanad.ShCashBoxID,
                    currencyId,
                    baseCurrencyId,
                    out string policyMessage))
            {
                throw new InvalidOperationException(policyMessage);
            }

            foreach (DataRow row in sanad.Dt_Details.Rows)
            {
                int accountId = Convert.ToInt32(row["AccID"]);
                if (!_currencyPolicy.CheckCurrency(accountId, currencyId, baseCurrencyId, out policyMessage))
                    throw new InvalidOperationException(policyMessage);
            }
        }

        /// <summary>
        /// Builds posting lines from local amounts, skipping deleted rows. A line without its own
        /// centre inherits the header centre, or none when the header centre is 0.
        /// </summary>
        private static System.Collections.Generic.List<Regs.SanadPostingAccountLine> BuildPostingLines(Sanad sanad)
        {
            return sanad.Dt_Details
                .AsEnumerable()
                .Where(row => row.RowState != DataRowState.Deleted)
                .Select(row => new Regs.SanadPostingAccountLine
                {
                    AccID = Convert.ToInt32(row["AccID"]),
                    Amount = GetDecimal(row, "LocalAmount", "Amount"),
                    CostCenterID = GetNullableInt(row, "LineCostCenterId") ?? (sanad.CenterID > 0 ? (int?)sanad.CenterID : null)
                })
                .ToList();
        }

        /// <summary>
        /// Adds only the columns that are absent, so calling it on a table that already has them
        /// changes nothing.
        /// </summary>
        private static void EnsureLineColumns(DataTable details)
        {
            if (!details.Columns.Contains("LocalAmount")) details.Columns.Add("LocalAmount", typeof(decimal));
            if (!details.Columns.Contains("fx_amount")) details.Columns.Add("fx_amount", typeof(decimal));
            if (!details.Columns.Contains("CurrencyID")) details.Columns.Add("CurrencyID", typeof(int));
            if (!details.Columns.Contains("BaseCurrencyID")) details.Columns.Add("BaseCurrencyID", typeof(int));
            if (!details.Columns.Contains("ExchangeRate")) details.Columns.Add("ExchangeRate", typeof(decimal));
            if (!details.Columns.Contains("LineCostCenterId")) details.Columns.Add("LineCostCenterId", typeof(int));
        }

        /// <summary>
        /// Display joins code and name, then trims spaces and dashes from both ends. For example,
        /// code "101" with an empty name shows "101".
        /// </summary>
        private static IReadOnlyList<MultiVoucherLookupDto> MapLookups(DataTable table)
        {
            var list = new List<MultiVoucherLookupDto>();
            if (table == null) return list;
            foreach (DataRow row in table.Rows)
            {
                string code = GetString(row, "Acc_Code");
                string name = GetString(row, "Acc_Aname");
                list.Add(new MultiVoucherLookupDto
                {
                    Id = GetInt(row, "AccID"),
                    Code = code,
                    Name = name,
                    Display = (code + " - " + name).Trim(' ', '-'),
                    CurrencyId = GetInt(row, "CurrencyID")
                });
            }
            return list;
        }

        /// <summary>
        /// Reads the same column names LoadAsync uses for line centres; a row lacking them maps to
        /// Id 0 and an empty name.
        /// </summary>
        private static IReadOnlyList<MultiVoucherLookupDto> MapCostCenters(DataTable table)
        {
            var list = new List<MultiVoucherLookupDto>();
            if (table == null) return list;
            foreach (DataRow row in table.Rows)
            {
                string name = GetString(row, "CostCenter_");
                list.Add(new MultiVoucherLookupDto
                {
                    Id = GetInt(row, "LineCostCenterId"),
                    Name = name,
                    Display = name
                });
            }
            return list;
        }

        /// <summary>
        /// Each field falls back to a second column name, and a blank code shows the name alone.
        /// </summary>
        private static IReadOnlyList<MultiVoucherLookupDto> MapCurrencies(DataTable table)
        {
            var list = new List<MultiVoucherLookupDto>();
            if (table == null) return list;
            foreach (DataRow row in table.Rows)
            {
                string code = GetString(row, "CurrencyCode", "Code");
                string name = GetString(row, "CurrencyName", "Aname");
                list.Add(new MultiVoucherLookupDto
                {
                    Id = GetInt(row, "CurrencyID"),
                    Code = code,
                    Name = name,
                    Display = string.IsNullOrWhiteSpace(code) ? name : code + " - " + name
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the first listed column that exists and is not DBNull, or 0 when none qualifies.
        /// </summary>
        private static int GetInt(DataRow row, params string[] columns)
        {
            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                    return Convert.ToInt32(row[column]);
            }
            return 0;
        }

        /// <summary>
        /// Collapses 0 and negative values to null, so a stored centre of 0 reads as no centre.
        /// </summary>
        private static int? GetNullableInt(DataRow row, params string[] columns)
        {
            int value = GetInt(row, columns);
            return value > 0 ? (int?)value : null;
        }

        /// <summary>
        /// Same first-match rule as GetInt, but a present zero still wins. GetDecimal(row,
        /// "fx_amount", "Amount") returns Amount only when fx_amount is absent or DBNull, not when
        /// it is 0.
        /// </summary>
        private static decimal GetDecimal(DataRow row, params string[] columns)
        {
            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                    return RalveDor.Classes.DaqiqDecimalPrecision.ToDecimalOrZero(row[column]);
            }
            return 0m;
        }

        /// <summary>
        /// Same first-match rule, returning an empty string when no listed column has a value.
        /// </summary>
        private static string GetString(DataRow row, params string[] columns)
        {
            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column) && row[column] != DBNull.Value)
                    return Convert.ToString(row[column]);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads ShRef as text. Without a transaction it opens its own DatabaseAccess; inside one
        /// it reuses the transaction's connection, so it sees writes made earlier in that
        /// transaction.
        /// </summary>
        private static string GetVersionStamp(int sanadId, MySqlConnection conn, MySqlTransaction tx)
        {
            if (tx == null)
            {
                var db = new RalveDor.Classes.DatabaseAccess();
                return Convert.ToString(db.ExecuteScalar(
                    "SELECT ShRef FROM dbsanad WHERE ShID=@id LIMIT 1",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = sanadId } }));
            }

            using (var cmd = new MySqlCommand("SELECT ShRef FROM dbsanad WHERE ShID=@id LIMIT 1", conn ?? tx.Connection, tx))
            {
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = sanadId;
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the numeric Stamp column, or 0 when it is null; a missing row, a nonzero BYear
        /// or a nonzero BDel throws instead. The reader is disposed before returning, which frees
        /// the connection for the later commands in the same transaction.
        /// </summary>
        private static long GetSanadRef(int sanadId, MySqlConnection conn, MySqlTransaction tx)
        {
            const string sql = "SELECT ShRef,BDel,BYear,UNIX_TIMESTAMP(CAST(CONCAT(UpdaterPc,'.',UpdaterUser,'.',UpdaterSrn) AS CHAR)) Stamp FROM dbsanad WHERE ShID=@id LIMIT 1";
            long sanadRef = 0;
            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = sanadId;
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("سند یافت نشد.");
                    bool yearClosed = Convert.ToInt32(reader["BYear"]) != 0;
                    bool deleted = Convert.ToInt32(reader["BDel"]) != 0;
                    sanadRef = reader["Stamp"] == DBNull.Value ? 0 : Convert.ToInt64(reader["Stamp"]);
                    if (yearClosed)
                        throw new InvalidOperationException("این سند دیگر وجود ندارد.");
                    if (deleted)
                        throw new InvalidOperationException("سند تایید شده تغییری نکرده است؛ ویرایش متوقف شد.");
                }
            }
            return sanadRef;
        }

        /// <summary>
        /// Picks one of three prefixes from the action string and sums the local amounts of
        /// non-deleted rows for the message. The level is Warning for receipts and for any action
        /// other than the insert action, and Info otherwise.
        /// </summary>
        private static void LogSaveAction(string action, Sanad sanad)
        {
            string prefix = action == UiStrings.cGQ()
                ? UiStrings.aLx()
                : action == UiStrings.cGq()
                    ? UiStrings.HX()
                    : UiStrings.HY();
            decimal total = sanad.Dt_Details == null
                ? 0m
                : sanad.Dt_Details.AsEnumerable()
                    .Where(row => row.RowState != DataRowState.Deleted)
                    .Sum(row => GetDecimal(row, "LocalAmount", "Amount"));
            RalveDor.Classes.ClsMain.Instance.LogAction(
                prefix + UiStrings.LNg(),
                UiStrings.Era() + sanad.ShCode +
                UiStrings.ErB() + SanadTypePolicy.GetTypeName(sanad.ShType) +
                UiStrings.Erb() + sanad.ShDate.ToString(UiStrings.hy()) +
                UiStrings.LNH() + total.ToString(UiStrings.hm()),
                sanad.ShType == SanadTypePolicy.Receipt || action != UiStrings.cGQ()
                    ? RalveDor.Classes.SystemRecord.RecordLevel.Warning
                    : RalveDor.Classes.SystemRecord.RecordLevel.Info,
                action,
                UiStrings.fG(),
                sanad.ShID.ToString());
        }
    }
}
