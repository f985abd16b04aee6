/*
 * Connects the quick register-entry form's toolbar and editor events to its save, navigation,
 * delete, print and currency routines, most of which run as awaited async operations.
 * InitializeForm chooses between loading an existing register and starting a new one. The currency
 * handlers share a loading flag that keeps exchange-rate refreshes from firing while it is set. A
 * nested disposable scope restores a shared print selection when it is disposed.
 */
using RalveDor.Classes;
using System;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
    {
        /// <summary>
        /// Pairs of display marker text with a description message, both taken from localized
        /// string tables.
        /// </summary>
        private static readonly (string Marker, string Description)[] PeriodicEngineMarkers =
        {
            (Localization2.UiStrings.FhJ(), Messages.MessageTexts.eF()),
            (Localization2.UiStrings.FhK(), Messages.MessageTexts.ef()),
            (Localization2.UiStrings.FhL(), Messages.MessageTexts.eG()),
            (Localization2.UiStrings.CiX(), Messages.MessageTexts.eg()),
        };

        private bool DeleteCurrentReg()
        {
            return xRegs.Delete();
        }

        private async void OnSaveDraftClick(object sender, EventArgs e)
        {
            await SaveCurrentRegAsync();
        }

        private async void OnPrevRegClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            await NavigatePreviousAsync();
        }

        private async void OnNextRegClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            await NavigateNextAsync();
        }

        /// <summary>
        /// The "first" button runs the older-direction navigation routine.
        /// </summary>
        private async void OnFirstRegClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            await NavigateOlderAsync();
        }

        private async void OnLastRegClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            await NavigateNewestAsync();
        }

        private void OnNewRegClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            InitNewReg();
        }

        private async void OnSaveClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            // The first argument is false here for a plain save and true in the update handler
            // below.
            await SaveRegsAsync(false, false);
        }

        private async void OnUpdateClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            await SaveRegsAsync(true, false);
        }

        private async void OnSaveOrUpdateClick(object sender, EventArgs e)
        {
            await SaveOrUpdateRegAsync();
        }

        private async void OnSaveAndPrintClick(object sender, EventArgs e)
        {
            await SaveAndPrintAsync();
        }

        private void OnPrintOnlyClick(object sender, EventArgs e)
        {
            this.PrintCurrentReg();
        }

        private async void OnDeleteClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            await ConfirmAndDeleteAsync();
        }

        private void OnQuickModeSwitchToggled(object sender, EventArgs e)
        {
            OnQuickModeToggled();
        }

        /// <summary>
        /// Command states and the accounts grid are prepared before any register is loaded or
        /// initialised.
        /// </summary>
        private void InitializeForm()
        {
            UpdateCommandStates();
            LoadAccountsToGridView();
            // An existing register is loaded only when the ID is positive and the form is in edit
            // mode; any other combination starts a new register.
            if (RegHeadID > 0 && IsEditMode)
            {
                LoadRegForEdit(RegHeadID);
            }
            else
            {
                InitNewReg();
            }
            // Runs after either branch, so the attachment button reflects whichever register is
            // now on screen.
            RefreshAttachmentButton();
        }

        private void OnRegDataChanged(object sender, EventArgs e)
        {
            RefreshAttachmentButton();
        }

        // ===== Currency UI =====

        private void OnCurrencyChanged(object sender, EventArgs e)
        {
            // While _loadingCurrencyUi is set, currency or date changes do not refresh the
            // exchange rate.
            if (!_loadingCurrencyUi)
            {
                RefreshExchangeRate();
            }
        }

        private void OnCreatedDateChanged(object sender, EventArgs e)
        {
            if (!_loadingCurrencyUi)
            {
                RefreshExchangeRate();
            }
        }

        private void OnExchangeRateChanged(object sender, EventArgs e)
        {
            if (_loadingCurrencyUi) return;
            // A hand-edited rate drops its link to any stored exchange-rate record.
            _currentExchangeRateID = null;
            // A base currency ID of 0 or less falls back to 1, so with no base set, selecting
            // currency 1 gets the first source label and any other currency gets the second.
            _currentRateSource = GetSelectedCurrencyId()
                == (_baseCurrencyId > 0 ? _baseCurrencyId : 1)
                ? Localization2.UiStrings.bPy()
                : Localization2.UiStrings.CZH();
        }

        private void ShowValidationMessage(string message)
        {
            xClsMain.ShowValidationAlert(message);
        }

        private void ShowValidationWarning(string message)
        {
            xClsMain.ShowValidationAlert(message);
        }

        /// <summary>
        /// Disposing restores the previous print selection only once, because later Dispose calls
        /// return early.
        /// </summary>
        private sealed class PrintSelectionScope : IDisposable
        {
            private readonly SanadPrintSelection _previous;
            private bool _disposed;
            internal PrintSelectionScope(SanadPrintSelection previous) { _previous = previous; }
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                // The nested class reaches this field without an instance, so it is a static field
                // shared by every form instance.
                _callerResolvedRegSelection = _previous;
            }
        }
    }
}
