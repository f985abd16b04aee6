/*
 * Lets the user pick quick actions and set their order, using two lists: the checked list shows
 * every action from _all, and the list box holds the chosen ones in display order. Ticking an
 * entry appends it to the list box and unticking removes it, while the up and down buttons reorder
 * the list box. OK turns the list box into SelectedKeys, and Cancel leaves SelectedKeys empty. The
 * _syncing flag is raised around each programmatic change so that ItemCheck events from those
 * changes do not feed back into the list box.
 */
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    /*
     * هذا الكود يوفر واجهة لاختيار وتنظيم العناصر السريعة، ويسمح للمستخدم بتحديد العناصر المفضلة وترتيبها.
     */
    public partial class FrmQuickAccessPicker : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Normalized definitions; both the checked list and the lookup of incoming keys are built
        /// from this list.
        /// </summary>
        private readonly List<FrmHomeTab.QuickActionDef> _all;

        /// <summary>
        /// Filled only by BtnOk_Click, so callers should read it after the dialog returns OK.
        /// </summary>
        public List<string> SelectedKeys { get; private set; } = new List<string>();

        /// <summary>
        /// While true, CheckedList_ItemCheck returns at once, so the two lists are only synced by
        /// the code that set the flag.
        /// </summary>
        private bool _syncing = false;
        private const int MAX_QUICK = 5;

        public FrmQuickAccessPicker(List<FrmHomeTab.QuickActionDef> all, List<string> currentKeys)
        {
            InitializeComponent();

            _all = FrmQuickAccessPopup.NormalizeActions(all);

            // Unattach any auto wiring then attach explicit handlers
            checkedList.ItemCheck -= CheckedList_ItemCheck;
            // Removing a handler that is not attached does nothing, so each remove-then-add pair
            // leaves exactly one subscription.
            checkedList.ItemCheck += CheckedList_ItemCheck;

            btnUp.Click -= BtnUp_Click;    btnUp.Click += BtnUp_Click;
            btnDown.Click -= BtnDown_Click; btnDown.Click += BtnDown_Click;
            btnOk.Click -= BtnOk_Click;    btnOk.Click += BtnOk_Click;
            btnCancel.Click -= BtnCancel_Click; btnCancel.Click += BtnCancel_Click;


            if (btnSelectAll != null)
            {
                btnSelectAll.Click -= BtnSelectAll_Click;
                btnSelectAll.Click += BtnSelectAll_Click;
            }
            if (btnClearAll != null)
            {
                btnClearAll.Click -= BtnClearAll_Click;
                btnClearAll.Click += BtnClearAll_Click;
            }

            // Must run before LoadSelected, which looks up checklist indices to tick the saved
            // keys.
            LoadChecklist();
            // A null key list is treated as empty, so the dialog opens with nothing selected.
            LoadSelected(currentKeys ?? new List<string>());
        }

        #region loaders
        private void LoadChecklist()
        {
            _syncing = true;
            try
            {
                checkedList.Items.Clear();
                foreach (var def in _all)
                {
                    checkedList.Items.Add(def, false);
                }
            }
            finally { _syncing = false; }
        }

        private void LoadSelected(List<string> keys)
        {
            _syncing = true;
            try
            {
                listBox.Items.Clear();
                // Keys are matched case-insensitively in their given order, unknown keys are
                // skipped and repeats collapse, so keys ["b","A","b"] give the list box [B, A].
                foreach (var key in keys)
                {
                    var def = _all.FirstOrDefault(d => d.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (def is null) continue;
                    var idx = IndexOfInChecklist(def);
                    // SetItemChecked raises ItemCheck, which returns early here because _syncing
                    // is set.
                    if (idx >= 0) checkedList.SetItemChecked(idx, true);
                    AddToSelected(def);
                }
                if (listBox.Items.Count > 0) listBox.SelectedIndex = 0;
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// Linear scan comparing keys case-insensitively; returns -1 when no checklist entry has
        /// the key.
        /// </summary>
        private int IndexOfInChecklist(FrmHomeTab.QuickActionDef def)
        {
            for (int i = 0; i < checkedList.Items.Count; i++)
            {
                var v = checkedList.Items[i].Value as FrmHomeTab.QuickActionDef;
                if (v != null && v.Key.Equals(def.Key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// يضيف العنصر إلى القائمة المختارة إن لم يكن موجوداً فيها
        private void AddToSelected(FrmHomeTab.QuickActionDef def)
        {
            if (def is null) return;
            if (listBox.Items.OfType<FrmHomeTab.QuickActionDef>()
                         .Any(d => d.Key.Equals(def.Key, StringComparison.OrdinalIgnoreCase)))
                return;
            listBox.Items.Add(def);
        }

        /// يزيل العناصر ذات المفتاح المحدد من قائمة العناصر المختارة
        private void RemoveFromSelected(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            // Walks backward so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = listBox.Items.Count - 1; i >= 0; i--)
            {
                var def = listBox.Items[i] as FrmHomeTab.QuickActionDef;
                if (def != null && def.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                    listBox.Items.RemoveAt(i);
            }
        }
        #endregion

        #region events
        /// يتم استدعاء هذه الدالة عند تغيير حالة العنصر في القائمة
        private void CheckedList_ItemCheck(object sender, DevExpress.XtraEditors.Controls.ItemCheckEventArgs e)
        {
            if (_syncing) return;
            if (e.Index < 0 || e.Index >= checkedList.Items.Count) return;

            var def = checkedList.Items[e.Index].Value as FrmHomeTab.QuickActionDef;
            if (def is null) return;

            _syncing = true;
            try
            {
                // e.State is the new state: Checked appends to the end of the list box, and any
                // other state removes every entry with that key.
                if (e.State == CheckState.Checked)
                {
                    AddToSelected(def);
                }
                else
                {
                    RemoveFromSelected(def.Key);
                }
            }
            finally { _syncing = false; }
        }

        /// يتم استدعاء هذه الدالة عند النقر على زر الأعلى
        private void BtnUp_Click(object sender, EventArgs e)
        {
            int idx = listBox.SelectedIndex;
            // An index of 0 (already first) or -1 (no selection) does nothing; for index 2 the
            // item moves to 1 and the selection follows it.
            if (idx <= 0) return;
            var item = listBox.Items[idx];
            listBox.Items.RemoveAt(idx);
            listBox.Items.Insert(idx - 1, item);
            listBox.SelectedIndex = idx - 1;
        }

        /// يتم استدعاء هذه الدالة عند النقر على زر الأسفل
        private void BtnDown_Click(object sender, EventArgs e)
        {
            int idx = listBox.SelectedIndex;
            // No selection or the last item does nothing, since there is no slot below.
            if (idx < 0 || idx >= listBox.Items.Count - 1) return;
            var item = listBox.Items[idx];
            listBox.Items.RemoveAt(idx);
            listBox.Items.Insert(idx + 1, item);
            listBox.SelectedIndex = idx + 1;
        }

        /// يتم استدعاء هذه الدالة عند النقر على زر الموافقة
        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Keys come out in list-box order, and Distinct keeps the first of any keys that
            // differ only by case.
            var keys = listBox.Items.OfType<FrmHomeTab.QuickActionDef>()
                                    .Select(d => d.Key)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToList();
            SelectedKeys = keys;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// يتم استدعاء هذه الدالة عند النقر على زر اختيار الكل
        private void BtnSelectAll_Click(object sender, EventArgs e)
        {
            _syncing = true;
            try
            {
                // Clearing first makes the result follow checklist order, so any custom order the
                // user set is discarded.
                listBox.Items.Clear();
                for (int i = 0; i < checkedList.Items.Count; i++)
                {
                    checkedList.SetItemChecked(i, true);
                    var def = checkedList.Items[i].Value as FrmHomeTab.QuickActionDef;
                    if (def != null) AddToSelected(def);
                }
            }
            finally { _syncing = false; }
        }

        /// يتم استدعاء هذه الدالة عند النقر على زر مسح الكل
        private void BtnClearAll_Click(object sender, EventArgs e)
        {
            // The guard stops each untick from running RemoveFromSelected; the list box is cleared
            // once at the end instead.
            _syncing = true;
            try
            {
                for (int i = 0; i < checkedList.Items.Count; i++)
                    checkedList.SetItemChecked(i, false);
                listBox.Items.Clear();
            }
            finally { _syncing = false; }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // SelectedKeys is left as the empty list it started with.
            DialogResult = DialogResult.Cancel;
            Close();
        }
        #endregion
    }
}
