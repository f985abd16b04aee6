/*
 * Parks POS carts as JSON files, one per sale id, in a folder under local application data, so
 * they can be listed and resumed later. Save fills in the scope and terminal, enforces a
 * per-terminal limit by listing first, and writes through a temporary file. Listing reads every
 * file and keeps those matching the scope, the terminal and, unless in supervisor mode, the user.
 * Get and Delete address a file directly by id, and clearing a shift combines List and Delete.
 */
using RalveDor.Classes;
using RalveDor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RalveDor.AppClasses.Invoice
{
    /// <summary>
    /// The Id names the storage file. By default it is a new GUID in "N" format, 32 hex digits
    /// without hyphens.
    /// </summary>
    public class PosSuspendedSale
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        
        // Context of where it was created
        public string ScopeKey { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string TerminalName { get; set; } // Machine name
        
        // Customer
        public int CustomerAccountId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerAddress { get; set; }
        public int? PriceTier { get; set; }
        public bool IsServiceSale { get; set; }
        
        // Invoice fields
        public int InvoiceType { get; set; } = 1;
        public int PayMode { get; set; }
        public int SaleMode { get; set; }
        public int TableNo { get; set; }
        public int? DailyOrderNo { get; set; }
        public DateTime? BusinessDay { get; set; }
        public string OrderNotes { get; set; }
        public int StoreId { get; set; }
        public int CostCenterId { get; set; }
        public string Notes { get; set; }
        
        // Lines
        public List<PosSuspendedLine> Lines { get; set; } = new List<PosSuspendedLine>();
        
        // Amounts
        public decimal CartTotal { get; set; }
        /// <summary>
        /// Local time. ListSuspendedSales sorts on it, newest first.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public class PosSuspendedLine
    {
        public int ItemID { get; set; }
        public string Barcode { get; set; }
        public string ItemName { get; set; }
        public int UnitID { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal? DiscountPercent { get; set; }
        public decimal Total { get; set; }
        public decimal Cost { get; set; }
        public bool IsGift { get; set; }
        public string Notes { get; set; }
    }

    public static class PosSuspendedSalesService
    {
        /// <summary>
        /// Counted against all users on the same scope and terminal, because SaveSuspendedSale
        /// lists in supervisor mode.
        /// </summary>
        public const int DefaultMaxSuspendedPerTerminal = 20;

        /// <summary>
        /// Creates the folder on first use. Every access builds the path again.
        /// </summary>
        private static string StorageDirectory
        {
            get
            {
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StrMessages.Get("PosSuspendedDirApp"), StrMessages.Get("PosSuspendedDirPos"), StrMessages.Get("PosSuspendedDirFolder"));
                if (!Directory.Exists(baseDir))
                    Directory.CreateDirectory(baseDir);
                return baseDir;
            }
        }

        /// <summary>
        /// The current database context key separates parked sales per database. A null key or any
        /// exception falls back to the legacy scope name.
        /// </summary>
        public static string ResolveCurrentScopeKey()
        {
            try
            {
                return DaqiqDatabaseContext.CurrentKey ?? StrMessages.Get("PosSuspendedScopeLegacy");
            }
            catch
            {
                return StrMessages.Get("PosSuspendedScopeLegacy");
            }
        }

        /// <summary>
        /// A null sale or one with no lines is refused. A sale already stored under the same id is
        /// counted towards the limit too, so with 20 stored a re-save of one of them is also
        /// refused.
        /// </summary>
        public static bool SaveSuspendedSale(PosSuspendedSale sale, out string errorMessage)
        {
            errorMessage = null;
            if (sale == null || sale.Lines == null || sale.Lines.Count == 0)
            {
                errorMessage = StrMessages.Get("PosSuspendedEmptyCartError");
                return false;
            }

            if (string.IsNullOrWhiteSpace(sale.ScopeKey))
                sale.ScopeKey = ResolveCurrentScopeKey();
                
            if (string.IsNullOrWhiteSpace(sale.TerminalName))
                sale.TerminalName = Environment.MachineName;

            // Check if we exceed max suspended sales per terminal
            int currentCount = ListSuspendedSales(sale.ScopeKey, sale.UserId, sale.TerminalName, true).Count;
            if (currentCount >= DefaultMaxSuspendedPerTerminal)
            {
                errorMessage = string.Format(StrMessages.Get("PosSuspendedMaxLimitError"), DefaultMaxSuspendedPerTerminal);
                return false;
            }

            if (string.IsNullOrWhiteSpace(sale.Id))
                sale.Id = Guid.NewGuid().ToString("N");

            try
            {
                string filePath = Path.Combine(StorageDirectory, sale.Id + StrMessages.Get("PosSuspendedFileExtJson"));
                // Writing to a temporary file beside the target and then swapping it in with
                // File.Replace or File.Move means the target file is never seen half-written.
                string tempPath = filePath + StrMessages.Get("PosSuspendedTmpPrefix") + Guid.NewGuid().ToString("N") + StrMessages.Get("PosSuspendedTmpSuffix");
                string json = JsonConvert.SerializeObject(sale, Formatting.Indented);
                File.WriteAllText(tempPath, json, Encoding.UTF8);

                if (File.Exists(filePath))
                    File.Replace(tempPath, filePath, null);
                else
                    File.Move(tempPath, filePath);

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = StrMessages.Get("PosSuspendedSaveErrorPrefix") + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Any file that fails to read or parse is skipped silently. The user filter applies only
        /// when not in supervisor mode and both the stored and the given user ids are positive, so
        /// sales saved with user 0 are visible to everyone on the terminal.
        /// </summary>
        public static List<PosSuspendedSale> ListSuspendedSales(string scopeKey, int userId, string terminalName, bool isSupervisor)
        {
            var items = new List<PosSuspendedSale>();
            if (!Directory.Exists(StorageDirectory))
                return items;

            string scope = !string.IsNullOrWhiteSpace(scopeKey) ? scopeKey : ResolveCurrentScopeKey();
            string term = !string.IsNullOrWhiteSpace(terminalName) ? terminalName : Environment.MachineName;

            string[] files = Directory.GetFiles(StorageDirectory, StrMessages.Get("PosSuspendedFilePattern"));
            foreach (var file in files)
            {
                try
                {
                    string json = File.ReadAllText(file, Encoding.UTF8);
                    var sale = JsonConvert.DeserializeObject<PosSuspendedSale>(json);
                    if (sale == null) continue;

                    // Filter by scope
                    if (!string.Equals(sale.ScopeKey, scope, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Filter by terminal
                    if (!string.Equals(sale.TerminalName, term, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Filter by user unless supervisor
                    if (!isSupervisor && sale.UserId > 0 && userId > 0 && sale.UserId != userId)
                        continue;

                    items.Add(sale);
                }
                catch
                {
                    // Skip corrupted files
                }
            }

            return items.OrderByDescending(x => x.CreatedAt).ToList();
        }

        /// <summary>
        /// The id is trimmed before it is used as a file name. Null comes back for a blank id, a
        /// missing file, or unreadable JSON.
        /// </summary>
        public static PosSuspendedSale GetSuspendedSale(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            string filePath = Path.Combine(StorageDirectory, id.Trim() + StrMessages.Get("PosSuspendedFileExtJson"));
            if (!File.Exists(filePath)) return null;

            try
            {
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                return JsonConvert.DeserializeObject<PosSuspendedSale>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing file counts as deleted. False comes only for a blank id or when the delete
        /// throws.
        /// </summary>
        public static bool DeleteSuspendedSale(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            string filePath = Path.Combine(StorageDirectory, id.Trim() + StrMessages.Get("PosSuspendedFileExtJson"));
            if (!File.Exists(filePath)) return true;

            try
            {
                File.Delete(filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>حذف كل الفواتير المعلّقة لهذا المستخدم/الجهاز (عند إقفال الوردية).</summary>
        public static int ClearSuspendedSalesForShift(string scopeKey, int userId, string terminalName)
        {
            // A user id of 0 or less switches to supervisor mode and clears every user's sales on
            // the terminal. The result counts the files actually deleted: with 3 matches and one
            // locked file it returns 2.
            var list = ListSuspendedSales(scopeKey, userId, terminalName, isSupervisor: userId <= 0);
            int n = 0;
            if (list != null)
            {
                foreach (var s in list)
                {
                    if (string.IsNullOrEmpty(s.Id)) continue;
                    if (DeleteSuspendedSale(s.Id))
                        n++;
                }
            }
            return n;
        }
    }
}
