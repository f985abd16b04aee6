/*
 * Holds one user's permission settings for one form as a data-bindable row, and describes the grid
 * columns used to show such rows. Each boolean flag keeps its value in a private backing field,
 * and its setter raises PropertyChanged with its own name, so a bound view can refresh that cell.
 * The identity properties, numeric limits and the two supervisor flags without backing fields are
 * plain auto-properties that raise nothing, so changes made to them in code do not reach a bound
 * view by themselves. GrantAll passes the whole record to PermissionSchema.GrantAllFlags.
 * PermissionColumnDefinition is a read-only triple of field name, caption and width, fixed at
 * construction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RalveDor.Permission;

namespace RalveDor.Permission
{
    /// <summary>
    /// One row of the permission matrix, keyed by UserID and FormName, with Group and Title carried
    /// alongside for display.
    /// </summary>
    public class PermissionRecord : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the notifying flags. Each starts false, so a freshly constructed
        /// record denies everything until a setter or GrantAll turns flags on. A new flag needs a
        /// field here and a property whose setter raises the event with its own name.
        /// </summary>
        private bool _canView, _canAdd, _canEdit, _canDelete, _canPrint, _canReprint,
                     _canExport, _canApprove, _canClosePeriod, _canSellCash,
                     _canSellPartial, _canSellCredit, _canSellDelivery,
                     _canBackdate, _canChangeInvoiceCode, _canDiscount,
                     _canDiscountHeader, _canDiscountLine, _canSetExpenses,
                     _canSetAdditions, _canSetTax, _canAllocateExpenses,
                     _canChangePrice, _canSellBelowCost, _canExceedCreditLimit,
                     _requireSupervisorHighDisc, _requireSupervisorCreditOver,
                     _requireSupervisorEdit, _requireSupervisorNavigate,
                     _requireSupervisorChangePayType, _requireSupervisorChangeCustomer,
                     _requireSupervisorBelowCost, _requireSupervisorChangePrice,
                     _canSellNegativeStock, _canViewCost, _canViewProfit,
                     _canDeleteInvoiceLine, _canChangePayTypeAfterSave,
                     _canChangeCustomerAfterSave, _canGift,
                     _canConvertQuotation, _canPost, _canUnpost, _canVoid,
                     _canChangeCashAccount, _canNavigate, _canViewDashboardData,
                     _canUseForeignCurrency, _canOverrideExchangeRate,
                     _canOpenCashDrawer, _canChangeCostCenter;

        /// <summary>
        /// The key and display properties are auto-properties, so reassigning them raises no
        /// PropertyChanged.
        /// </summary>
        public int    UserID    { get; set; }
        public string FormName  { get; set; }
        public string Group     { get; set; }
        public string Title     { get; set; }

        /// <summary>
        /// Every flag setter stores the value and then raises PropertyChanged, with no equality
        /// check. Assigning true to a flag that is already true still notifies listeners, so a bulk
        /// write fires one event per assignment.
        /// </summary>
        public bool CanView    { get => _canView;    set { _canView    = value; OnPropertyChanged(nameof(CanView));    } }
        public bool CanAdd     { get => _canAdd;     set { _canAdd     = value; OnPropertyChanged(nameof(CanAdd));     } }
        public bool CanEdit    { get => _canEdit;    set { _canEdit    = value; OnPropertyChanged(nameof(CanEdit));    } }
        public bool CanDelete  { get => _canDelete;  set { _canDelete  = value; OnPropertyChanged(nameof(CanDelete));  } }
        public bool CanPrint   { get => _canPrint;   set { _canPrint   = value; OnPropertyChanged(nameof(CanPrint));   } }
        public bool CanReprint { get => _canReprint; set { _canReprint = value; OnPropertyChanged(nameof(CanReprint)); } }
        public bool CanExport  { get => _canExport;  set { _canExport  = value; OnPropertyChanged(nameof(CanExport));  } }
        public bool CanApprove { get => _canApprove; set { _canApprove = value; OnPropertyChanged(nameof(CanApprove)); } }
        public bool CanClosePeriod { get => _canClosePeriod; set { _canClosePeriod = value; OnPropertyChanged(nameof(CanClosePeriod)); } }

        /// <summary>
        /// The flags below follow the same store-then-notify pattern. Only their grouping differs.
        /// </summary>
        public bool CanSellCash     { get => _canSellCash;     set { _canSellCash     = value; OnPropertyChanged(nameof(CanSellCash));     } }
        public bool CanSellPartial  { get => _canSellPartial;  set { _canSellPartial  = value; OnPropertyChanged(nameof(CanSellPartial));  } }
        public bool CanSellCredit   { get => _canSellCredit;   set { _canSellCredit   = value; OnPropertyChanged(nameof(CanSellCredit));   } }
        public bool CanSellDelivery { get => _canSellDelivery; set { _canSellDelivery = value; OnPropertyChanged(nameof(CanSellDelivery)); } }

        public bool CanOpenCashDrawer   { get => _canOpenCashDrawer;   set { _canOpenCashDrawer   = value; OnPropertyChanged(nameof(CanOpenCashDrawer));   } }
        public bool CanChangeCostCenter { get => _canChangeCostCenter; set { _canChangeCostCenter = value; OnPropertyChanged(nameof(CanChangeCostCenter)); } }

        public bool CanBackdate           { get => _canBackdate;           set { _canBackdate           = value; OnPropertyChanged(nameof(CanBackdate));           } }
        public bool CanChangeInvoiceCode  { get => _canChangeInvoiceCode;  set { _canChangeInvoiceCode  = value; OnPropertyChanged(nameof(CanChangeInvoiceCode));  } }
        public bool CanDiscount           { get => _canDiscount;           set { _canDiscount           = value; OnPropertyChanged(nameof(CanDiscount));           } }
        public bool CanNavigate           { get => _canNavigate;           set { _canNavigate           = value; OnPropertyChanged(nameof(CanNavigate));           } }
        public bool CanChangeCashAccount  { get => _canChangeCashAccount;  set { _canChangeCashAccount  = value; OnPropertyChanged(nameof(CanChangeCashAccount));  } }
        public bool CanViewDashboardData  { get => _canViewDashboardData;  set { _canViewDashboardData  = value; OnPropertyChanged(nameof(CanViewDashboardData));  } }
        public bool CanUseForeignCurrency { get => _canUseForeignCurrency; set { _canUseForeignCurrency = value; OnPropertyChanged(nameof(CanUseForeignCurrency)); } }
        public bool CanOverrideExchangeRate { get => _canOverrideExchangeRate; set { _canOverrideExchangeRate = value; OnPropertyChanged(nameof(CanOverrideExchangeRate)); } }

        public bool CanDiscountHeader      { get => _canDiscountHeader;      set { _canDiscountHeader      = value; OnPropertyChanged(nameof(CanDiscountHeader));      } }
        public bool CanDiscountLine        { get => _canDiscountLine;        set { _canDiscountLine        = value; OnPropertyChanged(nameof(CanDiscountLine));        } }
        public bool CanSetExpenses         { get => _canSetExpenses;         set { _canSetExpenses         = value; OnPropertyChanged(nameof(CanSetExpenses));         } }
        public bool CanSetAdditions        { get => _canSetAdditions;        set { _canSetAdditions        = value; OnPropertyChanged(nameof(CanSetAdditions));        } }
        public bool CanSetTax              { get => _canSetTax;              set { _canSetTax              = value; OnPropertyChanged(nameof(CanSetTax));              } }
        public bool CanAllocateExpenses    { get => _canAllocateExpenses;    set { _canAllocateExpenses    = value; OnPropertyChanged(nameof(CanAllocateExpenses));    } }
        public bool CanChangePrice         { get => _canChangePrice;         set { _canChangePrice         = value; OnPropertyChanged(nameof(CanChangePrice));         } }
        public bool CanSellBelowCost       { get => _canSellBelowCost;       set { _canSellBelowCost       = value; OnPropertyChanged(nameof(CanSellBelowCost));       } }
        public bool CanExceedCreditLimit   { get => _canExceedCreditLimit;   set { _canExceedCreditLimit   = value; OnPropertyChanged(nameof(CanExceedCreditLimit));   } }

        /// <summary>
        /// The RequireSupervisor flags use the same store-then-notify setters as the Can flags.
        /// </summary>
        public bool RequireSupervisorHighDisc      { get => _requireSupervisorHighDisc;      set { _requireSupervisorHighDisc      = value; OnPropertyChanged(nameof(RequireSupervisorHighDisc));      } }
        public bool RequireSupervisorCreditOver    { get => _requireSupervisorCreditOver;    set { _requireSupervisorCreditOver    = value; OnPropertyChanged(nameof(RequireSupervisorCreditOver));    } }
        public bool RequireSupervisorEdit          { get => _requireSupervisorEdit;          set { _requireSupervisorEdit          = value; OnPropertyChanged(nameof(RequireSupervisorEdit));          } }
        public bool RequireSupervisorNavigate      { get => _requireSupervisorNavigate;      set { _requireSupervisorNavigate      = value; OnPropertyChanged(nameof(RequireSupervisorNavigate));      } }
        public bool RequireSupervisorChangePayType { get => _requireSupervisorChangePayType; set { _requireSupervisorChangePayType = value; OnPropertyChanged(nameof(RequireSupervisorChangePayType)); } }
        public bool RequireSupervisorChangeCustomer{ get => _requireSupervisorChangeCustomer;set { _requireSupervisorChangeCustomer= value; OnPropertyChanged(nameof(RequireSupervisorChangeCustomer));} }
        public bool RequireSupervisorBelowCost     { get => _requireSupervisorBelowCost;     set { _requireSupervisorBelowCost     = value; OnPropertyChanged(nameof(RequireSupervisorBelowCost));     } }
        public bool RequireSupervisorChangePrice   { get => _requireSupervisorChangePrice;   set { _requireSupervisorChangePrice   = value; OnPropertyChanged(nameof(RequireSupervisorChangePrice));   } }
        /// <summary>Supervisor approval for deleting and printing invoices; not part of the stored matrix, so off unless set.</summary>
        public bool RequireSupervisorDelete { get; set; }
        /// <summary>
        /// Like RequireSupervisorDelete, this auto-property has no backing field and raises no
        /// PropertyChanged when it is set.
        /// </summary>
        public bool RequireSupervisorPrint { get; set; }

        /// <summary>
        /// More notifying flags, with the same pattern as above.
        /// </summary>
        public bool CanSellNegativeStock  { get => _canSellNegativeStock;  set { _canSellNegativeStock  = value; OnPropertyChanged(nameof(CanSellNegativeStock));  } }
        public bool CanViewCost           { get => _canViewCost;           set { _canViewCost           = value; OnPropertyChanged(nameof(CanViewCost));           } }
        public bool CanViewProfit         { get => _canViewProfit;         set { _canViewProfit         = value; OnPropertyChanged(nameof(CanViewProfit));         } }
        public bool CanDeleteInvoiceLine  { get => _canDeleteInvoiceLine;  set { _canDeleteInvoiceLine  = value; OnPropertyChanged(nameof(CanDeleteInvoiceLine));  } }
        public bool CanChangePayTypeAfterSave   { get => _canChangePayTypeAfterSave;   set { _canChangePayTypeAfterSave   = value; OnPropertyChanged(nameof(CanChangePayTypeAfterSave));   } }
        public bool CanChangeCustomerAfterSave  { get => _canChangeCustomerAfterSave;  set { _canChangeCustomerAfterSave  = value; OnPropertyChanged(nameof(CanChangeCustomerAfterSave));  } }
        public bool CanGift               { get => _canGift;               set { _canGift               = value; OnPropertyChanged(nameof(CanGift));               } }
        public bool CanConvertQuotation   { get => _canConvertQuotation;   set { _canConvertQuotation   = value; OnPropertyChanged(nameof(CanConvertQuotation));   } }

        /// <summary>
        /// CanPost, CanUnpost and CanVoid are independent booleans. Nothing in this class ties one
        /// to another, so setting CanPost leaves CanUnpost as it was.
        /// </summary>
        public bool CanPost   { get => _canPost;   set { _canPost   = value; OnPropertyChanged(nameof(CanPost));   } }
        public bool CanUnpost { get => _canUnpost; set { _canUnpost = value; OnPropertyChanged(nameof(CanUnpost)); } }
        public bool CanVoid   { get => _canVoid;   set { _canVoid   = value; OnPropertyChanged(nameof(CanVoid));   } }

        /// <summary>
        /// The numeric limits are auto-properties with no range check or clamping. They default to
        /// 0 and raise no change notification, so a grid bound to them shows code-made changes only
        /// after it rereads the row.
        /// </summary>
        public decimal MaxDiscountPctLine    { get; set; }
        public decimal MaxDiscountPctInvoice { get; set; }
        public decimal MaxPriceChangePct     { get; set; }
        public decimal MaxExpensesPct        { get; set; }
        public decimal MaxGiftValuePct       { get; set; }
        /// <summary>
        /// BackdateMaxDays and EditLockMinutes are integers with the same behaviour: they default
        /// to 0, have no validation and raise no notification.
        /// </summary>
        public int     BackdateMaxDays       { get; set; }
        public int     EditLockMinutes       { get; set; }

        /// <summary>
        /// Only the flag setters raise this event, through OnPropertyChanged. A listener therefore
        /// hears about boolean flags and never about the identity properties, the limits or the two
        /// auto-property supervisor flags.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional invoke means a record with no subscribers, such as one built
        /// outside a bound view, sets values without error. Because each caller passes its name via
        /// nameof, renaming a property keeps the event name in step.
        /// </summary>
        private void OnPropertyChanged(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// GrantAll passes this record to PermissionSchema.GrantAllFlags, so the set of flags it
        /// turns on is decided there. Any flags set through the notifying properties raise their
        /// own events as they change.
        /// </summary>
        public void GrantAll() => PermissionSchema.GrantAllFlags(this);
    }

    /// <summary>
    /// Describes one grid column for the permission matrix. FieldName is the property on
    /// PermissionRecord the column reads, Caption is its header text, and Width is in the grid's
    /// own units. The class is sealed, and its get-only properties make an instance immutable after
    /// construction.
    /// </summary>
    public sealed class PermissionColumnDefinition
    {
        /// <summary>
        /// Width defaults to 110 when the caller omits it. fieldName and caption are stored as
        /// given, with no null or empty check and no check that width is positive.
        /// </summary>
        public PermissionColumnDefinition(string fieldName, string caption, int width = 110)
        {
            // FieldName is kept exactly as passed, so it must match a PermissionRecord property
            // name exactly for a binding to find it.
            FieldName = fieldName;
            Caption = caption;
            Width = width;
        }

        /// <summary>
        /// The three properties are get-only and assigned only in the constructor, so a definition
        /// cannot be changed after it is created.
        /// </summary>
        public string FieldName { get; }
        public string Caption { get; }
        public int Width { get; }
    }
}
