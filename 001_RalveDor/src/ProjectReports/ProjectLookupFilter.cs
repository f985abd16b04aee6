/*
 * Builds an optional project picker for a WPF report filter bar, loads the project list on a
 * background thread and writes the chosen project into the report query. The constructor creates
 * the picker and subscribes to its retry event. AttachToFilterBar places the field and hooks
 * BuildQuery into query building. ApplySavedStateAsync stores the cancellation token, works out
 * which project to preselect, and runs the first load. Retry loads again with that stored token.
 * The target id lives in _savedId and is handed to the picker with each load result. A pending
 * request taken from PendingCostCenterStore wins over the filter bar's saved choice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;
using RalveDor.Models;
using SalesStatements;

namespace ProjectReports
{
    /// <summary>
    /// حقل بحث اختياري عن المشروع داخل شريط فلاتر تقارير WPF. التعبئة تجري خارج خيط
    /// الواجهة مع رمز إلغاء، ويُختار المشروع المحفوظ أو المطلوب فور توفر العناصر.
    /// مطابقة العناصر بالمعرف وليس بالاسم.
    /// </summary>
    internal sealed class ProjectLookupFilter
    {
        internal const string Key = "project";
        internal const string NameKey = "project.name";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Each ProjectLookupFilter owns its own picker. The picker's RetryRequested event is wired
        /// once, in the constructor.
        /// </summary>
        private readonly ReportLookupPicker _picker;
        private readonly string _caption;
        /// <summary>
        /// Set by ApplySavedStateAsync. Until that call runs it is the default token, which is
        /// never cancelled.
        /// </summary>
        private CancellationToken _token;
        /// <summary>
        /// The project id to select when results arrive. Zero means no preselection, so the
        /// picker's all choice stays.
        /// </summary>
        private int _savedId;
        private bool _retrying;

        internal ProjectLookupFilter(string caption = "المشروع", string allChoice = "كل المشاريع")
        {
            _caption = string.IsNullOrWhiteSpace(caption) ? "المشروع" : caption.Trim();
            _picker = new ReportLookupPicker(allChoice, _caption);
            _picker.RetryRequested += Retry;
        }

        /// <summary>عنصر البحث نفسه ليُمرَّر إلى <see cref="ReportFilterBar.AddCustomField"/>.</summary>
        internal ReportLookupPicker Picker { get { return _picker; } }

        /// <summary>
        /// يركّب الحقل في شريط الفلاتر ويربطه ببناء الاستعلام: المفتاح <c>project</c>
        /// الرقمي والمفتاح الوصفي <c>project.name</c>.
        /// </summary>
        internal void AttachToFilterBar(ReportFilterBar filters)
        {
            if (filters == null)
            {
                throw new ArgumentNullException("filters");
            }

            // The field is laid out with the picker's fixed values 2 and 220. BuildQuery runs
            // every time the bar builds a query.
            filters.AddCustomField(_caption, _picker, 2, 220);
            filters.QueryBuilding += BuildQuery;
        }

        internal static int ReadSelectedId(ReportQuery query)
        {
            int id;
            // A stored "17" yields 17. A missing choice falls back to "0", so it yields 0. Text
            // that does not parse also yields 0, as does a null query.
            return query != null && int.TryParse(query.Choice(Key, "0"), NumberStyles.Integer, Inv, out id) ? id : 0;
        }

        internal static string ReadSelectedName(ReportQuery query)
        {
            string name = query != null ? query.Choice(NameKey, string.Empty) : string.Empty;
            // An empty or whitespace name gives "Project_All". A name of "Tower" gives
            // "Project_Tower".
            return "Project_" + (string.IsNullOrWhiteSpace(name) ? "All" : name);
        }

        /// <summary>
        /// سبب منع الاستعلام عند فشل تحميل القائمة، أو null إن لم يفشل.
        /// </summary>
        internal string GetFailureMessage()
        {
            // A non-null message means the list failed to load, and the caller should block the
            // query. The message includes the field caption.
            return _picker.IsFailed ? "Load " + _caption + " failed; retry" : null;
        }

        /// <summary>
        /// يقرأ المشروع المحفوظ أو المطلوب ثم يحمّل القائمة خارج خيط الواجهة.
        /// </summary>
        internal async Task ApplySavedStateAsync(ReportFilterBar bar, CancellationToken token)
        {
            _token = token;
            _savedId = 0;
            ReportFilterState saved = bar != null ? bar.SavedState : null;
            string raw;
            if (saved != null && saved.Choices.TryGetValue(Key, out raw))
            {
                // If parsing fails, TryParse sets _savedId back to 0.
                int.TryParse(raw, NumberStyles.Integer, Inv, out _savedId);
            }

            // The pending request is consumed here and matched by the bar's ReportKey.
            // PendingCostCenterStore returns it only if it was stored within the last 30 seconds,
            // and clears it on a match.
            int requested = bar != null ? PendingCostCenterStore.TakeCenterId(bar.ReportKey) : 0;
            if (requested > 0)
            {
                _savedId = requested;
            }
            await LoadCoreAsync();
        }

        /// <summary>
        /// يختار مشروعاً برقمه إن كان محمّلاً، ويحفظه ليُطبَّق عند التحميل؛ غير الأرقام
        /// الموجبة تُهمل.
        /// </summary>
        internal bool SelectById(int projectId)
        {
            if (projectId <= 0)
            {
                return false;
            }

            // The id is stored before the search. If the list has not loaded yet, the next
            // LoadCoreAsync still selects it through SetResult, even though this call returns
            // false.
            _savedId = projectId;
            // Items are matched by Id only, never by display name.
            foreach (ReportLookupItem existing in _picker.Items)
            {
                if (existing != null && existing.Id == projectId)
                {
                    _picker.Combo.SelectedItem = existing;
                    return true;
                }
            }

            return false;
        }

        private void BuildQuery(ReportQueryBuilder query)
        {
            // An id of 0 means all projects. In that case the name key and the caption are written
            // as empty strings.
            int id = _picker.SelectedId;
            query.Choices[Key] = id.ToString(Inv);
            query.Choices[NameKey] = id > 0 ? _picker.SelectedName : string.Empty;
            query.ChoiceCaptions[Key] = id > 0 ? (_caption + ": " + _picker.SelectedName) : string.Empty;
        }

        private async Task LoadCoreAsync()
        {
            ReportLookupResult result = await LoadAsync(_token);
            // If the token was cancelled during the load, the result is dropped and the picker is
            // left unchanged.
            if (_token.IsCancellationRequested)
            {
                return;
            }

            _picker.SetResult(result, _savedId);
        }

        private void Retry()
        {
            // This guard ignores retry requests while a reload is in progress. The finally block
            // in RetryAsync clears it again.
            if (_retrying)
            {
                return;
            }

            _retrying = true;
            _picker.SetRetrying();
            RetryAsync();
        }

        /// <summary>
        /// The method is async void, so no caller observes its exceptions. Any failure is caught
        /// here and reported through DaqiqUiGuard. Cancellation is swallowed without a report.
        /// </summary>
        private async void RetryAsync()
        {
            try
            {
                await LoadCoreAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DaqiqUiGuard.Report(ex, "ReportProjectLookup_Retry", "إعادة تحميل حقل المشروع", null, DaqiqErrorCategory.Ui, DaqiqErrorSeverity.Error);
            }
            finally
            {
                _retrying = false;
            }
        }

        /// <summary>
        /// يحمّل قائمة المشاريع خارج خيط الواجهة؛ الخطأ يُسجَّل ويُعاد كنتيجة فاشلة.
        /// </summary>
        private static Task<ReportLookupResult> LoadAsync(CancellationToken token)
        {
            // The token is also passed to Task.Run, so cancelling before the work starts cancels
            // the task without running the body.
            return Task.Run(delegate
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    ProjectReportsDataService dataService = new ProjectReportsDataService();
                    DataTable projects = dataService.LoadProjectsLookup(false);
                    token.ThrowIfCancellationRequested();
                    List<ReportLookupItem> items = new List<ReportLookupItem>();
                    if (projects != null)
                    {
                        foreach (DataRow row in projects.Rows)
                        {
                            token.ThrowIfCancellationRequested();
                            int id = RowValues.GetInt(row, "ProjectID");
                            // Rows with a missing or non-positive ProjectID are skipped.
                            if (id <= 0)
                            {
                                continue;
                            }

                            string name = RowValues.GetString(row, "ProjectName");
                            if (name.Length == 0)
                            {
                                string no = RowValues.GetString(row, "ProjectNo");
                                string inner = RowValues.GetString(row, "ProjectName");
                                name = no.Length > 0 ? no + " - " + inner : inner;
                            }

                            // This is the last fallback for the display text. For example, id 12
                            // becomes "ProjectID: 12".
                            if (name.Length == 0)
                            {
                                name = "ProjectID: " + id.ToString(Inv);
                            }

                            string ownership = RowValues.GetString(row, "OwnershipCode");
                            // The owner code, if present, is shown as an "Owner: ..." detail. If
                            // it is empty, the detail is an empty string.
                            items.Add(new ReportLookupItem(id, name, ownership.Length > 0 ? ("Owner: " + ownership) : string.Empty));
                        }
                    }

                    return ReportLookupResult.Loaded(items);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it ends the task as cancelled. The general catch
                    // below would otherwise turn it into a failed result.
                    throw;
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Reporting, "ReportProjectLookup_LoadAsync", null, "تعذر تحميل قائمة المشاريع", "LoadAsync", null, null, null, DaqiqErrorSeverity.Warning);
                    // Other errors are logged as warnings and come back as a failed result with a
                    // reason text. They are not thrown, so the picker can show the failure and
                    // offer a retry.
                    return ReportLookupResult.Failed("Could not load projects", ReportLoadErrors.ArabicReason(ex));
                }
            }, token);
        }
    }
}
