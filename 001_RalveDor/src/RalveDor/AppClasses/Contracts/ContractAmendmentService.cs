/*
 * Manages contract amendments: reading them, a preview that writes nothing, saving drafts,
 * approving, rejecting, deleting drafts, and building a draft that deducts a delay penalty.
 * Preview works out the value change (an explicit amount first, otherwise the net of the scope
 * lines, rounded to the currency's decimals), checks it and re-plans the milestones through
 * ContractScheduleService. SaveDraft runs Preview again and saves only when it reports no errors.
 * Approve does not use the saved preview: inside one transaction it recomputes against the live
 * header and schedule, replaces the schedule, moves the contract value and end date, marks the
 * amendment approved, syncs the linked project and writes an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalveDor.Classes;
using RalveDor.Permission;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Contract amendments: a traceable change to a contract's value / scope / consideration /
    /// end date, which re-plans the milestone billing schedule and propagates the new value to
    /// the linked project.
    ///
    /// Two flows:
    ///  · <see cref="Preview"/> is a pure read — old vs new value, the re-planned milestones and
    ///    the warnings. The wizard shows it without touching a table.
    ///  · <see cref="Approve"/> applies it for real: recomputes the change against the current
    ///    value, replaces the schedule via <see cref="ContractScheduleService"/>, updates
    ///    CurrentValue and the end date, marks the amendment approved and syncs through
    ///    <see cref="ContractProjectSyncService"/>.
    /// </summary>
    public sealed class ContractAmendmentService
    {
        /// <summary>
        /// Shared by the repository, the project sync and Audit; the write methods open their
        /// transactions through it with InTransaction.
        /// </summary>
        private readonly DatabaseAccess _db;
        private readonly ContractRepository _repo;
        private readonly ContractProjectSyncService _projectSync;

        /// <summary>
        /// The parameterless constructor builds its own DatabaseAccess and chains to the injecting
        /// constructor, so both paths set up the same collaborators.
        /// </summary>
        public ContractAmendmentService() : this(new DatabaseAccess()) { }
        public ContractAmendmentService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            // The repository and the sync service are built over the same DatabaseAccess that the
            // write methods run their transactions on.
            _repo = new ContractRepository(_db);
            _projectSync = new ContractProjectSyncService(_db, _repo);
        }

        /// <summary>
        /// Lets callers reuse this service's repository instance instead of building a second one
        /// over another DatabaseAccess.
        /// </summary>
        public ContractRepository Repository { get { return _repo; } }

        // ---------------- reads ----------------

        public List<ContractAmendment> GetAmendments(int contractId) { return _repo.GetAmendments(contractId, false); }
        public ContractAmendment GetAmendment(int amendmentId) { return _repo.GetAmendment(amendmentId, false); }
        /// <summary>
        /// Lines are filtered by both contract and amendment, so passing another contract's
        /// amendment ID yields that pair's rows only.
        /// </summary>
        public List<ContractLine> GetAmendmentLines(int contractId, int amendmentId) { return _repo.GetLines(contractId, amendmentId, false); }

        /// <summary>
        /// Seed the wizard's scope-change grid from the contract's current scope: every non-heading
        /// line (live lines + already-approved amendment lines), transcribed as a NEGATIVE quantity.
        /// </summary>
        public List<ContractLine> ImportCurrentScopeAsReturns(int contractId)
        {
            List<ContractLine> result = new List<ContractLine>();
            // Current scope is the live lines plus the lines of amendments already approved; draft
            // or rejected amendment lines are not included.
            List<ContractLine> source = new List<ContractLine>(_repo.GetLines(contractId, null, true));
            source.AddRange(_repo.GetApprovedAmendmentLines(contractId));

            // n counts only kept lines, so numbering has no gaps: for source [heading, A, B], A
            // gets LineNo 1 and B gets 2.
            int n = 0;
            foreach (ContractLine l in source)
            {
                // Null entries and heading rows are skipped and get no number.
                if (l == null || l.IsHeading) continue;

                n++;
                // Works on a clone so the repository's objects are left untouched; the ID and
                // amendment link are cleared so the copy is not tied to an existing row or
                // amendment.
                ContractLine c = l.Clone();
                c.LineID = 0;
                c.AmendmentID = null;
                c.LineNo = n;
                c.ChangeType = ContractLineChangeType.Out;
                // The quantity is negated (5 becomes -5) and the total is then recomputed from the
                // clone, so LineTotal follows the negated quantity rather than being copied.
                c.Quantity = -l.Quantity;
                c.LineTotal = ContractRepository.ComputeLineTotal(c);
                // An existing note is kept; only blank or whitespace notes are replaced with the
                // fixed return note.
                c.Notes = string.IsNullOrWhiteSpace(l.Notes) ? "استرجاع بالكمية السالبة" : l.Notes;
                result.Add(c);
            }
            return result;
        }

        // ---------------- preview ----------------

        /// <summary>
        /// Pure read: validates and describes the change without persisting a row. Errors block
        /// approval; warnings and suggested dates are for the wizard's preview.
        /// </summary>
        public ContractAmendmentPreview Preview(ContractAmendmentDraft draft)
        {
            // The preview collects errors and warnings; SaveDraft treats it as usable only when
            // IsValid holds, and errors returned early leave Revision unset.
            ContractAmendmentPreview p = new ContractAmendmentPreview();
            if (draft == null)
            {
                p.Errors.Add("لا توجد بيانات تعديل.");
                return p;
            }

            // Read with the false flag, outside any transaction; SaveDraft and Approve read the
            // header again with true inside their transactions.
            ContractHeader h = _repo.GetHeader(draft.ContractID, false);
            if (h == null)
            {
                p.Errors.Add("العقد غير موجود.");
                return p;
            }

            // Whether a contract can be amended depends on both its status and the requested kind
            // flags; a Completed contract gets its own message.
            if (!ContractStatusRules.CanAmend(h.Status, draft.KindFlags))
                p.Errors.Add(h.Status == ContractStatus.Completed
                    ? "العقد مكتمل — التغيير في نطاقه يُعالج كنزاع، لا بتعديل."
                    : "لا يمكن تعديل عقد بحالة «" + ContractDisplay.StatusName(h.Status) + "».");

            // The SeparateContract treatment is always refused here, whatever the status.
            if (draft.IfrsTreatment == ContractIfrsTreatment.SeparateContract)
                p.Errors.Add("عقد منفصل (IFRS 15 §20-§21): أنشئ عقداً جديداً بدلاً من التعديل.");

            // Existing schedule.
            List<ContractMilestone> existing = _repo.GetMilestones(draft.ContractID, true, true);
            // The current milestones are copied into the preview so the wizard can show old and
            // new schedules side by side.
            p.OldSchedule.AddRange(existing);

            // The lines' net is computed even when an explicit amount is given, because it feeds
            // the mismatch warning below.
            decimal linesDelta = ContractRepository.SumLines(draft.Lines);
            p.LinesDelta = linesDelta;

            // Value change: explicit wins; otherwise derive from the scope lines. Rounded to the
            // document currency.
            bool hasLines = draft.Lines != null && draft.Lines.Count > 0;
            decimal requested;
            // An explicit amount wins even when it is zero: ValueChange = 0 with lines summing 800
            // gives 0, while ValueChange = null with the same lines gives 800.
            if (draft.ValueChange.HasValue)
            {
                requested = draft.ValueChange.Value;
                p.ValueChangeDerivedFromLines = false;
            }
            else if (hasLines)
            {
                requested = linesDelta;
                p.ValueChangeDerivedFromLines = true;
            }
            else
            {
                requested = 0m;
                p.ValueChangeDerivedFromLines = false;
            }

            int decimals = _repo.GetCurrencyDecimals(h.CurrencyID);
            // AwayFromZero at 2 decimals turns 2.345 into 2.35 and -2.345 into -2.35.
            requested = Math.Round(requested, decimals, MidpointRounding.AwayFromZero);

            p.ValueBefore = h.CurrentValue;
            p.ValueChange = requested;
            // Rounded again after adding: CurrentValue 10000 and requested -2500 give ValueAfter
            // 7500.
            p.ValueAfter = Math.Round(h.CurrentValue + requested, decimals, MidpointRounding.AwayFromZero);

            // The warning needs an explicit amount, some lines and a gap above 0.01: an explicit
            // 1000 against lines of 999.995 passes silently, while 1000 against 990 warns.
            if (draft.ValueChange.HasValue && hasLines && Math.Abs(linesDelta - draft.ValueChange.Value) > 0.01m)
                p.Warnings.Add("التغيير المحسوب من البنود (" + ContractDisplay.Money(draft.ValueChange.Value) + ") يختلف عن " +
                               "صافي قيم البنود (" + ContractDisplay.Money(linesDelta) + ") — تأكّد أن العطاء غطّى كل نقطة.");

            // A change that moves neither the value, the kind, the end date nor the schedule is refused.
            if (requested == 0m && (int)draft.KindFlags == 0 &&
                !draft.EndDateAfter.HasValue && (draft.NewSchedule == null || draft.NewSchedule.Count == 0))
                p.Errors.Add("التعديل لا يغيّر القيمة أو النطاق — حدّد تاريخ نهاية جديداً أو أعد جدولة الدفعات.");

            // Applies to any path, so a return-lines grid larger than the current value is caught
            // here.
            if (p.ValueAfter < 0m)
                p.Errors.Add("القيمة بعد التعديل سالبة (" + ContractDisplay.Money(p.ValueAfter) + ") — تحقق من البنود والمبالغ.");

            // Once any error exists, the milestone re-plan is skipped and the preview comes back
            // without a Revision.
            if (p.Errors.Count > 0) return p;

            // Re-plan remaining milestones.
            try
            {
                // A schedule supplied with the draft wins; otherwise specs are derived from the
                // existing milestones measured against the value before the change.
                List<ContractMilestoneSpec> specs = (draft.NewSchedule != null && draft.NewSchedule.Count > 0)
                    ? draft.NewSchedule
                    : ContractScheduleService.SpecsFromExisting(existing, p.ValueBefore);

                // When neither source yields specs, a single handover milestone at 100% of the new
                // value is offered.
                if (specs.Count == 0)
                    // No billing plan yet: offer one handover milestone for the full new value.
                    specs = new List<ContractMilestoneSpec>
                    {
                        new ContractMilestoneSpec { Title = "عند التسليم (تعديل)", Percent = 100m, TriggerType = ContractMilestoneTrigger.Handover }
                    };

                // Planned dates are suggested from a detached header copy carrying the new end
                // date and value, so the loaded header h is not altered by the preview.
                ContractScheduleRevision rev = ContractScheduleService.Reschedule(existing, specs, p.ValueAfter, decimals);
                ContractScheduleService.SuggestPlannedDates(WithOverrides(h, draft, p.ValueAfter), rev.NewRows);
                p.Revision = rev;
                foreach (string w in rev.Warnings) p.Warnings.Add(w);
            }
            catch (ContractRuleException ex)
            {
                // A rule violation raised while rescheduling becomes a preview error instead of
                // escaping to the wizard.
                p.Errors.Add(ex.Message);
            }

            // These warnings are added even when rescheduling just produced an error, so an
            // invalid preview can carry them too.
            if (draft.IfrsTreatment == ContractIfrsTreatment.Prospective)
                p.Warnings.Add("المعالجة «بأثر مستقبلي»: تُطبّق على البنود غير المنفّذة فقط — " +
                               "تأكّد أن البنود المُعدّلة كلها لم تُنفّذ بعد.");
            if (draft.PricePending)
                p.Warnings.Add("سعر التعديل معلّق — اعتمد التعديل الآن ثم حدّد السعر لاحقاً بتعديل آخر.");
            // Flag test by bitwise AND; the variable-consideration warning appears only for an
            // increase, so a negative change such as a penalty deduction does not trigger it.
            if ((draft.KindFlags & ContractAmendmentKind.VariableConsideration) != 0 && p.ValueChange > 0m)
                p.Warnings.Add("التقدير المتغيّر (§56-§58): تأكّد أن قيد الحصر مُثبت قبل ترحيل الزيادة.");

            return p;
        }

        /// <summary>
        /// Copies only the listed fields into a new header; fields not listed, such as CurrencyID
        /// or DisplayNo, keep their defaults in the copy.
        /// </summary>
        private static ContractHeader WithOverrides(ContractHeader src, ContractAmendmentDraft draft, decimal newValue)
        {
            return new ContractHeader
            {
                ContractID = src.ContractID,
                ContractDate = src.ContractDate,
                SignedDate = src.SignedDate,
                StartDate = src.StartDate,
                EndDate = draft.EndDateAfter ?? src.EndDate,
                HandoverDate = src.HandoverDate,
                FinalAcceptanceDate = src.FinalAcceptanceDate,
                Status = src.Status,
                ActivityCode = src.ActivityCode,
                RecognitionMode = src.RecognitionMode,
                CurrentValue = newValue,
                PenaltyPerDay = src.PenaltyPerDay,
                PenaltyCapPercent = src.PenaltyCapPercent,
                WarrantyMonths = src.WarrantyMonths,
                WarrantyStartTrigger = src.WarrantyStartTrigger
            };
        }

        // ---------------- writes ----------------

        /// <summary>Create or update a DRAFT amendment (not yet applied).</summary>
        public ContractOperationResult SaveDraft(ContractAmendmentDraft draft, int userId)
        {
            // A null draft fails before the readiness and permission checks.
            if (draft == null)
                return ContractOperationResult.Fail("لا توجد بيانات تعديل.");
            if (!EnsureReady(out string why))
                return ContractOperationResult.Fail(why);

            // An AmendmentID of zero or below means a new amendment, which needs Add permission;
            // an existing one needs Edit.
            bool isNew = draft.AmendmentID <= 0;
            if (!PermissionService.Has(PermObjects.Contracts, isNew ? PermAction.Add : PermAction.Edit))
                return ContractOperationResult.Fail(isNew
                    ? "لا تملك صلاحية إنشاء تعديلات العقود."
                    : "لا تملك صلاحية تعديل التعديلات.");

            // Preview runs again at save time, and all its errors are joined one per line into the
            // failure message.
            ContractAmendmentPreview p = Preview(draft);
            if (!p.IsValid)
                return ContractOperationResult.Fail(string.Join(Environment.NewLine, p.Errors), draft.ContractID);

            // Created outside the transaction lambda so the closure can fill it and the method can
            // return it afterwards.
            ContractOperationResult result = new ContractOperationResult { ContractID = draft.ContractID };

            try
            {
                _db.InTransaction(() =>
                {
                    // Reread with the true flag inside the transaction, unlike the read Preview
                    // did just above.
                    ContractHeader h = _repo.GetHeader(draft.ContractID, true);
                    if (h == null) throw new ContractRuleException("العقد غير موجود.");

                    ContractAmendment a;
                    if (isNew)
                    {
                        a = new ContractAmendment
                        {
                            ContractID = draft.ContractID,
                            AmendmentNo = _repo.NextAmendmentNo(draft.ContractID),
                            CreatedBy = userId
                        };
                        // The code is the contract DisplayNo plus "-A" and the number: DisplayNo
                        // "C-12" and number 3 give "C-12-A3".
                        a.AmendmentCode = BuildAmendmentCode(h, a.AmendmentNo);
                    }
                    else
                    {
                        a = _repo.GetAmendment(draft.AmendmentID, true);
                        if (a == null) throw new ContractRuleException("التعديل غير موجود.");
                        // Only a Draft amendment can be changed; approved or rejected ones must be
                        // followed by a new amendment.
                        if (a.Status != ContractAmendmentStatus.Draft)
                            throw new ContractRuleException("لا يمكن تعديل التعديل رقم " + a.AmendmentNo.ToString(CultureInfo.InvariantCulture) +
                                " لأنه «" + ContractDisplay.AmendmentStatusName(a.Status) + "» — اعتمد أو أنشئ تعديلاً جديداً.");
                        // Fills in the code for a saved draft that has none, using its existing
                        // number.
                        if (string.IsNullOrWhiteSpace(a.AmendmentCode))
                            a.AmendmentCode = BuildAmendmentCode(h, a.AmendmentNo);
                    }

                    a.ExternalRef = draft.ExternalRef;
                    a.AmendmentDate = draft.AmendmentDate;
                    a.EffectiveDate = draft.EffectiveDate;
                    a.KindFlags = draft.KindFlags;
                    a.IfrsTreatment = draft.IfrsTreatment;
                    a.PricePending = draft.PricePending;
                    // The stored amounts come from the preview computed before the transaction;
                    // Approve recomputes them anyway against the live value.
                    a.ValueBefore = p.ValueBefore;
                    a.ValueChange = p.ValueChange;
                    a.ValueAfter = p.ValueAfter;
                    a.EstimatedCostChange = draft.EstimatedCostChange;
                    // EndDateBefore comes from the header reread in the transaction, not from the
                    // draft.
                    a.EndDateBefore = h.EndDate;
                    a.EndDateAfter = draft.EndDateAfter;
                    a.Reason = draft.Reason;
                    a.Status = ContractAmendmentStatus.Draft;

                    if (isNew) _repo.InsertAmendment(a);
                    else _repo.UpdateAmendment(a);

                    // Runs after the insert or update so a.AmendmentID is set; the ID is then
                    // written back to the draft so a second save of the same draft takes the
                    // update path.
                    _repo.ReplaceLines(draft.ContractID, a.AmendmentID, draft.Lines);
                    draft.AmendmentID = a.AmendmentID;

                    result.Success = true;
                    result.AmendmentID = a.AmendmentID;
                    result.Message = (isNew ? "تم حفظ التعديل " : "تم تحديث التعديل ") + a.AmendmentCode +
                                     " — قيمة " + ContractDisplay.Money(a.ValueBefore) +
                                     " ← " + ContractDisplay.Money(a.ValueAfter) +
                                     " (" + ContractDisplay.Money(a.ValueChange) + ").";
                });
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, draft.ContractID);
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                return ContractOperationResult.Fail(ContractService.DescribeDbError(ex, "حفظ"), draft.ContractID);
            }

            // Preview warnings are attached only on the success path, after the transaction
            // returns.
            foreach (string w in p.Warnings) result.Warnings.Add(w);
            return result;
        }

        /// <summary>
        /// A null DisplayNo becomes empty, so number 3 yields "-A3".
        /// </summary>
        private static string BuildAmendmentCode(ContractHeader h, int amendmentNo)
        {
            return (h.DisplayNo ?? string.Empty) + "-A" +
                   amendmentNo.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Approve: apply the amendment to the contract. Recomputes the change against the current
        /// value and schedule so the plan is never written from stale numbers.
        /// </summary>
        public ContractOperationResult Approve(int amendmentId, int userId)
        {
            // Approve needs the Approve permission; Reject checks the same one.
            if (!EnsureReady(out string why))
                return ContractOperationResult.Fail(why);
            if (!PermissionService.Has(PermObjects.Contracts, PermAction.Approve))
                return ContractOperationResult.Fail("لا تملك صلاحية اعتماد التعديلات على العقود.");

            // ContractID is filled inside the transaction, so a failure before the header is read
            // reports the default ID.
            ContractOperationResult result = new ContractOperationResult { AmendmentID = amendmentId };
            // Warnings go into a local list and are copied into the result only after the
            // transaction has completed without throwing.
            List<string> warnings = new List<string>();

            try
            {
                _db.InTransaction(() =>
                {
                    ContractAmendment a = _repo.GetAmendment(amendmentId, true);
                    if (a == null) throw new ContractRuleException("التعديل غير موجود.");
                    // Approved and Rejected are refused; any other status goes on to approval.
                    if (a.Status == ContractAmendmentStatus.Approved)
                        throw new ContractRuleException("التعديل «" + a.AmendmentCode + "» معتمد مسبقاً.");
                    if (a.Status == ContractAmendmentStatus.Rejected)
                        throw new ContractRuleException("التعديل «" + a.AmendmentCode + "» مرفوض — أنشئ تعديلاً جديداً.");

                    ContractHeader h = _repo.GetHeader(a.ContractID, true);
                    if (h == null) throw new ContractRuleException("العقد غير موجود.");
                    // The status and treatment checks are repeated because the contract may have
                    // changed since the draft was saved.
                    if (!ContractStatusRules.CanAmend(h.Status, a.KindFlags))
                        throw new ContractRuleException("لا يمكن تعديل عقد بحالة «" +
                            ContractDisplay.StatusName(h.Status) + "».");
                    if (a.IfrsTreatment == ContractIfrsTreatment.SeparateContract)
                        throw new ContractRuleException("عقد منفصل — أنشئ عقداً جديداً بدلاً من التعديل.");

                    result.ContractID = h.ContractID;

                    // Recompute against the CURRENT header/plan (defence against stale previews).
                    List<ContractLine> lines = _repo.GetLines(a.ContractID, a.AmendmentID, false);
                    decimal linesDelta = ContractRepository.SumLines(lines);
                    int decimals = _repo.GetCurrencyDecimals(h.CurrencyID);

                    decimal requested = a.ValueChange;
                    // The stored change is used unless lines exist and the stored change is within
                    // 0.01 of zero: stored 0 with lines of 750 gives 750, while stored 500 with
                    // lines of 750 stays 500.
                    if (lines.Count > 0 && Math.Abs(a.ValueChange) <= 0.01m) requested = linesDelta;
                    requested = Math.Round(requested, decimals, MidpointRounding.AwayFromZero);

                    decimal valueBefore = h.CurrentValue;
                    // Measured against the live value, not the saved ValueBefore: a draft saved at
                    // 10000 with +500 on a contract now at 12000 gives 12500.
                    decimal newValue = Math.Round(h.CurrentValue + requested, decimals, MidpointRounding.AwayFromZero);
                    if (newValue < 0m)
                        throw new ContractRuleException("القيمة بعد التعديل سالبة (" + ContractDisplay.Money(newValue) + ").");

                    // A gap above 0.01 between the saved and live value is reported as a warning,
                    // not an error.
                    if (Math.Abs(h.CurrentValue - a.ValueBefore) > 0.01m)
                        warnings.Add("تغيّرت قيمة العقد منذ حفظ المسودة (" + ContractDisplay.Money(a.ValueBefore) +
                                     " ← " + ContractDisplay.Money(h.CurrentValue) + ") — أُعيد الحساب على القيمة الحالية.");

                    // Re-plan against the live schedule.
                    List<ContractMilestone> existing = _repo.GetMilestones(a.ContractID, true, true);
                    // Here the specs always come from the live milestones against the current
                    // value, with the same single-handover fallback as Preview.
                    List<ContractMilestoneSpec> specs = ContractScheduleService.SpecsFromExisting(existing, h.CurrentValue);
                    if (specs.Count == 0)
                        specs.Add(new ContractMilestoneSpec { Title = "عند التسليم (تعديل)", Percent = 100m, TriggerType = ContractMilestoneTrigger.Handover });

                    ContractScheduleRevision rev = ContractScheduleService.Reschedule(existing, specs, newValue, decimals);

                    // End date.
                    DateTime? endBefore = h.EndDate;
                    // The end date is truncated to a date and set on h before SuggestPlannedDates,
                    // so the suggestions use the new end date.
                    if (a.EndDateAfter.HasValue) h.EndDate = a.EndDateAfter.Value.Date;
                    // Dates are suggested before the revision is applied, so the saved rows
                    // already carry them.
                    ContractScheduleService.SuggestPlannedDates(h, rev.NewRows);

                    // Replace the schedule.
                    new ContractScheduleService(_repo).ApplyRevision(a.ContractID, a.AmendmentID, rev);

                    // Move the value and its base-currency figure.
                    h.CurrentValue = newValue;
                    // CurrentValue must be set first, because RefreshValueBC recomputes the
                    // base-currency figure from h using the contract's VAT rate.
                    ContractProjectSyncService.RefreshValueBC(h, ContractProjectSyncService.VatRateFor(h));
                    // Passes a.EndDateAfter directly, which may be null when the end date is not
                    // being changed.
                    _repo.UpdateCurrentValue(h.ContractID, h.CurrentValue, h.CurrentValueBC, a.EndDateAfter, userId);
                    // Bumps the in-memory row version after the update; h is reused by the project
                    // sync below.
                    h.RowVer += 1;

                    // Persist the now-final amounts on the amendment record.
                    a.ValueBefore = valueBefore;
                    // The amendment record is overwritten with the final amounts computed here, so
                    // it may differ from what the draft save stored.
                    a.ValueChange = requested;
                    a.ValueAfter = newValue;
                    a.EndDateBefore = endBefore;
                    _repo.UpdateAmendment(a);
                    // Approval time is taken from DateTime.Now, in local time.
                    _repo.MarkAmendmentApproved(a.AmendmentID, userId, DateTime.Now);
                    a.Status = ContractAmendmentStatus.Approved;

                    // Propagate the new value to the linked project.
                    ContractProjectSyncService.SyncResult sync =
                        _projectSync.Sync(h, a.EstimatedCostChange, userId);
                    // Sync warnings join the value-drift warning in the same list.
                    foreach (string w in sync.Warnings) warnings.Add(w);

                    // Audit trail.
                    Audit("ContractAmendment", "Approve", a.AmendmentID,
                        "اعتماد التعديل " + a.AmendmentCode + " على العقد " + h.DisplayNo +
                        ": " + ContractDisplay.Money(a.ValueBefore) + " ← " + ContractDisplay.Money(a.ValueAfter) +
                        " (" + ContractDisplay.Money(a.ValueChange) + ")" +
                        (a.EndDateAfter.HasValue ? "؛ تاريخ النهاية ← " + ContractDisplay.Date(a.EndDateAfter) : string.Empty) +
                        "؛ دفعات محسوبة: " + rev.NewRows.Count.ToString(CultureInfo.InvariantCulture) +
                        " بإجمالي " + ContractDisplay.Money(rev.TotalBilledAfter) +
                        "؛ متبقٍ للفوترة: " + ContractDisplay.Money(rev.RemainingToBill) +
                        (sync.Applied ? "؛ قيمة المشروع الجديدة: " + ContractDisplay.Money(sync.ContractValueWritten) : string.Empty) +
                        "؛ المعالجة الحسابية: " + ContractDisplay.IfrsTreatmentName(a.IfrsTreatment), userId, h.CenterID);

                    // The message includes the sync message only when the sync reports it was
                    // applied.
                    result.Success = true;
                    result.ContractNo = h.ContractNo;
                    result.Message = "تم اعتماد التعديل " + a.AmendmentCode +
                                     ". قيمة العقد الآن " + ContractDisplay.Money(newValue) +
                                     "، والمتبقي للفوترة " + ContractDisplay.Money(rev.RemainingToBill) + "." +
                                     (sync.Applied ? "؛ " + sync.Message + "." : string.Empty);
                });
            }
            catch (ContractRuleException ex)
            {
                // result.ContractID is still the default when the failure happened before the
                // header was read.
                return ContractOperationResult.Fail(ex.Message, result.ContractID);
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                return ContractOperationResult.Fail(ContractService.DescribeDbError(ex, "اعتماد"), result.ContractID);
            }

            foreach (string w in warnings) result.Warnings.Add(w);
            return result;
        }

        /// <summary>Reject a draft amendment.</summary>
        public ContractOperationResult Reject(int amendmentId, string reason, int userId)
        {
            if (!EnsureReady(out string why))
                return ContractOperationResult.Fail(why);
            if (!PermissionService.Has(PermObjects.Contracts, PermAction.Approve))
                return ContractOperationResult.Fail("لا تملك صلاحية رفض التعديلات على العقود.");

            try
            {
                // Built inside the try and returned once the transaction lambda has completed.
                ContractOperationResult result = new ContractOperationResult { AmendmentID = amendmentId };
                _db.InTransaction(() =>
                {
                    ContractAmendment a = _repo.GetAmendment(amendmentId, true);
                    if (a == null) throw new ContractRuleException("التعديل غير موجود.");
                    // Only a Draft can be rejected.
                    if (a.Status != ContractAmendmentStatus.Draft)
                        throw new ContractRuleException("لا يمكن رفض تعديل «" + ContractDisplay.AmendmentStatusName(a.Status) + "».");
                    a.Status = ContractAmendmentStatus.Rejected;
                    // The reason is appended with " | ": an existing "scope cut" plus "  late "
                    // gives "scope cut | late"; a blank reason keeps the old text.
                    a.Reason = string.IsNullOrWhiteSpace(reason) ? a.Reason : (a.Reason ?? string.Empty) + " | " + reason.Trim();
                    _repo.UpdateAmendment(a);
                    result.Success = true;
                    result.ContractID = a.ContractID;
                    result.Message = "تم رفض التعديل " + a.AmendmentCode + ".";
                });
                return result;
            }
            catch (ContractRuleException ex)
            {
                // Failures here carry no contract ID.
                return ContractOperationResult.Fail(ex.Message);
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                return ContractOperationResult.Fail(ContractService.DescribeDbError(ex, "حفظ"));
            }
        }

        /// <summary>Delete a draft amendment.</summary>
        public ContractOperationResult DeleteDraft(int amendmentId, int userId)
        {
            if (!EnsureReady(out string why))
                return ContractOperationResult.Fail(why);
            // Deleting a draft needs Edit permission, not Delete.
            if (!PermissionService.Has(PermObjects.Contracts, PermAction.Edit))
                return ContractOperationResult.Fail("لا تملك صلاحية تعديل التعديلات.");

            try
            {
                ContractOperationResult result = new ContractOperationResult { AmendmentID = amendmentId };
                _db.InTransaction(() =>
                {
                    ContractAmendment a = _repo.GetAmendment(amendmentId, true);
                    if (a == null) throw new ContractRuleException("التعديل غير موجود.");
                    // Only drafts are deletable, so approved and rejected amendments stay on
                    // record.
                    if (a.Status != ContractAmendmentStatus.Draft)
                        throw new ContractRuleException("لا يُحذف إلا التعديل في حالة «مسودة».");
                    _repo.DeleteDraftAmendment(amendmentId);
                    result.Success = true;
                    result.ContractID = a.ContractID;
                    result.Message = "تم حذف مسودة التعديل " + a.AmendmentCode + ".";
                });
                return result;
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message);
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                return ContractOperationResult.Fail(ContractService.DescribeDbError(ex, "حذف"));
            }
        }

        // ---------------- helpers ----------------

        /// <summary>
        /// Build a draft amendment that deducts the delay penalty accrued as of
        /// <paramref name="asOf"/>, after the excused days. The caller confirms the numbers before
        /// saving. Throws when the contract has no daily penalty or nothing has accrued.
        /// </summary>
        public ContractAmendmentDraft BuildPenaltyAmendmentDraft(int contractId, DateTime asOf, int excusedDays)
        {
            ContractHeader h = _repo.GetHeader(contractId, false);
            if (h == null)
                throw new ContractRuleException("العقد غير موجود.");
            if (!h.PenaltyPerDay.HasValue || h.PenaltyPerDay.Value <= 0m)
                throw new ContractRuleException("لا توجد غرامة تأخير للعقد (غرامة/يوم غير محدّدة).");

            // Used only in the messages; excused days are clamped at zero, so 20 overdue days with
            // 5 excused give 15, and a negative excusedDays counts as 0.
            int daysOverdue = ContractStatusRules.DaysOverdue(h, asOf) - Math.Max(0, excusedDays);
            // The amount itself comes from PenaltyAccrued, which is given the raw excusedDays.
            decimal penalty = ContractStatusRules.PenaltyAccrued(h, asOf, excusedDays);
            // A zero or negative penalty throws rather than returning a draft, and the message
            // says whether the contract is overdue at all.
            if (penalty <= 0m)
                // Nothing accrued → do not write a zero-value amendment.
                throw new ContractRuleException("لا يوجد تأخير مستحق حتى " + ContractDisplay.Date(asOf) +
                    (daysOverdue <= 0 ? " — العقد ليس متأخراً." : "."));

            // The penalty becomes a negative explicit value change, so Preview and SaveDraft use
            // it directly instead of deriving from lines.
            return new ContractAmendmentDraft
            {
                ContractID = contractId,
                AmendmentDate = asOf.Date,
                EffectiveDate = asOf.Date,
                KindFlags = ContractAmendmentKind.Price | ContractAmendmentKind.VariableConsideration,
                IfrsTreatment = ContractIfrsTreatment.CumulativeCatchUp,
                ValueChange = -penalty,
                Reason = "خصم غرامة تأخير قانونية عن " + daysOverdue.ToString(CultureInfo.InvariantCulture) +
                         " يوماً × " + ContractDisplay.Money(h.PenaltyPerDay.Value) + " ج.م/يوم" +
                         (excusedDays > 0 ? " بعد استبعاد " + excusedDays.ToString(CultureInfo.InvariantCulture) + " يوماً معذوراً" : string.Empty) +
                         (h.PenaltyCapPercent.HasValue ? " (بحد أقصى " + ContractDisplay.Money(h.PenaltyCapPercent.Value) + "% من القيمة)" : string.Empty) +
                         " حتى تاريخ " + ContractDisplay.Date(asOf) + ".",
            };
        }

        private bool EnsureReady(out string message)
        {
            // Every write method calls this first; on success the message is null.
            if (_repo.IsAvailable)
            {
                message = null;
                return true;
            }
            message = "جدول السجل الزمني للعقود (v_contract_amendments) غير موجود — شغّل RalveDor/database/2026-07-16.sql على قاعدة البيانات أولاً.";
            return false;
        }

        private void Audit(string tableName, string actionType, int recordId, string description,
            int userId, int? centerId)
        {
            // When an ambient transaction with a connection exists, the audit entry is written on
            // that connection and transaction; otherwise the audit service uses the DatabaseAccess
            // directly.
            global::MySql.Data.MySqlClient.MySqlTransaction tx = _db.CurrentAmbientTransaction;
            AuditTrailService audit = (tx != null && tx.Connection != null)
                ? new AuditTrailService(tx.Connection, tx)
                : new AuditTrailService(_db);
            // The record ID is passed as an invariant-culture string.
            audit.Log(tableName, actionType, recordId.ToString(CultureInfo.InvariantCulture), description,
                userId, null, centerId);
        }
    }
}
