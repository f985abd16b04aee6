/*
 * Keeps the user id, add and delete flags and the host's callbacks for save, close, confirm, PIN
 * and revert-close checks, and fills its rows through ShowRows when InitializeSurface is called.
 */
using System;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.FiscalYears
{
    /// <summary>Plainest surface of FrmFiscalYearsWpf: the fiscal years that FiscalYear.GetAll reads.</summary>
    public sealed class FiscalYearsWpfSurface : PlainRowsSurface
    {
        private readonly int _userId;
        private readonly bool _canAdd;
        private readonly bool _canDelete;
        private readonly Func<bool, bool> _isSaveAllowed;
        private readonly Func<bool> _isCloseAllowed;
        private readonly Func<string, string, bool> _confirm;
        private readonly Action<DateTime, DateTime> _openClosingWorkbench;
        private readonly Func<string, bool> _requirePin;
        private readonly Func<bool> _isRevertCloseAllowed;

        /// <summary>
        /// Each argument is stored as given; none is checked for null in this constructor.
        /// </summary>
        public FiscalYearsWpfSurface(int userId, bool canAdd, bool canDelete, Func<bool, bool> isSaveAllowed, Func<bool> isCloseAllowed,
            Func<string, string, bool> confirm, Action<DateTime, DateTime> openClosingWorkbench, Func<string, bool> requirePin, Func<bool> isRevertCloseAllowed)
        {
            _userId = userId;
            _canAdd = canAdd;
            _canDelete = canDelete;
            _isSaveAllowed = isSaveAllowed;
            _isCloseAllowed = isCloseAllowed;
            _confirm = confirm;
            _openClosingWorkbench = openClosingWorkbench;
            _requirePin = requirePin;
            _isRevertCloseAllowed = isRevertCloseAllowed;
        }

        public void InitializeSurface()
        {
            // Passes a delegate rather than rows, so a new FiscalYear reads all years with GetAll
            // only when ShowRows invokes it, and again on each invocation.
            ShowRows(() => new FiscalYear().GetAll().DefaultView);
        }
    }
}
