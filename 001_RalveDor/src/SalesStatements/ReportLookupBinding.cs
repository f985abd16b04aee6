/*
 * Binds one lookup picker to a report filter bar: it adds the picker to the bar, restores the
 * saved numeric id, loads the item list on a background task and hands the result to the picker.
 * RestoreSavedStateAsync has to run first, because it stores the cancellation token that later
 * loads and retries reuse. Whenever the bar builds a query, SetChoice writes the selected id, name
 * and caption under this lookup's key. A failed load can be retried from the picker, and a flag
 * blocks overlapping retries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Collections.Concurrent;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative.Reports;

namespace SalesStatements
{
    /// <summary>
    /// One lookup field on a filter bar: a picker whose stored choice value is the numeric id.
    /// The list is loaded in the background, and the user can retry a failed load.
    /// </summary>
    internal sealed class ReportLookupBinding
    {
        private readonly string _key;
        private readonly string _nameKey;
        private readonly string _caption;
        private readonly string _listName;
        private readonly string _operation;
        private readonly Func<List<ReportLookupItem>> _loader;
        private readonly ReportLookupPicker _picker;
        private CancellationToken _token;
        private int _savedId;
        private bool _retrying;

        internal ReportLookupBinding(string key, string caption, string baseTable, string listName, string operation, Func<List<ReportLookupItem>> loader)
        {
            _key = key;
            // The display name is stored under the key plus the query's name suffix, so
            // ReadSavedChoice can find it from the plain key.
            _nameKey = key + ReportQuery.NameSuffix;
            _caption = caption;
            _listName = listName;
            _operation = operation;
            _loader = loader;
            _picker = new ReportLookupPicker(baseTable, caption);
            _picker.RetryRequested += Retry;
        }

        internal string Key { get { return _key; } }

        internal void AddToFilterBar(ReportFilterBar bar, double labelWidth, double controlWidth)
        {
            bar.AddCustomField(_caption, _picker, labelWidth, controlWidth);
            // From here on, every query the bar builds receives this lookup's choice through
            // SetChoice.
            bar.QueryBuilding += SetChoice;
        }

        /// <summary>
        /// Validation reason when the lookup list could not be loaded; otherwise null.
        /// </summary>
        internal string GetFailureMessage()
        {
            if (_picker.IsFailed == false)
            {
                return null;
            }

            return "قائمة «" + _caption + "» لم تُحمَّل، ولذلك فهذا التصفية لا يقيّد التقرير. أعد المحاولة حتى يُطبَّق الاختيار.";
        }

        internal async Task RestoreSavedStateAsync(ReportFilterBar bar, CancellationToken token)
        {
            _token = token;
            // This is reset first, so a missing saved value leaves no id from an earlier restore;
            // TryParse also writes 0 when parsing fails.
            _savedId = 0;
            // The bar's saved state holds the raw stored choice (the numeric id).
            ReportFilterState saved = bar != null ? bar.SavedState : null;
            string value;
            if (saved != null && saved.Choices.TryGetValue(_key, out value))
            {
                int.TryParse(value, NumberStyles.Integer, ReportHelpers2.Inv, out _savedId);
            }

            await RunLoadAsync();
        }

        private async Task RunLoadAsync()
        {
            CancellationToken token = _token;
            ReportLookupResult result = await Task.Run(() =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // When the loader returns null, the load counts as an empty successful load,
                    // not as a failure.
                    List<ReportLookupItem> items = _loader() ?? new List<ReportLookupItem>();
                    token.ThrowIfCancellationRequested();
                    return ReportLookupResult.Loaded(items);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown instead of being turned into a failed result, so
                    // the caller sees it; RetryAsync swallows it.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error is logged as a warning and becomes a failed result, which
                    // makes GetFailureMessage return its reason.
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, _operation, null,
                        _operation, "تعذر تحميل قائمة " + _listName + ".",
                        null, null, null, MelroliaErrorSeverity.Warning);
                    return ReportLookupResult.Failed("تعذر تحميل قائمة " + _listName + ".", ReportLoadErrors.ArabicReason(ex));
                }
            }, token).ConfigureAwait(true);

            // Once the token is cancelled, the picker is left untouched.
            if (_token.IsCancellationRequested) return;
            // The restored id is passed along with the items.
            _picker.SetResult(result, _savedId);
        }

        private void Retry()
        {
            if (_retrying)
            {
                return;
            }

            // This is set before the load starts and cleared in RetryAsync's finally block, so
            // retry requests are ignored while a retry is still running.
            _retrying = true;
            _picker.SetRetrying();
            RetryAsync();
        }

        /// <summary>
        /// This is async void because Retry starts it without awaiting; the catch blocks stop
        /// cancellation and errors from escaping.
        /// </summary>
        private async void RetryAsync()
        {
            try { await RunLoadAsync(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { MelroliaUiGuard.Report(ex, "إعادة تحميل قائمة " + _operation, _operation, null, MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error); }
            finally { _retrying = false; }
        }

        private void SetChoice(ReportQueryBuilder q)
        {
            int id = _picker.SelectedId;
            // The id is written in invariant culture, the same format RestoreSavedStateAsync
            // parses; an id of 0 or less gets an empty name and caption.
            q.Choices[_key] = id.ToString(ReportHelpers2.Inv);
            q.Choices[_nameKey] = id > 0 ? _picker.SelectedName : string.Empty;
            q.ChoiceCaptions[_key] = id > 0 ? _caption + ": " + _picker.SelectedName : string.Empty;
        }

        internal static int ParseSavedId(ReportQuery q, string key)
        {
            int id;
            // A missing choice defaults to "0", and non-numeric, zero or negative values all give
            // 0; for example, "-3" and "abc" both return 0.
            return q != null && int.TryParse(q.Choice(key, "0"), NumberStyles.Integer, ReportHelpers2.Inv, out id) && id > 0 ? id : 0;
        }

        internal static string ReadSavedChoice(ReportQuery q, string key)
        {
            return q == null ? string.Empty : q.Choice(key + ReportQuery.NameSuffix, string.Empty) ?? string.Empty;
        }
    }
}
