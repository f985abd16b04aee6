/*
 * Persists per-user grid column layouts (visibility, order and width) as small text files and puts
 * them back on a grid. Capture turns a GridView's columns into one text line per column, Save
 * writes that text to a file for the current user and grid key, and TryRestore reads the file back
 * and hands it to ApplySnapshot. GetLayoutFile builds that path under a root folder from
 * GetRootFolder, which prefers the machine-wide application data folder and falls back to the
 * per-user local one. Path resolution and file writes go through the shared Sync lock, and I/O and
 * permission failures are swallowed rather than thrown. SaveAllOpenOwners and ResetAllOpenOwners
 * pass a save or reset request to each open form that implements IMelroliaGridLayoutOwner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.Classes
{
    /// <summary>
    /// ذخیرهٔ چیدمان گریدها به‌ازای هر کاربر.
    /// چیدمان در دایرکتوری ProgramData یک فایل متنی ساده به‌ازای هر گرید+کاربر است.
    /// </summary>
    public static class MelroliaGridLayoutStore
    {
        private const string CompanyFolderName = "Melrolia Software Solution";
        private const string ProductFolderName = "Melrolia Accounting & Inventory";
        private const string LayoutFolderName = "GridLayouts";
        /// <summary>
        /// Save and Reset hold this lock for both path resolution and the file write or delete;
        /// TryRestore and HasStoredLayout hold it only while resolving the path, then read the file
        /// outside it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Called on every GetLayoutFile call, so the folder check and the write probe run each
        /// time a layout path is resolved.
        /// </summary>
        private static string GetRootFolder()
        {
            string primary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                CompanyFolderName, ProductFolderName, LayoutFolderName);
            try
            {
                if (!Directory.Exists(primary))
                    Directory.CreateDirectory(primary);
                // Probe writability once per folder (Directory.CreateDirectory can succeed
                // on a read-only parent when the folder already exists).
                string probe = Path.Combine(primary, Localization2.UiStrings.bwM());
                // If creating, writing or deleting the probe fails, control drops to the catch
                // blocks below and the local application data folder is used instead.
                File.WriteAllText(probe, Localization2.UiStrings.Ro());
                File.Delete(probe);
                return primary;
            }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (IOException) { }
            catch (NotSupportedException) { }

            // The fallback path is returned even when creating it fails; a later write into it
            // then throws inside Save, Reset or HasStoredLayout and is caught there.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CompanyFolderName, ProductFolderName, LayoutFolderName);
            try
            {
                if (!Directory.Exists(fallback))
                    Directory.CreateDirectory(fallback);
            }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (IOException) { }
            catch (NotSupportedException) { }
            return fallback;
        }

        /// <summary>
        /// Combines the current user name, a separator and the grid key into one file name,
        /// replacing each character that Path.GetInvalidFileNameChars lists with '_'; for example a
        /// key "Orders/Main" becomes "Orders_Main" in the name.
        /// </summary>
        private static string GetLayoutFile(string gridKey)
        {
            string user = global::App.AppSettings2.Default.CurrUserName;
            // A blank user name is replaced by a fixed name, so all such sessions share the same
            // layout files.
            if (string.IsNullOrWhiteSpace(user))
                user = Localization2.UiStrings.bwm();
            var safe = new StringBuilder();
            string combined = user + Localization2.UiStrings.bwN() + (gridKey ?? Localization2.UiStrings.Ht());
            foreach (char c in combined)
                safe.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return Path.Combine(GetRootFolder(), safe + Localization2.UiStrings.bwn());
        }

        /// <summary>
        /// Captures field names together with visibility, index, and width.
        /// <paramref name="skipFields"/> lets a grid exclude columns from the snapshot.
        /// </summary>
        public static string Capture(GridView view, ICollection<string> skipFields = null)
        {
            // If every column is skipped, Save still writes an empty file, and ApplySnapshot later
            // returns false for it because the text is blank.
            if (view == null || view.Columns == null)
                return string.Empty;

            var sb = new StringBuilder();
            foreach (GridColumn col in view.Columns)
            {
                if (col == null || string.IsNullOrWhiteSpace(col.FieldName))
                    continue;
                if (skipFields != null && skipFields.Contains(col.FieldName))
                    continue;
                // One line per column in the form FieldName|visible flag|VisibleIndex|Width,
                // formatted with the invariant culture, e.g. "Amount|1|2|120".
                sb.Append(col.FieldName).Append('|')
                  .Append(col.Visible ? '1' : '0').Append('|')
                  .Append(col.VisibleIndex.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(col.Width.ToString(CultureInfo.InvariantCulture))
                  .AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Applies a field/visibility/index/width layout from a captured snapshot.
        /// Unknown field names and malformed lines are ignored; guarded by
        /// BeginUpdate/EndUpdate so the visual bulk change repaints once.
        /// Returns false if the snapshot is empty or applying it failed.
        /// </summary>
        public static bool ApplySnapshot(GridView view, string snapshot)
        {
            if (view == null || view.Columns == null || string.IsNullOrWhiteSpace(snapshot))
                return false;
            try
            {
                // RemoveEmptyEntries drops blank records, so trailing line breaks add no empty
                // entries.
                string[] records = snapshot.Split(new[] { Localization2.UiStrings.oM(), Localization2.UiStrings.gc() }, StringSplitOptions.RemoveEmptyEntries);
                if (records.Length == 0)
                    return false;
                // EndUpdate sits in the finally block so the view is not left in update mode when
                // a column setter throws.
                view.BeginUpdate();
                try
                {
                    foreach (string record in records)
                    {
                        if (string.IsNullOrWhiteSpace(record))
                            continue;
                        string[] parts = record.Split('|');
                        // Records with fewer than four fields are skipped; fields after the fourth
                        // are ignored.
                        if (parts.Length < 4)
                            continue;
                        // Columns absent from the snapshot keep their current settings.
                        GridColumn col = view.Columns.ColumnByFieldName(parts[0]);
                        if (col == null)
                            continue;
                        // Any flag text other than Ro() hides the column.
                        bool visible = parts[1] == Localization2.UiStrings.Ro();
                        // A failed parse leaves 0: index 0 moves a visible column to the front,
                        // and width 0 leaves the current width as it is.
                        int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index);
                        int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int width);
                        // Clamp to the actual live column count (a stored index
                        // may exceed the current count) and sanity-cap the
                        // width so a corrupted record can't blow the layout apart.
                        if (index > view.Columns.Count) index = view.Columns.Count;
                        if (width > 4000) width = 4000;
                        col.Visible = visible;
                        // Hidden columns and negative indexes leave VisibleIndex untouched.
                        if (visible && index >= 0)
                            col.VisibleIndex = index;
                        if (width > 0)
                            col.Width = width;
                    }
                }
                finally
                {
                    view.EndUpdate();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Save(GridView view, string gridKey, ICollection<string> skipFields = null)
        {
            if (view == null || view.Columns == null || string.IsNullOrWhiteSpace(gridKey))
                return;
            try
            {
                string snapshot = Capture(view, skipFields);
                lock (Sync)
                {
                    // Written as UTF-8 without a byte order mark; TryRestore reads it back with
                    // Encoding.UTF8.
                    File.WriteAllText(GetLayoutFile(gridKey), snapshot, new UTF8Encoding(false));
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (IOException) { }
            catch (NotSupportedException) { }
        }

        public static bool TryRestore(GridView view, string gridKey)
        {
            if (view == null || view.Columns == null || string.IsNullOrWhiteSpace(gridKey))
                return false;
            try
            {
                string file;
                lock (Sync)
                {
                    file = GetLayoutFile(gridKey);
                }
                // A missing file returns false without touching the view.
                if (!File.Exists(file))
                    return false;
                return ApplySnapshot(view, File.ReadAllText(file, Encoding.UTF8));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether a saved-layout file exists for the grid's current user
        /// and returns its last‑write time (local) via <paramref name="lastWriteLocal"/>.
        /// </summary>
        public static bool HasStoredLayout(string gridKey, out DateTime lastWriteLocal)
        {
            // Stays DateTime.MinValue whenever the method returns false.
            lastWriteLocal = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(gridKey))
                return false;
            try
            {
                string file;
                lock (Sync)
                {
                    file = GetLayoutFile(gridKey);
                }
                if (!File.Exists(file))
                    return false;
                // File.GetLastWriteTime returns local time.
                lastWriteLocal = File.GetLastWriteTime(file);
                return true;
            }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (IOException) { }
            catch (NotSupportedException) { }
            return false;
        }

        /// <summary>
        /// Deletes the saved-layout file of the grid for the current user.
        /// </summary>
        public static void Reset(string gridKey)
        {
            // No gridKey check here: a null key still resolves to a file name through
            // GetLayoutFile's fallback text.
            try
            {
                lock (Sync)
                {
                    string file = GetLayoutFile(gridKey);
                    if (File.Exists(file))
                        File.Delete(file);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (IOException) { }
            catch (NotSupportedException) { }
        }

        /// <summary>
        /// Asks every open layout owner to save its grid layout; returns how many succeeded.
        /// </summary>
        public static int SaveAllOpenOwners()
        {
            // Counts only the owners whose SaveGridLayoutNow call returned without throwing;
            // failures are traced with the owner's GridLayoutKey and the exception message.
            int count = 0;
            foreach (IMelroliaGridLayoutOwner owner in GetOpenOwners())
            {
                try
                {
                    owner.SaveGridLayoutNow();
                    count++;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(Localization2.UiStrings.bwO() + owner.GridLayoutKey + Localization2.UiStrings.KC() + ex.Message);
                }
            }
            return count;
        }

        /// <summary>
        /// Asks every open layout owner to reset its grid layout; returns how many succeeded.
        /// </summary>
        public static int ResetAllOpenOwners()
        {
            // Counts only the owners whose ResetGridLayout call returned without throwing;
            // failures are traced the same way as in SaveAllOpenOwners.
            int count = 0;
            foreach (IMelroliaGridLayoutOwner owner in GetOpenOwners())
            {
                try
                {
                    owner.ResetGridLayout();
                    count++;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(Localization2.UiStrings.bwo() + owner.GridLayoutKey + Localization2.UiStrings.KC() + ex.Message);
                }
            }
            return count;
        }

        /// <summary>
        /// Owners are copied into a list first, so the save and reset loops do not enumerate
        /// Application.OpenForms while calling into the owners.
        /// </summary>
        private static List<IMelroliaGridLayoutOwner> GetOpenOwners()
        {
            var owners = new List<IMelroliaGridLayoutOwner>();
            foreach (Form form in Application.OpenForms)
            {
                // Skips forms that are disposed or being disposed.
                if (form is IMelroliaGridLayoutOwner owner && !form.IsDisposed && !form.Disposing)
                    owners.Add(owner);
            }
            return owners;
        }
    }
}
