/*
 * Coordinates the contract lifecycle for the screens. It seeds drafts from templates and settings,
 * validates and saves drafts with their lines and payment milestones, and approves them with
 * numbering and an optional automatic project. It then moves contracts through execution,
 * delivery, acceptance, closing, termination, cancellation, deletion and renewal. Each operation
 * that writes checks table availability and permission first, then runs its work inside one
 * `_db.InTransaction` call. It turns `ContractRuleException` and `MySqlException` into a failed
 * `ContractOperationResult`. The repository, schedule service and project sync service are built
 * once per instance over the same `DatabaseAccess` and shared by every method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.Projects;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// واجهة موحدة للعقود للشاشات: إنشاء، حفظ مسودة، اعتماد مع ترقيم ومشروع تلقائي، إجراءات الدورة الحياتية.
    ///
    /// حدّ المسؤولية: التحقق والقواعد النقية = <see cref="ContractStatusRules"/> وحساب الجدول = <see cref="ContractScheduleService"/>.
    /// هنا: تركيب كل شيء والوصول للقاعدة والمعاملات والصلاحيات والإعدادات وسجل التدقيق.
    /// </summary>
    public sealed class ContractService
    {
        /// <summary>
        /// Shared by the repository and both services built in the constructor, and used directly
        /// here for transactions, ad hoc queries and the ambient transaction lookup in Audit.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Wired once in the constructor: the schedule service reads through this repository, while
        /// project sync receives both the database and this repository.
        /// </summary>
        private readonly ContractRepository _repo;
        private readonly ContractScheduleService _schedule;
        private readonly ContractProjectSyncService _projectSync;

        /// <summary>صلاحية FrmProjectFile شرط إنشاء مشروع تلقائياً عند اعتماد عقد الإنشاءات.</summary>
        public const string ProjectCreatePermissionKey = "FrmProjectFile";

        /// <summary>
        /// Permission form key checked for adding, editing, approving, linking, final acceptance
        /// and deleting contracts; lifecycle transitions instead use the key that
        /// ContractStatusRules.RequiredPermission returns for the action.
        /// </summary>
        private const string FrmContract = "FrmContract";
        /// <summary>
        /// Settings keys: representative and title prefill a new draft, retention and warranty give
        /// default terms, the city feeds DefaultCity, and the auto-create flag, read as true when
        /// unset, gates automatic project creation.
        /// </summary>
        private const string SettingRepresentative = "Contracts.OurRepresentative";
        private const string SettingTitle = "Contracts.OurTitle";
        private const string SettingRetentionPct = "Contracts.DefaultRetentionPercent";
        private const string SettingWarrantyMonths = "Contracts.DefaultWarrantyMonths";
        private const string SettingOfficeCity = "Contracts.DefaultCity";
        private const string SettingAutoCreateProject = "Contracts.AutoCreateProject";

        /// <summary>
        /// Shared cost center lookup by ID; CenterCode is cast to text in SQL so Convert.ToString
        /// returns the code as stored, used for display names and when a project profile is
        /// rewritten.
        /// </summary>
        private const string CenterLookupSql = "SELECT CenterID, CAST(CenterCode AS CHAR) AS CenterCode, CenterName FROM transactions.costcenter WHERE CenterID = @ID";

        /// <summary>
        /// Parameterless constructor for screens: creates its own DatabaseAccess and chains to the
        /// main constructor.
        /// </summary>
        public ContractService()
            : this(new DatabaseAccess())
        {
        }

        /// <summary>
        /// A null database is refused immediately, since the repository and both services built
        /// below keep and use it.
        /// </summary>
        public ContractService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _repo = new ContractRepository(_db);
            _schedule = new ContractScheduleService(_repo);
            _projectSync = new ContractProjectSyncService(_db, _repo);
        }

        /// <summary>
        /// Exposed so screens can reach lower-level reads, schedule helpers and project sync
        /// through the same shared instances.
        /// </summary>
        public ContractRepository Repository => _repo;
        public ContractScheduleService Schedule => _schedule;
        public ContractProjectSyncService ProjectSync => _projectSync;

        /// <summary>true إذا اكتملت جداول طبقة العقود (ينصح بالتحقق عند الدخول للشاشة).</summary>
        public bool IsAvailable => _repo.IsAvailable;

        #region قوالب العقود

        /// <summary>
        /// Forwards to the repository with fixed arguments 1 and true, narrowed by the optional
        /// activity code and direction; null filters are passed on as null.
        /// </summary>
        public List<ContractTemplate> GetContractTemplates(string? activityCode = null,
            ContractDirection? direction = null)
        {
            return _repo.GetTemplates(1, activityCode, direction, true);
        }

        /// <summary>
        /// يهيّئ مسوّدة جديدة من قالب (بديفولتس القالب كمقترحات). templateId = 0 يعني بلا قالب ويهيّأ من إعدادات النظام.
        /// المستدعي يعبّئ الطرف والتواريخ وبقية الحقول ثم يستدعي <see cref="SaveDraft"/>.
        /// </summary>
        public ContractNewSeed NewFromTemplate(int templateId, ContractDirection fallbackDirection = ContractDirection.Sale)
        {
            // Header defaults come from the system first: today's date, the fallback direction,
            // Draft status, the base currency at rate 1, and our representative and title from
            // settings. A template read later may overwrite some of them.
            var seed = new ContractNewSeed();
            var h = seed.Header;

            h.ContractDate = DateTime.Today;
            h.Direction = fallbackDirection;
            h.Status = ContractStatus.Draft;
            h.CurrencyID = _repo.GetBaseCurrencyId();
            h.ExchangeRate = 1m;
            h.OurRepresentative = MelroliaSettingsService.GetString(SettingRepresentative, string.Empty);
            h.OurTitle = MelroliaSettingsService.GetString(SettingTitle, string.Empty);

            // Retention is applied only when the setting is positive, so zero leaves the header's
            // own value. Warranty falls back to 12 months when unset, and a setting of 0 or less
            // leaves WarrantyMonths untouched.
            var retention = MelroliaSettingsService.GetDecimal(SettingRetentionPct, 0m);
            if (retention > 0m) h.RetentionPercent = retention;
            var warranty = MelroliaSettingsService.GetInt(SettingWarrantyMonths, 12);
            if (warranty > 0) h.WarrantyMonths = warranty;

            // A templateId of 0 or less, or an ID whose template does not load, both take the
            // no-template path and return a seed with one 100% handover milestone.
            var template = templateId > 0 ? _repo.GetTemplate(templateId) : null;
            if (template == null)
            {
                // بدون قالب: ترصيد كامل عند التسليم.
                seed.Milestones.Add(new ContractMilestoneSpec
                {
                    Title = "تسليم العقد",
                    Percent = 100m,
                    TriggerType = ContractMilestoneTrigger.Handover
                });
                return seed;
            }

            // Template values override the system defaults: the activity code is normalized, the
            // direction changes only when the template fixes one, and the title becomes the
            // template name.
            seed.Template = template;
            h.TemplateID = template.TemplateID;
            h.ActivityCode = ContractActivityCodes.Normalize(template.ActivityCode);
            if (template.Direction.HasValue) h.Direction = template.Direction.Value;
            h.Title = template.Name;

            // Broken defaults JSON does not stop the seed; the parse error becomes a warning and
            // whatever Parse returned is still applied.
            var defaults = ContractTemplateDefaults.Parse(template.DefaultsJson, out var defaultsError);
            if (!string.IsNullOrEmpty(defaultsError))
                seed.Warnings.Add(defaultsError + " (تم تجاهل الديفولتس التالفة).");

            // Each default is copied only when present, so absent keys keep the values set above.
            // A template warranty of 0 or less clears WarrantyMonths to null instead of keeping
            // the setting; for example a template value of 0 replaces a setting of 12 with no
            // warranty.
            if (defaults.RecognitionMode.HasValue) h.RecognitionMode = defaults.RecognitionMode.Value;
            if (defaults.PricingMode.HasValue) h.PricingMode = defaults.PricingMode.Value;
            if (defaults.AdvancePercent.HasValue) h.AdvancePercent = defaults.AdvancePercent;
            if (defaults.AdvanceRecoveryPercent.HasValue) h.AdvanceRecoveryPercent = defaults.AdvanceRecoveryPercent;
            if (defaults.RetentionPercent.HasValue) h.RetentionPercent = defaults.RetentionPercent;
            if (defaults.WarrantyMonths.HasValue) h.WarrantyMonths = defaults.WarrantyMonths.Value > 0 ? defaults.WarrantyMonths : (int?)null;
            if (defaults.WarrantyStartTrigger.HasValue) h.WarrantyStartTrigger = defaults.WarrantyStartTrigger;
            if (defaults.PenaltyPerDay.HasValue) h.PenaltyPerDay = defaults.PenaltyPerDay;
            if (defaults.PenaltyCapPercent.HasValue) h.PenaltyCapPercent = defaults.PenaltyCapPercent;

            seed.Milestones.AddRange(defaults.Milestones);
            // A template without milestone defaults gets the same single 100% handover milestone
            // as the no-template case, so every seed carries at least one milestone.
            if (seed.Milestones.Count == 0)
            {
                seed.Milestones.Add(new ContractMilestoneSpec
                {
                    Title = "تسليم العقد",
                    Percent = 100m,
                    TriggerType = ContractMilestoneTrigger.Handover
                });
            }

            // Custom field specs come from the template schema; a schema error is added as a
            // warning alongside whatever specs did parse.
            seed.CustomFields.AddRange(ContractCustomFieldSpec.ParseSchema(template.FieldsSchemaJson, out var schemaError));
            if (!string.IsNullOrEmpty(schemaError))
                seed.Warnings.Add(schemaError);

            return seed;
        }

        /// <summary>
        /// يملأ التمثيل والهاتف والعنوان والبريد من بيانات الحساب مع الحفاظ على أي قيمة يكون المستخدم كتبها.
        /// </summary>
        public void ApplyPartyDefaults(ContractHeader h)
        {
            // Does nothing for a null header, a missing party, or an account whose defaults the
            // repository cannot load.
            if (h == null || h.PartyAccountID <= 0) return;
            if (!_repo.TryLoadPartyDefaults(h.PartyAccountID,
                    out var accountName, out var defaultRep, out var defaultPhone, out var defaultAddress, out var defaultEmail))
                return;

            // Only blank fields are filled, so anything the user typed wins. The title is built
            // from the account name only when the title is blank and a name was found.
            if (string.IsNullOrWhiteSpace(h.PartyRepresentative)) h.PartyRepresentative = defaultRep;
            if (string.IsNullOrWhiteSpace(h.PartyPhone)) h.PartyPhone = defaultPhone;
            if (string.IsNullOrWhiteSpace(h.PartyAddress)) h.PartyAddress = defaultAddress;
            if (string.IsNullOrWhiteSpace(h.PartyEmail)) h.PartyEmail = defaultEmail;
            if (string.IsNullOrWhiteSpace(h.Title) && !string.IsNullOrWhiteSpace(accountName))
                h.Title = "عقد " + accountName;
        }

        /// <summary>مدينة افتراضية من الإعدادات لمؤلف النص وتقرير العقد.</summary>
        public static string DefaultCity()
        {
            // Reads the city setting on every call and returns an empty string when it is unset.
            return MelroliaSettingsService.GetString(SettingOfficeCity, string.Empty);
        }

        #endregion

        #region تحميل ومتابعة

        /// <summary>يحمّل عقداً كاملاً = الرأس + البنود + الأقساط + التعديلات + نصه الحالي.</summary>
        public ContractDocument? Load(int contractId)
        {
            // The header is read without a lock; a missing contract returns null rather than an
            // empty document.
            var header = _repo.GetHeader(contractId, false);
            if (header == null) return null;
            // Lines, milestones, amendments, approved amendment lines, current text and template
            // come from separate repository calls outside any transaction here. Custom values are
            // parsed from the header JSON.
            return new ContractDocument
            {
                Header = header,
                PartyName = _repo.GetAccountName(header.PartyAccountID),
                Lines = _repo.GetLines(contractId, null, true),
                Milestones = _repo.GetMilestones(contractId, true, true),
                Amendments = _repo.GetAmendments(contractId, false),
                ApprovedAmendmentLines = _repo.GetApprovedAmendmentLines(contractId),
                CurrentText = _repo.GetCurrentText(contractId, null),
                Template = header.TemplateID.HasValue ? _repo.GetTemplate(header.TemplateID.Value) : null,
                CustomFieldValues = ContractCustomFieldSpec.ParseValues(header.CustomFieldsJson)
            };
        }

        /// <summary>
        /// Register list and stats pass the optional filter straight to the repository.
        /// </summary>
        public List<ContractRegisterRow> QueryRegister(ContractRegisterFilter? filter)
        {
            return _repo.QueryRegister(filter);
        }

        public ContractRegisterStats GetRegisterStats(ContractRegisterFilter? filter)
        {
            return _repo.GetRegisterStats(filter);
        }

        /// <summary>الإجراءات المتاحة للحالة مع صلاحيتها الحالية.</summary>
        public List<ContractAction> AvailableActions(ContractStatus status)
        {
            // Starts from the actions the status allows and keeps only those whose required
            // permission key and action the current user holds.
            var result = new List<ContractAction>();
            foreach (var a in ContractStatusRules.AllowedActions(status))
            {
                ContractStatusRules.RequiredPermission(a, out var key, out var perm);
                if (PermissionService.Has(key, perm)) result.Add(a);
            }
            return result;
        }

        #endregion

        #region حفظ المسودة

        /// <summary>
        /// حفظ المسودة مع بنودها وأقساطها دفعة واحدة في معاملة:
        /// - العقد غير قابل للتعديل → تُحفظ الحقول الوصفية فقط (الملاحظات وبيانات الطرف والموقع والتواريخ).
        /// - غير ذلك → يُحدَّث الرأس وتُستبدل البنود والأقساط.
        /// </summary>
        public ContractOperationResult SaveDraft(ContractDocument doc, int userId)
        {
            // Checks run before any transaction opens: missing document, missing contract tables,
            // then add or edit permission chosen by whether ContractID is 0 or less, then
            // ValidateForSave.
            if (doc == null || doc.Header == null)
                return ContractOperationResult.Fail("لا يوجد عقد لحفظه.");
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);
            var h = doc.Header;
            bool isNew = h.ContractID <= 0;
            if (!PermissionService.Has(FrmContract, isNew ? PermAction.Add : PermAction.Edit))
                return ContractOperationResult.Fail(isNew ? "لا تملك صلاحية إضافة عقد." : "لا تملك صلاحية تعديل عقد.");

            // All validation problems are returned joined by new lines, carrying the existing
            // ContractID.
            var problems = ValidateForSave(doc);
            if (problems.Count > 0)
                return ContractOperationResult.Fail(string.Join(Environment.NewLine, problems), h.ContractID);

            var result = new ContractOperationResult();
            try
            {
                _db.InTransaction(delegate ()
                {
                    // An existing contract is re-read with forUpdate so that its stored status,
                    // numbering fields and RowVer take precedence over what the screen sent.
                    if (!isNew)
                    {
                        var current = _repo.GetHeader(h.ContractID, forUpdate: true)
                                      ?? throw new ContractRuleException("العقد لم يعد موجوداً.");
                        // When the stored status is not editable, only descriptive fields are
                        // written. Lines, milestones and value from the screen are ignored, yet
                        // the result still reports success with an explanatory message.
                        if (!ContractStatusRules.IsEditable(current.Status))
                        {
                            ApplyProtectedFields(current, h, userId);
                            result.Success = true;
                            result.ContractID = current.ContractID;
                            result.ContractNo = current.ContractNo;
                            result.Message = "العقد تعاقد/مفعّل: حُفظت الملاحظات والتذييلات وروابط المرجع فقط. للتعديل على البنود أو الأسعار يجب نشوء تعديل (بند زيادة).";
                            return;
                        }
                        // Status, numbering fields and RowVer are copied from the stored row so a
                        // save through this path cannot change them.
                        h.Status = current.Status;
                        h.ContractNo = current.ContractNo;
                        h.NumberScope = current.NumberScope;
                        h.ContractSeq = current.ContractSeq;
                        h.DraftCode = current.DraftCode;
                        h.RowVer = current.RowVer;
                    }

                    // The value is rounded to the currency's decimals before the base-currency
                    // value is refreshed with the header's VAT rate, so both stored values derive
                    // from the same rounded figure.
                    int decimals = _repo.GetCurrencyDecimals(h.CurrencyID);
                    NormalizeHeaderValue(h, doc.Lines, decimals);
                    ContractProjectSyncService.RefreshValueBC(h, ContractProjectSyncService.VatRateFor(h));

                    // CreatedBy is set only on insert. The lines and milestones below are written
                    // against h.ContractID, so they rely on InsertHeader having assigned it.
                    if (isNew)
                    {
                        h.CreatedBy = userId;
                        _repo.InsertHeader(h, userId);
                    }
                    else
                    {
                        _repo.UpdateHeader(h, userId);
                    }

                    // Lines and draft milestones are replaced as a whole, not merged. Milestone
                    // amounts are reallocated against the new value and planned dates suggested
                    // before writing, and doc.Milestones is swapped for the normalized list.
                    _repo.ReplaceLines(h.ContractID, null, doc.Lines);
                    var normalized = NormalizeMilestones(h, doc.Milestones, decimals);
                    ContractScheduleService.SuggestPlannedDates(h, normalized);
                    _repo.ReplaceDraftMilestones(h.ContractID, normalized);
                    doc.Milestones = normalized;

                    result.Success = true;
                    result.ContractID = h.ContractID;
                    result.ContractNo = h.ContractNo;
                    result.Message = (isNew ? "تم حفظ مسودة العقد " : "تم تحديث العقد ") + h.DisplayNo +
                                     " — القيمة " + ContractDisplay.Money(h.CurrentValue) + ".";
                });
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, h.ContractID);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, "حفظ عقد"), h.ContractID);
            }

            // Warnings are computed after the transaction from the document, which now holds the
            // normalized milestones; failures have already returned above.
            foreach (var warn in WarningsFor(doc))
                result.Warnings.Add(warn);
            return result;
        }

        /// <summary>
        /// عقد غير قابل للتعديل: تُنقل الحقول الوصفية فقط (الملاحظات والمرجع وبيانات الطرف والممثل والموقع وتواريخ التسليم والاستلام) ثم يُحدَّث الرأس.
        /// </summary>
        private void ApplyProtectedFields(ContractHeader current, ContractHeader incoming, int userId)
        {
            // Copies only notes, external reference, party and our contact data, site, and
            // handover and final acceptance dates onto the locked stored header; values, terms,
            // period and status stay as stored.
            current.Notes = incoming.Notes;
            current.ExternalRef = incoming.ExternalRef;
            current.PartyRepresentative = incoming.PartyRepresentative;
            current.PartyTitle = incoming.PartyTitle;
            current.PartyPhone = incoming.PartyPhone;
            current.PartyAddress = incoming.PartyAddress;
            current.PartyEmail = incoming.PartyEmail;
            current.OurRepresentative = incoming.OurRepresentative;
            current.OurTitle = incoming.OurTitle;
            current.SiteName = incoming.SiteName;
            current.SiteAddress = incoming.SiteAddress;
            current.HandoverDate = incoming.HandoverDate;
            current.FinalAcceptanceDate = incoming.FinalAcceptanceDate;
            _repo.UpdateHeader(current, userId);
        }

        /// <summary>
        /// Under unit pricing with at least one line, the value is the rounded sum of the lines;
        /// otherwise the user's value is kept but rounded. Example with 2 decimals: lines summing
        /// 1,250.005 give 1,250.01 under AwayFromZero. While Draft, OriginalValue follows
        /// CurrentValue.
        /// </summary>
        private static void NormalizeHeaderValue(ContractHeader header, IList<ContractLine>? lines, int decimals)
        {
            // التسعير بسعر الوحدة: القيمة = مجموع البنود. غير ذلك فالقيمة من المستخدم.
            if (header.PricingMode == ContractPricingMode.UnitPrice && lines != null && lines.Count > 0)
                header.CurrentValue = Math.Round(ContractRepository.SumLines(lines), decimals, MidpointRounding.AwayFromZero);
            else
                header.CurrentValue = Math.Round(header.CurrentValue, decimals, MidpointRounding.AwayFromZero);

            // العقد الجديد (لم يُعتمد): القيمة الأصلية = الحالية.
            if (header.Status == ContractStatus.Draft)
                header.OriginalValue = header.CurrentValue;
        }

        /// <summary>
        /// A null or empty schedule becomes one 100% handover milestone allocated over the current
        /// value.
        /// </summary>
        private static List<ContractMilestone> NormalizeMilestones(ContractHeader header, IList<ContractMilestone>? incoming, int decimals)
        {
            if (incoming == null || incoming.Count == 0)
            {
                return ContractScheduleService.AllocateByPercent(header.CurrentValue,
                    new List<ContractMilestoneSpec>
                    {
                        new ContractMilestoneSpec { Title = "تسليم العقد", Percent = 100m, TriggerType = ContractMilestoneTrigger.Handover }
                    },
                    decimals);
            }

            // المطلوب يُوزَّع حسب القيمة الحالية (مبالغ الأقساط تعاد حساباً وفق الزيادة/النقصان).
            var specs = new List<ContractMilestoneSpec>(incoming.Count);
            // Each row becomes a spec, and null rows are skipped. When a percent is set its amount
            // is dropped, so the percent drives the amount. Example: 30% of a value of 10,000
            // allocates 3,000 even if the row still carried 2,500 from an older value.
            foreach (var m in incoming)
            {
                if (m == null) continue;
                specs.Add(new ContractMilestoneSpec
                {
                    Title = m.Title,
                    Percent = m.Percent,
                    Amount = m.Percent.HasValue ? (decimal?)null : m.Amount,
                    TriggerType = m.TriggerType,
                    DueAfterDays = m.DueAfterDays,
                    PlannedDate = m.PlannedDate,
                    IsAdvance = m.IsAdvance
                });
            }
            var allocated = ContractScheduleService.AllocateByPercent(header.CurrentValue, specs, decimals);

            // نحفظ حالة السطر الأصلية (مستحق أو مخطط) بعد التخصيص لأن الخدمة تبدأ من مخطط.
            for (int i = 0; i < allocated.Count && i < incoming.Count; i++)
            {
                if (incoming[i] == null) continue;
                // Statuses are copied back by position: Due stays Due and every other incoming
                // status, including one past Due, is reset to Planned. AchievedDate is carried
                // over, and copying stops at the shorter list.
                allocated[i].Status = incoming[i].Status == ContractMilestoneStatus.Due
                    ? ContractMilestoneStatus.Due
                    : ContractMilestoneStatus.Planned;
                allocated[i].AchievedDate = incoming[i].AchievedDate;
            }
            return allocated;
        }

        /// <summary>
        /// Returns an empty list for a missing header. It warns only when the advance percent is
        /// above zero and no milestone is flagged as an advance.
        /// </summary>
        private static List<string> WarningsFor(ContractDocument doc)
        {
            var warnings = new List<string>();
            if (doc == null || doc.Header == null) return warnings;
            // نسبة دفعة مقدمة بلا قسط «مقدّم» في الجدول: تنبيه فقط لا يمنع الحفظ.
            var header = doc.Header;
            var hasAdvanceMilestone = false;
            foreach (var id in doc.Milestones)
                if (id.IsAdvance) { hasAdvanceMilestone = true; break; }
            if (header.AdvancePercent.HasValue && header.AdvancePercent.Value > 0 && !hasAdvanceMilestone)
                warnings.Add("نسبة الدفعة المقدمة " + ContractDisplay.Money(header.AdvancePercent.Value)
                             + "٪ من القيمة لكن لا يوجد قسط «مقدّم» في الجدول: زر «تحصيل مقدم» يستخدم قسط المقدّم المستحق لا النسبة، فستبقى الدفعة المقدمة غير مصدرة (تظهر زاوية «مطلوبة لم تُصدر» في لوحة المتابعة). استعمل إضافة مقدمة بجدول مقترح، ثم نسبة الجدول «مخطط» تُعبّأ تلقائياً.");
            return warnings;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so the user sees them together.
        /// An empty list means the draft may be saved, and ValidateForApproval builds on this list.
        /// </summary>
        public List<string> ValidateForSave(ContractDocument doc)
        {
            var errors = new List<string>();
            if (doc == null || doc.Header == null)
            {
                errors.Add("لا يوجد عقد.");
                return errors;
            }

            var h = doc.Header;
            if (string.IsNullOrWhiteSpace(h.Title))
                errors.Add("عنوان العقد مطلوب.");
            // أنشطة يولّدها النظام ولا تُستخدم في العقود.
            var activityKey = (h.ActivityCode ?? string.Empty).Trim().ToUpperInvariant();
            if (activityKey == ContractActivityCodes.ProjectNote
                || activityKey == ContractActivityCodes.TransferDoc
                || activityKey == ContractActivityCodes.GeneralWorkMaint
                || activityKey == ContractActivityCodes.PmSite)
                errors.Add("هذه الأنشطة مستقرة للنظام (مشروع داخلي/سند نقل/خدمات/صيانة موقع) ويولّدها النظام تلقائياً ولا تُستخدم في العقود.");
            // The postability check runs only when a party is chosen, so a missing party yields a
            // single message.
            if (h.PartyAccountID <= 0)
                errors.Add("اختر الطرف.");
            else if (!_repo.IsPostableAccount(h.PartyAccountID))
                errors.Add("حساب الطرف غير لوطني أو موقوف.");
            if (h.CurrencyID <= 0)
                errors.Add("اختر العملة.");
            if (h.ExchangeRate <= 0)
                errors.Add("سعر الصرف يجب أن يكون أكبر من الصفر.");
            // CurrentValue = 0 مقبول في المسودة: عقد بلا مبلغ مالي.
            if (h.CurrentValue < 0)
                errors.Add("قيمة العقد لا تكون سالبة (أدخل صفراً للعقود بلا مبلغ).");
            // Dates are compared by day only, and either date may be missing.
            if (h.StartDate.HasValue && h.EndDate.HasValue && h.EndDate.Value.Date < h.StartDate.Value.Date)
                errors.Add("تاريخ النهاية قبل تاريخ البداية.");
            // A center is checked only when one is given; null or zero means no link.
            if (h.CenterID.HasValue && h.CenterID.Value > 0 && !_repo.IsProjectCenter(h.CenterID.Value))
                errors.Add("مركز التكلفة المرتبط غير موجود أو موقوف.");
            if (h.PenaltyCapPercent.HasValue && h.PenaltyCapPercent.Value < 0)
                errors.Add("الحد الأقصى للغرامة لا يكون سالباً.");
            if (h.PenaltyPerDay.HasValue && h.PenaltyPerDay.Value < 0)
                errors.Add("غرامة التأخر لا تكون سالبة.");

            // Each percentage, when given, must lie in 0 to 100 inclusive; null means not set and
            // passes.
            AddPercentProblem(errors, h.AdvancePercent, "نسبة الدفعة المقدمة");
            AddPercentProblem(errors, h.AdvanceRecoveryPercent, "نسبة الاستقطاع");
            AddPercentProblem(errors, h.RetentionPercent, "نسبة التأمين المحتجز");
            AddPercentProblem(errors, h.MaintenanceProvisionPercent, "نسبة مصروف الصيانة المقدر");
            if (h.WarrantyMonths.HasValue && h.WarrantyMonths.Value < 0)
                errors.Add("مدة الضمان لا تكون سالبة.");

            if (doc.Lines != null)
            {
                // Line checks stop at the first bad line, so at most one line error is reported
                // per save. Null lines are skipped.
                foreach (var line in doc.Lines)
                {
                    if (line == null) continue;
                    if (string.IsNullOrWhiteSpace(line.Description))
                    {
                        errors.Add("البند " + line.LineNo.ToString(CultureInfo.InvariantCulture) + ": الوصف مطلوب.");
                        break;
                    }
                    // Headings may carry any quantity. A negative quantity on other lines passes
                    // only when the line has a ChangeType.
                    if (!line.IsHeading && line.Quantity < 0)
                    {
                        // الكمية السالبة مقبولة فقط لبنود التعديل.
                        if (line.ChangeType == null)
                        {
                            errors.Add("البند '" + line.Description + "': الكمية لا تكون سالبة.");
                            break;
                        }
                    }
                }
            }
            return errors;
        }

        /// <summary>تحقق الاعتماد: شروط الحفظ + القيمة والمركز والضمان والحقول المطلوبة وجدول الأقساط.</summary>
        public List<string> ValidateForApproval(ContractDocument doc)
        {
            // Starts from the save checks, so approval errors include every save error. A missing
            // document returns the save message alone.
            var errors = ValidateForSave(doc);
            if (doc == null || doc.Header == null) return errors;
            var h = doc.Header;

            // الصفر مسموح بالمسودة فقط.
            if (h.CurrentValue <= 0)
                errors.Add("قيمة العقد صفر: لا يعتمد عقد بلا قيمة عقديّة. العقد بلا مبلغ مالي (مذكرة تفاهم أو تعريف بالشركة) يُسجَّل كمسودة حتى تُدرج له شروط مالية عند التفعيل.");

            // The center requirement applies only to over-time recognition with the auto-create
            // setting on. Example: a purchase over-time contract without a center cannot be
            // auto-created, since WillAutoCreateProject needs Sale, so it gets the choose-a-center
            // error. A sale one instead gets any missing project prerequisites.
            bool autoCreateEnabled = MelroliaSettingsService.GetBool(SettingAutoCreateProject, true);
            if (h.RecognitionMode == ContractRecognitionMode.OverTime && autoCreateEnabled)
            {
                if (!h.CenterID.HasValue || h.CenterID.Value <= 0)
                {
                    if (WillAutoCreateProject(h))
                        errors.AddRange(CollectProjectCreationIssues(h));
                    else
                        errors.Add("اختر مركز تكلفة قبل اعتماد عقد الإنشاءات، أو فعِّل إنشاء المركز التلقائي (إعدادات العقود).");
                }
            }

            // A positive warranty needs a start trigger; zero or no months need none.
            if (h.WarrantyMonths.HasValue && h.WarrantyMonths.Value > 0 && !h.WarrantyStartTrigger.HasValue)
                errors.Add("اختر محفز بدء الضمان (تسليم/إنجاز نهائي) عند تحديد مدة ضمان.");

            // الحقول المطلوبة من مخطط القالب.
            if (doc.Template != null)
            {
                // Required template fields are checked against the parsed custom values. A field
                // counts as empty when it is absent or whitespace, and its label comes from
                // DisplayLabel with the field index; schema parse errors are discarded here.
                var fields = ContractCustomFieldSpec.ParseSchema(doc.Template.FieldsSchemaJson, out _);
                for (int fi = 0; fi < fields.Count; fi++)
                {
                    var field = fields[fi];
                    string? value = null;
                    if (!field.Required) continue;
                    if (doc.CustomFieldValues == null || !doc.CustomFieldValues.TryGetValue(field.Key, out value)
                        || string.IsNullOrWhiteSpace(value))
                    {
                        errors.Add("الحقل المطلوب '" + field.DisplayLabel(fi) + "' فارغ.");
                    }
                }
            }

            // The schedule is verified last against the current value, and its messages are
            // appended.
            errors.AddRange(ContractScheduleService.Verify(doc.Milestones, h.CurrentValue));
            return errors;
        }

        /// <summary>
        /// Example: 120 or -5 add an out-of-range message with the given title; 0, 100 and null
        /// pass.
        /// </summary>
        private static void AddPercentProblem(List<string> errors, decimal? value, string title)
        {
            if (!value.HasValue) return;
            if (value.Value < 0 || value.Value > 100)
                errors.Add(title + " خارج 0-100.");
        }

        #endregion

        #region الاعتماد والترقيم والمشروع التلقائي
        /// <summary>
        /// اعتماد مسودة: التحقق → الترقيم (تلقائي أو يدوي) → تثبيت القيمة الأصلية → إنشاء مشروع تلقائي عند الحاجة
        /// → تغيير الحالة → مزامنة المشروع → التدقيق. كل الخطوات في معاملة واحدة.
        /// </summary>
        public ContractOperationResult Approve(int contractId, int userId,
            string? manualNumber = null, decimal? estimatedCost = null)
        {
            // Permission is checked before the transaction. A manual number additionally needs
            // edit permission on the manual-numbering key.
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);
            if (!PermissionService.Has(FrmContract, PermAction.Approve))
                return ContractOperationResult.Fail("لا تملك صلاحية اعتماد العقود.");
            bool wantsManual = !string.IsNullOrWhiteSpace(manualNumber);
            if (wantsManual && !PermissionService.Has(ContractNumberingService.PermManualKey, PermAction.Edit))
                return ContractOperationResult.Fail("لا تملك صلاحية تخصيص رقم العقد يدوياً.");

            var result = new ContractOperationResult { ContractID = contractId };
            try
            {
                _db.InTransaction(delegate ()
                {
                    // Inside the transaction the header is re-read with forUpdate and must still
                    // be Draft; otherwise the refused-transition message is thrown.
                    ContractHeader h = _repo.GetHeader(contractId, forUpdate: true)
                                       ?? throw new ContractRuleException("العقد لم يعد موجوداً.");
                    if (h.Status != ContractStatus.Draft)
                        throw new ContractRuleException(
                            ContractStatusRules.DescribeRefusedTransition(h.Status, ContractStatus.Approved));

                    // The document is rebuilt from stored rows rather than taken from the screen,
                    // so approval validates what was saved.
                    var doc = new ContractDocument
                    {
                        Header = h,
                        Lines = _repo.GetLines(contractId, null, true),
                        Milestones = _repo.GetMilestones(contractId, true, true),
                        Template = h.TemplateID.HasValue ? _repo.GetTemplate(h.TemplateID.Value) : null,
                        CustomFieldValues = ContractCustomFieldSpec.ParseValues(h.CustomFieldsJson)
                    };
                    var problems = ValidateForApproval(doc);
                    if (problems.Count > 0)
                        throw new ContractRuleException("العقد لا تصح صيغته: " + Environment.NewLine +
                                                        string.Join(Environment.NewLine, problems));

                    // Computed before the center changes, because creating the project below sets
                    // CenterID and would make WillAutoCreateProject false.
                    bool autoCreate = WillAutoCreateProject(h);

                    // A negative estimate is refused even when none is required. When one is
                    // required, zero or missing is refused with wording that depends on whether a
                    // project will be created.
                    if (estimatedCost.HasValue && estimatedCost.Value < 0)
                        throw new ContractRuleException("التكلفة التقديرية لا تكون سالبة.");

                    if (RequiresEstimateAtApproval(h))
                    {
                        if (!estimatedCost.HasValue || estimatedCost.Value <= 0)
                            throw new ContractRuleException(autoCreate
                                ? "العقد بحاجة إلى التكلفة التقديرية قبل إنشاء مشروع جديد للعقد."
                                : "التقدير الأولي إجباري للمشروع قبل اعتماد عقود أنشطة الأداء (المشروع بلا تقدير أوّلي مسجّل، سلوك قياسي). إمّا أدخل التقدير (الزر يخزّنه على المشروع قبل الاعتماد)، أو اترك الحقل فارغاً واضبطه في إعدادات الترقيم من المرافق الإضافية — أو فعّل السقف أو الأسلوب المفتوح للطرف.");
                    }

                    // Numbering runs before project creation because the contract number goes into
                    // the center name and audit text. Automatic numbering uses the template's
                    // number activity code, or an empty one.
                    var numbering = new ContractNumberingService(_db);
                    string contractNo = wantsManual
                        ? numbering.AssignManual(h, manualNumber!)
                        : numbering.AssignNext(h, ResolveNumberingActivity(h));

                    // القيمة الأصلية تُثبت عند الاعتماد.
                    h.OriginalValue = h.CurrentValue;
                    // The base-currency value is refreshed with the VAT rate and both values are
                    // written. RowVer is bumped to follow that write.
                    ContractProjectSyncService.RefreshValueBC(h, ContractProjectSyncService.VatRateFor(h));
                    _repo.UpdateCurrentValue(h.ContractID, h.CurrentValue, h.CurrentValueBC, null, userId);
                    h.RowVer += 1;

                    // newCenterId stays 0 unless a project is created, and the later audit entries
                    // and message parts key off it.
                    int newCenterId = 0;
                    string? newCenterName = null;
                    if (autoCreate)
                    {
                        // The new center is stored on the contract straight away, so the status
                        // update and project sync below see the link.
                        newCenterId = CreateProjectForContract(h, contractNo, estimatedCost.GetValueOrDefault(), out newCenterName);
                        _repo.SetCenterId(h.ContractID, newCenterId, userId);
                        h.CenterID = newCenterId;
                        h.RowVer += 1;
                    }

                    // Approval stamps use local DateTime.Now before the status is written as
                    // Approved.
                    h.ApprovedBy = userId;
                    h.ApprovedAt = DateTime.Now;
                    _repo.UpdateStatus(h, ContractStatus.Approved, userId);

                    // Sync receives the estimate. Its warnings are forwarded, and its Applied flag
                    // decides whether journal wording appears in the audit and message.
                    var sync = _projectSync.Sync(h, null, userId, estimatedCost);
                    foreach (var warn in sync.Warnings)
                        result.Warnings.Add(warn);

                    // Up to three audit entries are written inside the transaction: the approval,
                    // project creation when a center was made, and manual numbering when a number
                    // was given.
                    Audit("اعتماد عقد", "contract", h.ContractID,
                        "اعتماد العقد " + contractNo + " — " + h.Title + " مع " +
                        (_repo.GetAccountName(h.PartyAccountID) ?? "—") +
                        " — القيمة الأصلية " + ContractDisplay.Money(h.CurrentValue) +
                        (wantsManual ? " — رقم يدوي." : ". ") +
                        (sync.Applied ? " — قيد الاعتماد في اليومية العامة: دائن " + ContractDisplay.Money(sync.ContractValueWritten) : string.Empty) +
                        (newCenterId > 0 ? " — تم إنشاء مشروع " + newCenterName + "." : string.Empty),
                        userId, h.CenterID);
                    if (newCenterId > 0)
                    {
                        Audit("إنشاء مشروع من عقد", "contract", h.ContractID,
                            "تم إنشاء مركز تكلفة " + newCenterName + " لعقد " + contractNo +
                            " — التكلفة التقديرية " + ContractDisplay.Money(estimatedCost.GetValueOrDefault()),
                            userId, newCenterId);
                    }
                    if (wantsManual)
                        Audit("تخصيص رقم", "contract", h.ContractID,
                            "رقم يدوي " + contractNo,
                            userId, h.CenterID);

                    result.Success = true;
                    result.ContractNo = contractNo;
                    result.CenterID = h.CenterID ?? 0;
                    result.Message = "تم اعتماد العقد برقم " + contractNo + " وقيمته " + ContractDisplay.Money(h.CurrentValue) + "." +
                                     (newCenterId > 0 ? " تم إنشاء مشروع " + newCenterName + "." : string.Empty) +
                                     (sync.Applied ? " " + sync.Message : string.Empty);
                    // The credit check runs last and only adds a warning; a read failure there is
                    // logged and does not fail the approval.
                    WarnIfCreditLimitExceeded(h, result);
                });
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, contractId);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, "اعتماد عقد"), contractId);
            }

            return result;
        }

        /// <summary>نشاط الترقيم من قالب العقد إن حُدِّد، وإلا فارغ.</summary>
        private string ResolveNumberingActivity(ContractHeader header)
        {
            // No template, or a template that no longer loads, gives an empty activity code;
            // otherwise its number activity code is trimmed, with null read as empty.
            if (!header.TemplateID.HasValue || header.TemplateID.Value <= 0) return string.Empty;
            var template = _repo.GetTemplate(header.TemplateID.Value);
            if (template != null)
                return (template.NumberActivityCode ?? string.Empty).Trim();
            return string.Empty;
        }

        /// <summary>تنبيه عند تجاوز قيمة عقد البيع حدّ الائتمان المسجّل للطرف؛ لا يمنع الاعتماد.</summary>
        private void WarnIfCreditLimitExceeded(ContractHeader header, ContractOperationResult result)
        {
            // Only sale contracts with a party are checked. A NULL limit reads as 0, and 0 means
            // no check. Example: a limit of 50,000 with a base-currency value of 60,000 warns,
            // while exactly 50,000 does not, since the test is strictly greater.
            if (header.Direction != ContractDirection.Sale || header.PartyAccountID <= 0) return;
            try
            {
                var scalar = _db.ExecuteScalar("SELECT IFNULL(CreditLimit,0) FROM transactions.accounts WHERE AccountID = @ID",
                    new MySqlParameter("@ID", MySqlDbType.Int32) { Value = header.PartyAccountID });
                if (scalar == null || scalar == DBNull.Value) return;
                decimal limit = Convert.ToDecimal(scalar, CultureInfo.InvariantCulture);
                if (limit > 0m && header.CurrentValueBC > limit)
                    result.Warnings.Add("قيمة العقد " + ContractDisplay.Money(header.CurrentValueBC) +
                                        " تتجاوز حد ائتمان الطرف " + ContractDisplay.Money(limit) + ".");
            }
            catch (MySqlException ex)
            {
                // Database errors are logged at warning severity and swallowed, so approval
                // continues.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, "فحص حد ائتمان الطرف", null,
                    "المحرك الموحد لحجز المستندات", "تعذر قراءة حد ائتمان الطرف عند اعتماد العقد.",
                    null, null, null, MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// ينشئ مركز تكلفة وبروفايل مشروع للعقد عند الاعتماد (داخل المعاملة الجارية).
        /// </summary>
        private int CreateProjectForContract(ContractHeader h, string contractNo, decimal estimate, out string projectName)
        {
            // Calls RequireAmbientTransaction first, as this runs only inside Approve's
            // transaction together with the approval writes.
            _repo.RequireAmbientTransaction("إنشاء مشروع للعقد");
            var info = new CostCenter { CenterType = "مركز تكلفة", IsActive = true, xClsDb = _db };
            string waitingBase = BuildCenterName(h.Title, contractNo);
            info.CenterName = waitingBase;
            // Duplicate names get a numeric suffix starting at 2. Example: 'Tower - C-12', then
            // 'Tower - C-12 (2)', up to '(50)'. The loop stops trying further names after 50.
            int suffix = 1;
            while (info.IsDuplicateForInsert() && suffix < 50)
            {
                suffix++;
                info.CenterName = waitingBase + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            }
            try
            {
                // A failed save or a non-positive CenterID becomes a rule exception, which Approve
                // returns as a failed result.
                if (!info.Save() || info.CenterID <= 0)
                    throw new ContractRuleException("تعذر إنشاء مركز التكلفة للعقد " + h.DisplayNo + ".");
                // The profile takes the base-currency value, period, financial percentages and
                // site from the header. The revenue method comes from pricing mode and estimate,
                // and the status starts as in progress.
                var p = new ProjectProfileService.ProjectProfileData
                {
                    CenterID = info.CenterID,
                    ContractID = h.ContractID,
                    CustomerAccountID = h.PartyAccountID > 0 ? h.PartyAccountID : (int?)null,
                    ContractNo = contractNo,
                    ContractValue = h.CurrentValueBC,
                    StartDate = h.StartDate,
                    EndDate = h.EndDate,
                    EstimatedTotalCost = estimate,
                    RevenueMethod = ProjectProfileService.DefaultRevenueMethodFor((byte)h.PricingMode, estimate),
                    PricingMode = (byte)h.PricingMode,
                    CostPlusPercent = h.CostPlusPercent,
                    RetentionPercent = h.RetentionPercent,
                    AdvancePercent = h.AdvancePercent,
                    AdvanceRecoveryPercent = h.AdvanceRecoveryPercent,
                    WarrantyMonths = h.WarrantyMonths,
                    MaintenanceProvisionPercent = h.MaintenanceProvisionPercent,
                    ProjectStatus = ProjectProfileService.StatusInProgress,
                    Location = h.SiteName,
                    Notes = "أنشئ تلقائياً عند اعتماد العقد " + contractNo
                };
                // A non-positive return from EnsureProjectProfileState is treated as failure.
                if (new ProjectProfileService(_db).EnsureProjectProfileState(info.CenterID, "مركز تكلفة", info.CenterCode, info.CenterName, true, p) <= 0)
                    throw new ContractRuleException("تعذر إنشاء بروفايل المشروع للعقد.");
            }
            catch (InvalidOperationException ex) when (!(ex is ContractRuleException))
            {
                // InvalidOperationException from center or profile creation is rewrapped so
                // Approve reports it as a rule failure. The filter keeps ContractRuleException
                // from being wrapped twice.
                throw new ContractRuleException("مركز التكلفة تم في مكانه لكن إنشاء البروفايل فشل: " + ex.Message);
            }
            projectName = info.CenterName;
            return info.CenterID;
        }
        #endregion

        #region الربط بمشروع قائم

        /// <summary>ربط عقد معتمد أو قيد التنفيذ بلا مركز بمشروع قائم، ثم مزامنة قيد الاعتماد.</summary>
        public ContractOperationResult LinkProject(int contractId, int centerId, int userId)
        {
            // Needs approve permission and a positive center ID before any database work.
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);
            if (!PermissionService.Has(FrmContract, PermAction.Approve))
                return ContractOperationResult.Fail("لا تملك صلاحية ربط العقود بالمشاريع.");
            if (centerId <= 0)
                return ContractOperationResult.Fail("لم يُحدد مركز التكلفة.", contractId);

            var result = new ContractOperationResult { ContractID = contractId, CenterID = centerId };
            try
            {
                _db.InTransaction(delegate ()
                {
                    ContractHeader h = _repo.GetHeader(contractId, forUpdate: true)
                                       ?? throw new ContractRuleException("العقد لم يعد موجوداً.");
                    // Only Approved or InProgress contracts without a center can be linked. An
                    // existing link is named by project display name, or by raw ID when no name is
                    // found.
                    if (h.Status != ContractStatus.Approved && h.Status != ContractStatus.InProgress)
                        throw new ContractRuleException("لا يُربط عقد " + ContractDisplay.StatusName(h.Status) + " (للمعتمد قيد الإنجاز).");
                    if (h.CenterID.HasValue && h.CenterID.Value > 0)
                        throw new ContractRuleException("العقد مرتبط بمشروع فعلاً: " + (GetProjectDisplayName(h.CenterID.Value) ?? h.CenterID.Value.ToString(CultureInfo.InvariantCulture)) + ".");
                    if (!_repo.IsProjectCenter(centerId))
                        throw new ContractRuleException("مركز التكلفة المختار غير موجود.");
                    string projectName = GetProjectDisplayName(centerId) ?? centerId.ToString(CultureInfo.InvariantCulture);
                    // عقد البيع: علاقة واحد-لواحد مع المشروع، والمشروع يحتاج بروفايلاً.
                    if (h.Direction == ContractDirection.Sale)
                    {
                        // A sale contract refuses a project already bound to another contract, and
                        // a project without a profile; other directions skip both checks.
                        var boundTo = _repo.GetProjectLinkedContractId(centerId, h.ContractID);
                        if (boundTo > 0)
                        {
                            var other = _repo.GetHeader(boundTo, forUpdate: false);
                            throw new ContractRuleException("المشروع " + projectName + " مرتبط بالعقد المبدئي " +
                                (other != null ? other.DisplayNo : boundTo.ToString(CultureInfo.InvariantCulture)) + " — علاقة واحد-لواحد لا تقبل ربط عقدين به.");
                        }
                        if (!_repo.ProjectProfileExists(centerId))
                            throw new ContractRuleException("المشروع " + projectName + " بلا بروفايل: حدّد مركز تكلفة مسجّل (الإنشاء من العقد يسجّل البروفايل تلقائياً).");
                    }

                    // The center is written and RowVer bumped to follow that write, then Sync runs
                    // with no estimate.
                    _repo.SetCenterId(h.ContractID, centerId, userId);
                    h.CenterID = centerId;
                    h.RowVer += 1;

                    var sync = _projectSync.Sync(h, null, userId, null);
                    foreach (var warn in sync.Warnings)
                        result.Warnings.Add(warn);

                    // The audit is tied to the linked center, and the journal amount appears only
                    // when Sync applied.
                    Audit("ربط عقد بمشروع", "contract", h.ContractID,
                        "ربط العقد " + h.DisplayNo + " — " + h.Title + " بالمشروع " + projectName + "." +
                        (sync.Applied ? " — قيد الاعتماد في اليومية العامة: دائن " + ContractDisplay.Money(sync.ContractValueWritten) : string.Empty),
                        userId, centerId);

                    result.Success = true;
                    result.ContractNo = h.ContractNo;
                    result.Message = "تم ربط العقد " + h.DisplayNo + " بالمشروع " + projectName + "." +
                                     (sync.Applied ? " " + sync.Message : string.Empty);
                });
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, contractId);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, "ربط عقد بمشروع"), contractId);
            }

            return result;
        }

        /// <summary>
        /// Suspend and resume both delegate to ChangeLinkedProjectStatus, differing only in target
        /// status and wording.
        /// </summary>
        public ContractOperationResult SuspendLinkedProject(int contractId, int userId)
        {
            return ChangeLinkedProjectStatus(contractId, ProjectProfileService.StatusSuspended, userId, "تعليق مشروع عقد", "تعليق المشروع");
        }

        public ContractOperationResult ResumeLinkedProject(int contractId, int userId)
        {
            return ChangeLinkedProjectStatus(contractId, ProjectProfileService.StatusInProgress, userId, "استئناف مشروع عقد", "استئناف المشروع");
        }

        /// <summary>
        /// Permission comes from the Suspend action for both suspending and resuming.
        /// </summary>
        private ContractOperationResult ChangeLinkedProjectStatus(int contractId, string status, int userId, string auditAction, string verb)
        {
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);

            ContractStatusRules.RequiredPermission(ContractAction.Suspend, out var key, out var perm);
            if (!PermissionService.Has(key, perm))
                return ContractOperationResult.Fail("لا تملك صلاحية " + verb + " على مشاريع العقود.");

            var result = new ContractOperationResult { ContractID = contractId };
            try
            {
                _db.InTransaction(delegate ()
                {
                    // The contract header is read without a lock, because the change lands on the
                    // project profile and not on the contract.
                    ContractHeader h = _repo.GetHeader(contractId, forUpdate: false)
                                       ?? throw new ContractRuleException("العقد لم يعد موجوداً.");
                    if (!h.CenterID.HasValue || h.CenterID.Value <= 0)
                        throw new ContractRuleException("العقد " + h.DisplayNo + " غير مرتبط بمشروع.");
                    // A null name means the project has no complete profile or its center row is
                    // gone, and is reported as a rule error.
                    string? projectName = SetLinkedProjectStatus(h.CenterID.Value, status, userId, "من العقد " + h.DisplayNo);
                    if (projectName == null)
                        throw new ContractRuleException("المشروع المرتبط بلا بروفايل مشروع مكتمل.");
                    result.CenterID = h.CenterID.Value;
                    Audit(auditAction, "contract", h.ContractID,
                        verb + ": " + projectName + " — العقد " + h.DisplayNo + " — " + ContractDisplay.StatusName(h.Status),
                        userId, h.CenterID);
                    result.Success = true;
                    result.ContractNo = h.ContractNo;
                    result.Message = status == ProjectProfileService.StatusSuspended
                        ? "تم تعليق المشروع " + projectName + "."
                        : "تم استئناف المشروع " + projectName + ".";
                });
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, contractId);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, verb), contractId);
            }
            return result;
        }

        /// <summary>يغيّر حالة المشروع المرتبط ويسجل التغيير؛ يعيد اسم المشروع أو null إذا لم يكن له بروفايل مكتمل.</summary>
        private string? SetLinkedProjectStatus(int centerId, string status, int userId, string reason)
        {
            // A profile counts as complete only with a positive WIP account; otherwise null is
            // returned. A closed project throws rather than returning null.
            var svc = new ProjectProfileService(_db);
            var profile = svc.LoadProjectProfile(centerId);
            if (profile == null || profile.WipAccountID <= 0) return null;
            string projectName = GetProjectDisplayName(centerId) ?? centerId.ToString(CultureInfo.InvariantCulture);
            string oldStatus = ProjectProfileService.NormalizeProjectStatus(profile.ProjectStatus);
            if (string.Equals(oldStatus, ProjectProfileService.StatusClosed, StringComparison.OrdinalIgnoreCase))
                throw new ContractRuleException("المشروع " + projectName + " مغلق ولا تتغير حالته.");
            // Center code and name are re-read so EnsureProjectProfileState rewrites the profile
            // with current identifiers. The change is then logged with old and new status.
            var dt = _db.GetData(CenterLookupSql, new MySqlParameter("@ID", MySqlDbType.Int32) { Value = centerId });
            if (dt.Rows.Count == 0) return null;
            profile.ProjectStatus = status;
            try
            {
                svc.EnsureProjectProfileState(centerId, "مركز تكلفة",
                    Convert.ToString(dt.Rows[0]["CenterCode"] ?? string.Empty),
                    Convert.ToString(dt.Rows[0]["CenterName"] ?? string.Empty), false, profile);
                ProjectStatusLogService.LogRunningStatusChange(_db, centerId, oldStatus, status, reason, userId);
            }
            catch (InvalidOperationException ex) when (!(ex is ContractRuleException))
            {
                // Profile errors surface as rule exceptions, so the calling transaction method
                // returns a failed result.
                throw new ContractRuleException("تعذر تغيير حالة المشروع " + projectName + ": " + ex.Message);
            }
            return projectName;
        }

        /// <summary>يعلّق المشروع المرتبط عند فسخ العقد ما لم يكن مغلقاً.</summary>
        private string? SuspendProjectForTermination(int centerId, int userId, string contractNo)
        {
            // Repeats the completeness and closed checks so a closed or incomplete project returns
            // null instead of throwing, letting termination go ahead.
            var svc = new ProjectProfileService(_db);
            var profile = svc.LoadProjectProfile(centerId);
            if (profile == null || profile.WipAccountID <= 0) return null;
            if (string.Equals(ProjectProfileService.NormalizeProjectStatus(profile.ProjectStatus), ProjectProfileService.StatusClosed, StringComparison.OrdinalIgnoreCase))
                return null;
            return SetLinkedProjectStatus(centerId, ProjectProfileService.StatusSuspended, userId, "فسخ العقد " + contractNo);
        }
        #endregion
        #region الإجراءات بعد الاعتماد

        /// <summary>
        /// StartExecution and Resume both target InProgress; ContractStatusRules.CanTransition
        /// inside Transition decides which current statuses are accepted.
        /// </summary>
        public ContractOperationResult StartExecution(int contractId, int userId)
        {
            return Transition(contractId, ContractStatus.InProgress, userId, ContractAction.StartExecution);
        }

        /// <summary>
        /// تعليق التنفيذ: يُسجَّل السبب في ملاحظات العقد.
        /// </summary>
        public ContractOperationResult Suspend(int contractId, string? reason, int userId)
        {
            // A reason is required. It is appended to the notes with today's date and trimmed, and
            // Append caps the notes at 1000 characters.
            return Transition(contractId, ContractStatus.Suspended, userId, ContractAction.Suspend,
                beforeWrite: delegate(ContractHeader h)
                {
                    if (string.IsNullOrWhiteSpace(reason))
                        throw new ContractRuleException("اكتب سبب التعليق.");
                    h.Notes = Append(h.Notes, "[تعليق " + ContractDisplay.Date(DateTime.Today) + "] " + reason!.Trim());
                });
        }

        public ContractOperationResult Resume(int contractId, int userId)
        {
            return Transition(contractId, ContractStatus.InProgress, userId, ContractAction.Resume);
        }

        /// <summary>تسليم العقد بتاريخ التسليم؛ تاريخ المستقبل مرفوض، وتُنبَّه غرامة التأخر إن وُجدت.</summary>
        public ContractOperationResult Deliver(int contractId, DateTime handoverDate, int userId)
        {
            // Warnings are gathered in a list captured by the delegate and copied into the result
            // after Transition returns, since the delegate cannot reach the result.
            var extra = new List<string>();
            var result = Transition(contractId, ContractStatus.Completed, userId, ContractAction.Deliver,
                beforeWrite: delegate(ContractHeader h)
                {
                    // The handover must fall between the contract date and today. Penalty and
                    // overdue days are computed from the given date before HandoverDate is set,
                    // and a positive penalty only adds a warning.
                    if (handoverDate.Date > DateTime.Today)
                        throw new ContractRuleException("تاريخ التسليم لا يكون في المستقبل.");
                    if (handoverDate.Date < h.ContractDate.Date)
                        throw new ContractRuleException("تاريخ التسليم قبل تاريخ العقد.");
                    decimal penalty = ContractStatusRules.PenaltyAccrued(h, handoverDate, 0);
                    int overdue = ContractStatusRules.DaysOverdue(h, handoverDate);
                    h.HandoverDate = handoverDate.Date;
                    if (penalty > 0m)
                    {
                        extra.Add("تأخر التسليم " + overdue.ToString(CultureInfo.InvariantCulture)
                                  + " يوم — غرامة التأخر المستحقة " + ContractDisplay.Money(penalty) + ".");
                    }
                });
            foreach (var note in extra)
                result.Warnings.Add(note);
            return result;
        }

        /// <summary>تسجيل الاستلام النهائي لعقد مُسلَّم وبدء احتساب الضمان.</summary>
        public ContractOperationResult RecordFinalAcceptance(int contractId, DateTime acceptanceDate, int userId)
        {
            // Uses its own transaction instead of Transition because the status stays Completed.
            // UpdateStatus is called with the same status to persist FinalAcceptanceDate.
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);
            if (!PermissionService.Has(FrmContract, PermAction.Approve))
                return ContractOperationResult.Fail("لا تملك صلاحية متابعة العقود.");
            try
            {
                var result = new ContractOperationResult { ContractID = contractId };
                _db.InTransaction(delegate ()
                {
                    ContractHeader h = _repo.GetHeader(contractId, forUpdate: true)
                                       ?? throw new ContractRuleException("العقد غير موجود.");
                    if (h.Status != ContractStatus.Completed)
                        throw new ContractRuleException("الاستلام النهائي يتلو التنفيذ: العقد في حالة " + ContractDisplay.StatusName(h.Status) + ".");
                    // Acceptance may not precede handover; with no handover date recorded, any
                    // date is accepted.
                    if (h.HandoverDate.HasValue && acceptanceDate.Date < h.HandoverDate.Value.Date)
                        throw new ContractRuleException("تاريخ الاستلام النهائي قبل تاريخ التسليم.");
                    h.FinalAcceptanceDate = acceptanceDate.Date;
                    _repo.UpdateStatus(h, ContractStatus.Completed, userId);

                    result.Success = true;
                    result.ContractNo = h.ContractNo;
                    result.Message = "تم تسجيل الاستلام النهائي بتاريخ " + ContractDisplay.Date(acceptanceDate) + ".";
                    // Warranty end is computed from the updated header and shown as a warning only
                    // when known.
                    var warrantyEnd = ContractStatusRules.WarrantyEnd(h);
                    if (warrantyEnd.HasValue)
                        result.Warnings.Add("تنتهي فترة الضمان بتاريخ " + ContractDisplay.Date(warrantyEnd) + ".");
                });
                return result;
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, contractId);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, "تسجيل الاستلام النهائي"), contractId);
            }
        }

        /// <summary>إقفال العقد: لا أقساط مفتوحة بمبالغ، وانقضاء الضمان ما لم يُطلب التجاوز.</summary>
        public ContractOperationResult Close(int contractId, int userId, bool forceDespiteWarranty = false)
        {
            // Milestones are re-read inside the transaction. Any open milestone with an amount
            // left to bill blocks closing, listed by sequence, title and amount. The warranty must
            // also have ended by today unless forced.
            return Transition(contractId, ContractStatus.Closed, userId, ContractAction.Close,
                beforeWrite: delegate(ContractHeader h)
                {
                    var pending = new List<string>();
                    foreach (var mi in _repo.GetMilestones(contractId, true, true))
                        if (mi.IsOpen && mi.AmountToBill > 0m)
                            pending.Add(mi.SeqNo.ToString(CultureInfo.InvariantCulture) + " — " + mi.Title + " (" + ContractDisplay.Money(mi.AmountToBill) + ")");
                    if (pending.Count > 0)
                        throw new ContractRuleException("القسط/الدفعة التالية لم تُصرف: " + string.Join("، ", pending) + " — صرّف المستحق أو استقطّعه أو انقله قبل الإقفال.");

                    if (!forceDespiteWarranty && !ContractStatusRules.IsWarrantyOver(h, DateTime.Today))
                        throw new ContractRuleException("فترة الضمان لم تنتهِ (تنتهي " + ContractDisplay.Date(ContractStatusRules.WarrantyEnd(h)) + ").");
                },
                auditAction: "إقفال عقد", auditVerb: "إقفال العقد");
        }
        #endregion
        #region الفسخ والإلغاء وحذف المسودة وتجديد العقد
        /// <summary>فسخ عقد مع التاريخ والسبب: يُعلَّق المشروع المرتبط ويُفك ربطه بالعقد.</summary>
        public ContractOperationResult Terminate(int contractId, DateTime terminationDate, string? reason, int userId)
        {
            // Requires a reason and a date not before the contract date. A linked project is
            // suspended unless it is closed or incomplete, then project sync unlinks the contract.
            // The fixed warning and suspension note are added only on success.
            var extra = new List<string>();
            var result = Transition(contractId, ContractStatus.Terminated, userId, ContractAction.Terminate,
                beforeWrite: delegate(ContractHeader h)
                {
                    if (string.IsNullOrWhiteSpace(reason))
                        throw new ContractRuleException("اكتب سبب الفسخ.");
                    if (terminationDate.Date < h.ContractDate.Date)
                        throw new ContractRuleException("تاريخ الفسخ قبل تاريخ العقد.");
                    h.TerminatedAt = terminationDate.Date;
                    h.TerminationReason = reason!.Trim();
                    if (h.CenterID.HasValue && h.CenterID.Value > 0)
                    {
                        string? suspended = SuspendProjectForTermination(h.CenterID.Value, userId, h.DisplayNo);
                        if (suspended != null)
                            extra.Add("المشروع " + suspended + " عُلّق بسبب فسخ العقد.");
                    }
                    _projectSync.Unlink(h.ContractID);
                },
                auditAction: "فسخ عقد", auditVerb: "فسخ العقد");
            if (result.Success)
            {
                result.Warnings.Add("المشروع المرتبط هو المسيطر والمنفّذ للعمليات.");
                foreach (var note in extra)
                    result.Warnings.Add(note);
            }
            return result;
        }

        /// <summary>إلغاء عقد مع تسجيل السبب في الملاحظات.</summary>
        public ContractOperationResult Cancel(int contractId, string? reason, int userId)
        {
            // The reason is optional; a dated cancel marker is appended to the notes even when the
            // reason is empty.
            return Transition(contractId, ContractStatus.Cancelled, userId, ContractAction.Cancel,
                beforeWrite: delegate(ContractHeader h)
                {
                    h.Notes = Append(h.Notes, "[إلغاء " + ContractDisplay.Date(DateTime.Today) + "] " + (reason ?? string.Empty).Trim());
                },
                auditAction: "إلغاء عقد", auditVerb: "إلغاء عقد مقترح");
        }

        /// <summary>حذف مسودة لم تُعتمد نهائياً مع تسجيل تدقيق.</summary>
        public ContractOperationResult DeleteDraft(int contractId, int userId)
        {
            // Only Draft contracts can be deleted, after a locked re-read. The label is captured
            // before the delete so the audit and message can still name the contract.
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);
            if (!PermissionService.Has(FrmContract, PermAction.Delete))
                return ContractOperationResult.Fail("لا تملك صلاحية حذف العقود.");

            try
            {
                var result = new ContractOperationResult { ContractID = contractId };
                _db.InTransaction(delegate ()
                {
                    ContractHeader h = _repo.GetHeader(contractId, forUpdate: true)
                                       ?? throw new ContractRuleException("العقد لم يعد موجوداً.");
                    if (h.Status != ContractStatus.Draft)
                        throw new ContractRuleException("لا يُحذف إلا العقد بحالة 'مسودة'. العقد الحالي بحالة " +
                                                        ContractDisplay.StatusName(h.Status) + " — استخدم الإلغاء.");
                    string label = h.DisplayNo + " — " + h.Title;
                    _repo.DeleteDraft(contractId);
                    Audit("حذف عقد", "contract", contractId,
                        "حذف مسودة " + label,
                        userId, h.CenterID);
                    result.Success = true;
                    result.Message = "تم حذف المسودة " + label + ".";
                });
                return result;
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, contractId);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, "حذف مسودة العقد"), contractId);
            }
        }

        /// <summary>
        /// تجديد عقد: مسودة جديدة بقيمة العقد الأصلي الحالية وبنوده مكررة وأقساطه مبنية من نسب الجدول القديم،
        /// بلا مشروع مرتبط.
        /// </summary>
        public ContractOperationResult CreateRenewal(int sourceContractId, DateTime newStart, DateTime newEnd, int userId)
        {
            // Checks add permission and that the new end is not before the new start; no save
            // validation runs on the renewal.
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);
            if (!PermissionService.Has(FrmContract, PermAction.Add))
                return ContractOperationResult.Fail("لا تملك صلاحية إضافة عقد.");
            if (newEnd.Date < newStart.Date)
                return ContractOperationResult.Fail("تاريخ نهاية الامتداد يسبق بدايته.");

            try
            {
                var result = new ContractOperationResult();
                _db.InTransaction(delegate ()
                {
                    // The source is read without a lock, and only its header, lines and milestones
                    // are carried over.
                    var src = _repo.GetHeader(sourceContractId, forUpdate: false)
                              ?? throw new ContractRuleException("العقد الأصلي لم يعد موجوداً.");
                    var srcLines = _repo.GetLines(sourceContractId, null, true);
                    var srcMilestones = _repo.GetMilestones(sourceContractId, true, true);
                    var newHeader = BlankDuplicateOf(src, newStart, newEnd);
                    newHeader.CreatedBy = userId;
                    _repo.InsertHeader(newHeader, userId);

                    // Each line is cloned with LineID reset to 0, the new ContractID and no
                    // amendment link, so they are stored as fresh rows of the renewal.
                    var clonedLines = new List<ContractLine>();
                    foreach (var l in srcLines)
                    {
                        var copy = l.Clone();
                        copy.LineID = 0;
                        copy.ContractID = newHeader.ContractID;
                        copy.AmendmentID = null;
                        clonedLines.Add(copy);
                    }
                    _repo.ReplaceLines(newHeader.ContractID, null, clonedLines);

                    int decimals = _repo.GetCurrencyDecimals(newHeader.CurrencyID);
                    // Milestones become specs from the old schedule relative to the old value,
                    // then are allocated over the new value. An empty result falls back to the
                    // single 100% handover milestone.
                    var specs = ContractScheduleService.SpecsFromExisting(srcMilestones, src.CurrentValue);
                    if (specs.Count == 0)
                    {
                        specs.Add(new ContractMilestoneSpec { Title = "تسليم العقد", Percent = 100m, TriggerType = ContractMilestoneTrigger.Handover });
                    }
                    var allocated = ContractScheduleService.AllocateByPercent(newHeader.CurrentValue, specs, decimals);
                    ContractScheduleService.SuggestPlannedDates(newHeader, allocated);
                    _repo.ReplaceDraftMilestones(newHeader.ContractID, allocated);

                    result.Success = true;
                    result.ContractID = newHeader.ContractID;
                    result.Message = "تم تجديد العقد " + src.DisplayNo + ": أُنشئت مسودة عقد جديد.";
                });
                return result;
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, "تجديد عقد"));
            }
        }
        /// <summary>
        /// رأس مسودة التجديد: ينسخ الطرف والقالب والشروط المالية والضمان والحقول المخصصة من العقد الأصلي
        /// بالفترة الجديدة، بلا مركز تكلفة.
        /// </summary>
        private static ContractHeader BlankDuplicateOf(ContractHeader source, DateTime newStart, DateTime newEnd)
        {
            // Copies party, template, pricing, financial terms, warranty and custom fields. It
            // leaves number, center, approval stamps and handover dates unset. ContractDate is
            // today, and the original value equals the source's current value.
            return new ContractHeader
            {
                Title = source.Title + " — امتداد",
                Direction = source.Direction,
                ActivityCode = source.ActivityCode,
                RecognitionMode = source.RecognitionMode,
                PricingMode = source.PricingMode,
                PartyAccountID = source.PartyAccountID,
                PartyRepresentative = source.PartyRepresentative,
                PartyTitle = source.PartyTitle,
                PartyPhone = source.PartyPhone,
                PartyAddress = source.PartyAddress,
                PartyEmail = source.PartyEmail,
                OurRepresentative = source.OurRepresentative,
                OurTitle = source.OurTitle,
                CenterID = null,
                RenewedFromContractID = source.ContractID,
                SiteName = source.SiteName,
                SiteAddress = source.SiteAddress,
                TemplateID = source.TemplateID,
                ContractDate = DateTime.Today,
                StartDate = newStart.Date,
                EndDate = newEnd.Date,
                CurrencyID = source.CurrencyID,
                ExchangeRate = source.ExchangeRate,
                ValueIncludesTax = source.ValueIncludesTax,
                OriginalValue = source.CurrentValue,
                CurrentValue = source.CurrentValue,
                CurrentValueBC = source.CurrentValueBC,
                AdvancePercent = source.AdvancePercent,
                AdvanceRecoveryPercent = source.AdvanceRecoveryPercent,
                RetentionPercent = source.RetentionPercent,
                RetentionRelease = source.RetentionRelease,
                PenaltyPerDay = source.PenaltyPerDay,
                PenaltyCapPercent = source.PenaltyCapPercent,
                WarrantyMonths = source.WarrantyMonths,
                WarrantyStartTrigger = source.WarrantyStartTrigger,
                MaintenanceProvisionPercent = source.MaintenanceProvisionPercent,
                CustomFieldsJson = source.CustomFieldsJson,
                Status = ContractStatus.Draft
            };
        }

        /// <summary>
        /// تنفيذ انتقال حالة في معاملة واحدة مع صلاحية الإجراء والتحقق من الانتقال والتدقيق.
        /// </summary>
        private ContractOperationResult Transition(int contractId, ContractStatus target, int userId,
            ContractAction action, Action<ContractHeader>? beforeWrite = null,
            string? auditAction = null, string? auditVerb = null)
        {
            // Shared path for status changes: permission from the action, then under a locked
            // re-read, CanTransition, the optional beforeWrite hook, UpdateStatus and an optional
            // audit. beforeWrite runs after the transition check and can refuse by throwing
            // ContractRuleException or adjust h before the write.
            if (!EnsureOperational(out var error))
                return ContractOperationResult.Fail(error);

            ContractStatusRules.RequiredPermission(action, out var key, out var perm);
            if (!PermissionService.Has(key, perm))
                return ContractOperationResult.Fail("لا تملك صلاحية " + ContractStatusRules.ActionName(action) + " على العقود.");

            var result = new ContractOperationResult { ContractID = contractId };
            try
            {
                _db.InTransaction(delegate ()
                {
                    ContractHeader h = _repo.GetHeader(contractId, forUpdate: true)
                                       ?? throw new ContractRuleException("العقد لم يعد موجوداً.");
                    if (!ContractStatusRules.CanTransition(h.Status, target))
                        throw new ContractRuleException(
                            ContractStatusRules.DescribeRefusedTransition(h.Status, target));
                    beforeWrite?.Invoke(h);
                    _repo.UpdateStatus(h, target, userId);
                    // No audit is written when auditAction is empty, as for StartExecution,
                    // Suspend, Resume and Deliver. TerminationReason is appended whenever the
                    // header carries one.
                    if (!string.IsNullOrEmpty(auditAction))
                        Audit(auditAction!, "contract", h.ContractID,
                            (auditVerb ?? ContractStatusRules.ActionName(action)) + ": " + h.DisplayNo + " — " + h.Title +
                            (h.TerminationReason != null ? " — السبب: " + h.TerminationReason : string.Empty),
                            userId, h.CenterID);

                    result.Success = true;
                    result.ContractNo = h.ContractNo;
                    // Every write operation calls this first, so a database without the contract
                    // tables fails with a message before any transaction.
                    result.Message = "العقد " + h.DisplayNo + ": الحالة الجديدة " + ContractDisplay.StatusName(target) + ".";
                });
            }
            catch (ContractRuleException ex)
            {
                return ContractOperationResult.Fail(ex.Message, contractId);
            }
            catch (MySqlException ex)
            {
                return ContractOperationResult.Fail(DescribeDbError(ex, ContractStatusRules.ActionName(action)), contractId);
            }

            return result;
        }

        private bool EnsureOperational(out string error)
        {
            if (!_repo.IsAvailable)
            {
                error = "طبقة العقود غير مثبتة (جداول العقود مفقودة) — حدّث قاعدة البيانات.";
                return false;
            }
            error = null!;
            return true;
        }

        private void Audit(string action, string source, int recordId, string details, int userId, int? centerId)
        {
            // When a transaction is active, the entry is written through its connection and
            // transaction so it is part of the same unit of work. Otherwise a service over _db is
            // used.
            var tx = _db.CurrentAmbientTransaction;
            var trail = tx != null && tx.Connection != null
                ? new AuditTrailService(tx.Connection, tx)
                : new AuditTrailService(_db);
            trail.Log(action, source, recordId.ToString(CultureInfo.InvariantCulture), details, userId, null, centerId);
        }

        /// <summary>
        /// تحويل خطأ قاعدة البيانات إلى رسالة عربية مفهومة مع رقم التتبع بالسجل: رسالة قاعدة البيانات
        /// الإنجليزية تبقى في سجل الأخطاء لا في نافذة المستخدم.
        /// </summary>
        internal static string DescribeDbError(MySqlException ex, string operation)
        {
            // Logs the raw exception first to get a trace ID, so the user message can point to the
            // log entry.
            string traceId = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database,
                "خطأ قاعدة البيانات أثناء: " + operation, null, "المحرك الموحد لحجز المستندات",
                "نفذت العملية: " + operation + ".",
                null, null, null, MelroliaErrorSeverity.Error);
            string reason;
            // MySQL error numbers: 1062 duplicate key, 1452 missing referenced row, 1451 row still
            // referenced, and 1205 lock wait timeout and 1213 deadlock share a retry message;
            // others show the number.
            switch (ex.Number)
            {
                case 1062: reason = "بند أو سجل مكرّر."; break;
                case 1452: reason = "مرجع (حساب/عقد/مركز تكلفة/عقد مرجع...) غير موجود. راجع الاختيارات ثم أعد المحاولة."; break;
                case 1451: reason = "السجل مرتبط بسجلات تحتاج إلى إزالتها أولاً."; break;
                case 1205:
                case 1213: reason = "تعارض مع عملية أخرى — أعد المحاولة بعد ثوانٍ."; break;
                default: reason = "خطأ قاعدة بيانات رقم " + ex.Number.ToString(CultureInfo.InvariantCulture) + "."; break;
            }
            return "تعذرت عملية " + operation + ": " + reason + " (رقم التتبع: " + traceId + ")";
        }

        private static string? Append(string? original, string addition)
        {
            // Blank additions leave the text unchanged. Otherwise trimmed texts are joined by a
            // line feed and the end is cut at 1000 characters. Example: 990 existing characters
            // plus a 20-character note make 1011, kept as the first 1000.
            if (string.IsNullOrWhiteSpace(addition)) return original;
            addition = addition.Trim();
            if (string.IsNullOrWhiteSpace(original)) return Trunc1000(addition);
            return Trunc1000(original!.Trim() + (char)10 + addition);
        }

        private static string? Trunc1000(string? s)
        {
            // Null and strings of up to 1000 characters pass through unchanged.
            if (s == null || s.Length <= 1000) return s;
            return s.Substring(0, 1000);
        }
        /// <summary>
        /// True only for a sale, over-time contract with no center and the auto-create setting on,
        /// read as true when unset; static so screens can ask without an instance.
        /// </summary>
        public static bool WillAutoCreateProject(ContractHeader? h)
        {
            if (h == null) return false;
            if (h.Direction != ContractDirection.Sale) return false;
            if (h.RecognitionMode != ContractRecognitionMode.OverTime) return false;
            if (h.CenterID.HasValue && h.CenterID.Value > 0) return false;
            return MelroliaSettingsService.GetBool(SettingAutoCreateProject, true);
        }

        /// <summary>يطابق <see cref="Approve"/>: تقدير المشروع شرط قبل الاعتماد عندما ينشئ المشروع التلقائي بالعقد أو حين المركز مرتبط بلا تقدير.</summary>
        public bool RequiresEstimateAtApproval(ContractHeader? h)
        {
            // Applies to sale, over-time contracts only. Auto-creation always needs an estimate.
            // With an existing center, it is needed only when the stored estimate is zero or
            // missing; for example, a linked center with estimate 0 returns true.
            if (h == null || h.Direction != ContractDirection.Sale || h.RecognitionMode != ContractRecognitionMode.OverTime)
                return false;
            if (WillAutoCreateProject(h))
                return true;
            if (!h.CenterID.HasValue || h.CenterID.Value <= 0)
                return false;
            return GetProjectEstimatedCost(h.CenterID.Value) <= 0m;
        }

        public decimal GetProjectEstimatedCost(int centerId)
        {
            // A non-positive ID, a missing profile and a NULL estimate all return 0, so callers
            // treat them alike as no estimate.
            if (centerId <= 0) return 0m;
            const string sql = "SELECT IFNULL(EstimatedTotalCost,0) AS E FROM projects.ProjectProfiles WHERE CenterID = @CenterID";
            var scalar = _db.ExecuteScalar(sql, new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId });
            return scalar == null || scalar == DBNull.Value
                ? 0m
                : Convert.ToDecimal(scalar, CultureInfo.InvariantCulture);
        }

        public string? GetProjectDisplayName(int centerId)
        {
            // Example: code '105' and name 'Tower' give '105 - Tower'. An empty code gives the
            // name alone, and a missing center gives null.
            if (centerId <= 0) return null;
            var dt = _db.GetData(CenterLookupSql, new MySqlParameter("@ID", MySqlDbType.Int32) { Value = centerId });
            if (dt.Rows.Count == 0) return null;
            string code = Convert.ToString(dt.Rows[0]["CenterCode"] ?? string.Empty)!.Trim();
            string name = Convert.ToString(dt.Rows[0]["CenterName"] ?? string.Empty)!.Trim();
            return code.Length > 0 ? code + " - " + name : name;
        }

        /// <summary>متطلبات إنشاء المشروع التلقائي عند الاعتماد: حساب أب للأعمال تحت التنفيذ وصلاحية إضافة المشاريع.</summary>
        internal List<string> CollectProjectCreationIssues(ContractHeader? g)
        {
            // Lists reasons automatic project creation would fail: no WIP parent account resolved,
            // or no add permission on the project form. Returns empty for a null header.
            var list = new List<string>();
            if (g == null) return list;
            if (ProjectProfileService.TryResolveWipParentAccountId() <= 0)
                list.Add("مشروع جديد بلا حساب مشروع مجمّع في الدليل: حدّد الحساب من إعدادات الترقيم المحاسبي قبل الاعتماد.");
            if (!PermissionService.Has(ProjectCreatePermissionKey, PermAction.Add))
                list.Add("عقد إنشاءات يحتاج إلى إنشاء مشروع تلقائياً — يلزمك صلاحية إضافة المشاريع.");
            return list;
        }

        /// <summary>اسم تلقائي لمركز المشروع: العنوان ثم رقم العقد، بسقف 150 حرفاً.</summary>
        internal static string BuildCenterName(string? contractTitle, string? contractNo)
        {
            // Example: title 'Tower' and number 'C-12' give 'Tower - C-12'; with no number, the
            // title alone; with no title, the number alone. Beyond 150 characters the text is cut
            // and trimmed, which can drop part of the number.
            string title = (contractTitle ?? string.Empty).Trim();
            string no = (contractNo ?? string.Empty).Trim();
            string combined = no.Length == 0
                ? title
                : title.Length == 0 ? no : title + " - " + no;
            if (combined.Length <= 150) return combined;
            return combined.Substring(0, 150).Trim();
        }

        /// <summary>افتراضات الفوترة لمشروع من عقده المرتبط: القيم والنسب وطابور الفوترة والقسط التالي.</summary>
        public ProjectBillingDefaults GetProjectBillingDefaults(int centerId)
        {
            // Returns defaults holding only CenterID when the center is invalid, the tables are
            // missing, or no linked contract or header is found, so callers never get an exception
            // here.
            var defaults = new ProjectBillingDefaults { CenterID = centerId };
            if (centerId <= 0 || !_repo.IsAvailable) return defaults;
            var info = _repo.GetProjectContractInfo(centerId);
            if (info == null) return defaults;
            var header = _repo.GetHeader(info.ContractID, false);
            if (header == null) return defaults;

            defaults.ContractID = header.ContractID;
            defaults.ContractDisplayNo = header.DisplayNo;
            defaults.ContractStatus = header.Status;
            defaults.ContractValue = header.CurrentValue;
            defaults.ContractValueBC = header.CurrentValueBC;
            // A non-positive rate is treated as 1, and missing percentages as 0.
            defaults.ExchangeRate = header.ExchangeRate > 0m ? header.ExchangeRate : 1m;
            defaults.RetentionPercent = header.RetentionPercent.GetValueOrDefault();
            defaults.AdvancePercent = header.AdvancePercent.GetValueOrDefault();
            defaults.AdvanceRecoveryPercent = header.AdvanceRecoveryPercent.GetValueOrDefault();
            defaults.MaintenanceProvisionPercent = header.MaintenanceProvisionPercent.GetValueOrDefault();

            var queue = _repo.GetBillingQueue(header.ContractID);
            defaults.Queue.AddRange(queue);
            // The next milestone's amount is converted at the rate and rounded to 7 decimals.
            // Example: 1,000 at 3.75 gives 3,750.
            var next = NextProgressMilestone(queue);
            if (next != null)
            {
                defaults.NextMilestoneId = next.MilestoneID;
                defaults.NextMilestoneSeqNo = next.SeqNo;
                defaults.NextMilestoneTitle = next.Title;
                defaults.NextMilestoneAmount = next.AmountToBill;
                defaults.NextMilestoneAmountBC = Math.Round(next.AmountToBill * defaults.ExchangeRate, 7, MidpointRounding.AwayFromZero);
            }
            return defaults;
        }

        /// <summary>القسط التالي للفوترة (غير المقدّم وبمبلغ): أول مستحق، وإلا أول قسط صالح.</summary>
        public static ContractBillingQueueItem? NextProgressMilestone(IList<ContractBillingQueueItem>? queue)
        {
            // Skips nulls, advance items and items with nothing to bill. The first Due item wins,
            // otherwise the first remaining item. Example: queue [advance Due, Planned 500, Due
            // 300] returns the Due 300 item; a null queue gives null.
            if (queue == null) return null;
            ContractBillingQueueItem? first = null;
            foreach (var item in queue)
            {
                if (item == null || item.IsAdvance || item.AmountToBill <= 0m) continue;
                if (item.Status == ContractMilestoneStatus.Due) return item;
                if (first == null) first = item;
            }
            return first;
        }

        public ContractStatusRules.RetentionReleasePlan GetRetentionReleasePlan(int contractId, DateTime asOf)
        {
            // Overload that passes 0 as the excluded entry ID.
            return GetRetentionReleasePlan(contractId, asOf, 0);
        }

        /// <summary>
        /// خطة الإفراج عن التأمين المحتجز حتى تاريخ معيّن، مع استبعاد قيد محدد (مثل القيد الجاري تعديله).
        /// </summary>
        public ContractStatusRules.RetentionReleasePlan GetRetentionReleasePlan(int contractId, DateTime asOf, int excludeRegHeadId)
        {
            // Throws instead of returning a plan when the contract is missing or has no linked
            // project.
            var header = _repo.GetHeader(contractId, forUpdate: false)
                ?? throw new ContractRuleException("العقد غير موجود.");
            if (!header.CenterID.HasValue || header.CenterID.Value <= 0)
                throw new ContractRuleException("لا يوجد مشروع مرتبط بالعقد.");
            // Resolves the retention account from posting settings. The query then sums posted
            // debits minus credits on it, both overall and for this contract's center.
            int vhId = new PostingAccountSettingsService().ResolveRequiredAccount(PostingAccountSettingsService.KeyRetention, "حساب التأمين المحتجز", 0, null, false);

            // asOf moves to midnight of the next day and is compared with '<', so entries dated on
            // asOf itself, at any time, are included. excludeRegHeadId leaves one entry, such as
            // one being edited, out of the balance, and non-positive values become 0.
            var reg = _db.GetData("SELECT IFNULL(SUM(reg.DebitLC - reg.CreditLC),0) AS BalanceLC, "
                + "IFNULL(SUM(CASE WHEN reg.CostingCenterID = @CenterID THEN reg.DebitLC - reg.CreditLC ELSE 0 END),0) AS ProjectBalance "
                + "FROM transactions.recipesdetailvch reg "
                + "WHERE reg.HeadAccountID = @VhID AND " + PostedEntriesSqlFilter.Clause("reg")
                + " AND reg.RecipeDate < @AsOf AND reg.RegHeadID <> @ExcludeID",
                new MySqlParameter("@VhID", MySqlDbType.Int32) { Value = vhId },
                new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = header.CenterID.Value },
                new MySqlParameter("@AsOf", MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                new MySqlParameter("@ExcludeID", MySqlDbType.Int32) { Value = excludeRegHeadId > 0 ? excludeRegHeadId : 0 });
            // Both balances stay 0 when no row comes back, and PlanRetentionRelease then works out
            // the plan from them.
            decimal balanceLC = 0m, projectBalance = 0m;
            if (reg != null && reg.Rows.Count > 0)
            {
                balanceLC = Convert.ToDecimal(reg.Rows[0]["BalanceLC"], CultureInfo.InvariantCulture);
                projectBalance = Convert.ToDecimal(reg.Rows[0]["ProjectBalance"], CultureInfo.InvariantCulture);
            }
            return ContractStatusRules.PlanRetentionRelease(header, balanceLC, projectBalance, asOf);
        }
        #endregion
    }
}
