/*
 * Sends a drawer-kick pulse for receipts and manual opens, and decides when a pulse is due.
 * Settings read per POS id give the pin and timings, BuildEscPosPulseBytes turns them into a
 * 5-byte command, and PulseDrawer routes the bytes. The route is the first that applies of four: a
 * test sink delegate, a test log file, a file named inside the printer name, or the Windows
 * spooler in RAW mode. The invoice overloads skip the pulse when the drawer is disabled, and the
 * manual overloads check permission first and write an audit entry afterwards.
 */
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;

namespace RalveDor.AppClasses.Invoice
{
    public static class CashDrawerService
    {
        /// <summary>
        /// Each prefix gets the POS id appended, e.g. "Pos.CashDrawer.Pin.3", and the key is read
        /// from DaqiqSettingsService.
        /// </summary>
        public const string SettingKeyEnabledPrefix = "Pos.CashDrawer.Enabled.";
        public const string SettingKeyPinPrefix = "Pos.CashDrawer.Pin.";
        public const string SettingKeyOnMsPrefix = "Pos.CashDrawer.OnMs.";
        public const string SettingKeyOffMsPrefix = "Pos.CashDrawer.OffMs.";

        /// <summary>
        /// When set, PulseDrawer gives the bytes to this delegate and returns without trying any
        /// file or printer. Its exception becomes the error text.
        /// </summary>
        public static Action<string, byte[]> VirtualPrinterSink { get; set; }
        /// <summary>
        /// Checked second, after VirtualPrinterSink: each pulse is appended to this file as one
        /// line of hyphenated hex.
        /// </summary>
        public static string VirtualPrinterTestFile { get; set; }

        /// <summary>
        /// PulseDrawer adds every built command here, locking on the list itself, before it tries
        /// any output route, so failed attempts are recorded too.
        /// </summary>
        public static List<byte[]> LastSentBytes { get; } = new List<byte[]>();

        /// <summary>
        /// Sequential ANSI layout matching the Win32 DOC_INFO_1 structure that StartDocPrinter
        /// expects at level 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class PrinterDocInfo
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// ANSI winspool entry points. SetLastError lets Marshal.GetLastWin32Error report why
        /// OpenPrinter failed.
        /// </summary>
        private static class PrinterNative
        {
            [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

            [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool ClosePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] PrinterDocInfo di);

            [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool EndDocPrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool StartPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool EndPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
            public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
        }

        /// <summary>
        /// Copies the bytes to unmanaged memory, then nests open printer, start doc, start page and
        /// write, and closes them in reverse order. The result is only WritePrinter's return value.
        /// An exception or an OpenPrinter failure fills error.
        /// </summary>
        private static bool SendRawBytesToPrinter(string szPrinterName, byte[] bytes, out string error)
        {
            error = null;
            // Empty or null input counts as success and sends nothing.
            if (bytes == null || bytes.Length == 0) return true;

            IntPtr unmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, unmanagedBytes, bytes.Length);
            IntPtr hPrinter;
            // The "RAW" data type makes the spooler pass the bytes to the device untouched, so the
            // printer sees the ESC/POS command as is.
            PrinterDocInfo di = new PrinterDocInfo { pDocName = "Cash drawer", pDataType = "RAW" };
            bool success = false;

            try
            {
                if (PrinterNative.OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
                {
                    if (PrinterNative.StartDocPrinter(hPrinter, 1, di))
                    {
                        if (PrinterNative.StartPagePrinter(hPrinter))
                        {
                            int written;
                            success = PrinterNative.WritePrinter(hPrinter, unmanagedBytes, bytes.Length, out written);
                            // The page and document are ended even when the write fails, so the
                            // spooler job is always completed once it has started.
                            PrinterNative.EndPagePrinter(hPrinter);
                        }
                        PrinterNative.EndDocPrinter(hPrinter);
                    }
                    PrinterNative.ClosePrinter(hPrinter);
                }
                else
                {
                    int err = Marshal.GetLastWin32Error();
                    error = string.Format(StrMessages.Get("CashDrawerOpenPrinterFailed"), szPrinterName, err);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                success = false;
            }
            finally
            {
                // The unmanaged copy is freed on every path, including exceptions.
                Marshal.FreeCoTaskMem(unmanagedBytes);
            }
            return success;
        }

        /// <summary>
        /// Builds the ESC/POS "ESC p m t1 t2" pulse. Any pin other than 1 maps to 0, and the times
        /// are sent in 2 ms units clamped to 1..255. Example: onMs 50 gives 25 (0x19), onMs 1 gives
        /// 0 and is raised to 1, and onMs 1000 gives 500 and is cut to 255.
        /// </summary>
        public static byte[] BuildEscPosPulseBytes(int pin = 0, int onMs = 50, int offMs = 50)
        {
            byte m = (byte)(pin == 1 ? 1 : 0);
            byte t1 = (byte)Math.Min(255, Math.Max(1, onMs / 2));
            byte t2 = (byte)Math.Min(255, Math.Max(1, offMs / 2));
            return new byte[] { 0x1B, 0x70, m, t1, t2 };
        }

        /// <summary>
        /// Uses pin 0 with 50 ms on and 50 ms off, the same defaults GetDrawerSettings falls back
        /// to.
        /// </summary>
        public static bool PulseDrawer(string printerName, out string error)
        {
            return PulseDrawer(printerName, 0, 50, 50, out error);
        }

        /// <summary>
        /// Returns at the first route that applies. The blank-name check comes after the three
        /// virtual routes, so a blank printer name still succeeds when a sink or test file is set.
        /// </summary>
        public static bool PulseDrawer(string printerName, int pin, int onMs, int offMs, out string error)
        {
            error = null;
            byte[] bytes = BuildEscPosPulseBytes(pin, onMs, offMs);

            lock (LastSentBytes)
            {
                LastSentBytes.Add(bytes);
            }

            if (VirtualPrinterSink != null)
            {
                try
                {
                    VirtualPrinterSink(printerName, bytes);
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(VirtualPrinterTestFile))
            {
                try
                {
                    // With the defaults the line reads "1B-70-00-19-19".
                    File.AppendAllText(VirtualPrinterTestFile, BitConverter.ToString(bytes) + Environment.NewLine);
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            // The printer name carries a file path after its first five characters. That file is
            // overwritten with just the command bytes.
            if (!string.IsNullOrWhiteSpace(printerName) && printerName.StartsWith(StrMessages.Get("CashDrawerVirtualPort"), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.WriteAllBytes(printerName.Substring(5).Trim(), bytes);
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(printerName))
            {
                error = StrMessages.Get("CashDrawerNoPrinterName");
                return false;
            }

            return SendRawBytesToPrinter(printerName, bytes, out error);
        }

        /// <summary>
        /// A drawer is enabled by default: a missing or blank setting, or any exception, gives
        /// true. Only a value matching one of the two "false" strings, ignoring case and
        /// surrounding spaces, disables it.
        /// </summary>
        public static bool IsCashDrawerEnabled(int posId)
        {
            try
            {
                string val = DaqiqSettingsService.GetString(SettingKeyEnabledPrefix + posId, null);
                if (string.IsNullOrWhiteSpace(val)) return true;
                return !val.Trim().Equals(StrMessages.Get("CashDrawerFalse"), StringComparison.OrdinalIgnoreCase) && !val.Trim().Equals(StrMessages.Get("CashDrawerZero"), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Each value is parsed on its own, and an unparsable or missing one keeps its default of
        /// 0, 50 or 50. No range check is made here. BuildEscPosPulseBytes clamps the values later.
        /// </summary>
        public static (int pin, int onMs, int offMs) GetDrawerSettings(int posId)
        {
            int pin = 0;
            int onMs = 50;
            int offMs = 50;

            try
            {
                string pinStr = DaqiqSettingsService.GetString(SettingKeyPinPrefix + posId, null);
                if (int.TryParse(pinStr, out int p)) pin = p;

                string onMsStr = DaqiqSettingsService.GetString(SettingKeyOnMsPrefix + posId, null);
                if (int.TryParse(onMsStr, out int onMsVal)) onMs = onMsVal;

                string offMsStr = DaqiqSettingsService.GetString(SettingKeyOffMsPrefix + posId, null);
                if (int.TryParse(offMsStr, out int offMsVal)) offMs = offMsVal;
            }
            catch { }

            return (pin, onMs, offMs);
        }

        public static bool TryPulseForInvoice(RalveDor.Invoice inv)
        {
            return TryPulseForInvoice(inv, out _);
        }

        /// <summary>
        /// True also means the pulse was skipped on purpose (drawer disabled, or nothing paid).
        /// False comes only from a null invoice or a failed pulse, and in the failure case message
        /// holds the reason.
        /// </summary>
        public static bool TryPulseForInvoice(RalveDor.Invoice inv, out string message)
        {
            message = null;
            if (inv == null) return false;

            // An invoice without a POS id uses the settings stored under id 0.
            int posId = inv.PosID ?? 0;
            if (!IsCashDrawerEnabled(posId))
            {
                return true;
            }

            // Skips only when nothing was paid on a positive total. A zero-total invoice with zero
            // paid still opens the drawer.
            if (inv.PaidAmount <= 0 && inv.TotalAmount > 0) return true;

            // Falls back to the system default printer when the terminal has no receipt printer.
            // If both are missing, the name stays blank and PulseDrawer fails unless a virtual
            // route is set.
            string printerName = PosTerminalService.GetCurrentMachineReceiptPrinterName();
            if (string.IsNullOrWhiteSpace(printerName))
            {
                try
                {
                    PrinterSettings ps = new PrinterSettings();
                    if (ps.IsValid) printerName = ps.PrinterName;
                }
                catch { }
            }

            var (pin, onMs, offMs) = GetDrawerSettings(posId);
            if (!PulseDrawer(printerName, pin, onMs, offMs, out string err))
            {
                message = StrMessages.Get("CashDrawerPulseFailedPrefix") + err;
                DaqiqErrorHandling.TryLogException(new InvalidOperationException(message), DaqiqErrorCategory.Printing, StrMessages.Get("CashDrawerLogScreen"), null, null, message, null, null, null, DaqiqErrorSeverity.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the invoice overload, this one has no payment check and no printer fallback: it
        /// pulses on the given name as is.
        /// </summary>
        public static bool TryPulseForInvoice(int posId, string defaultPrinterName, out string message)
        {
            message = null;
            if (!IsCashDrawerEnabled(posId))
            {
                return true;
            }

            var (pin, onMs, offMs) = GetDrawerSettings(posId);
            if (!PulseDrawer(defaultPrinterName, pin, onMs, offMs, out string err))
            {
                message = StrMessages.Get("CashDrawerPulseFailedPrefix") + err;
                DaqiqErrorHandling.TryLogException(new InvalidOperationException(message), DaqiqErrorCategory.Printing, StrMessages.Get("CashDrawerLogScreen"), null, null, message, null, null, null, DaqiqErrorSeverity.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Grants access in order: role id 1, then the OpenCashDrawer action on the cash drawer
        /// screen, then the CanOpenCashDrawer flag of that screen's record.
        /// </summary>
        public static bool CanOpenCashDrawer(int userId = 0)
        {
            if (Auth.CurrentUser != null && Auth.CurrentUser.RoleID == 1)
            {
                return true;
            }

            if (PermissionService.Has(StrMessages.Get("CashDrawerScreenKey"), PermAction.OpenCashDrawer))
            {
                return true;
            }

            var rec = PermissionService.For(StrMessages.Get("CashDrawerScreenKey"));
            if (rec != null && rec.CanOpenCashDrawer)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A blank terminal name becomes the machine name, and the printer is resolved the same way
        /// as in TryPulseForInvoice before calling the four-argument overload.
        /// </summary>
        public static bool ManualOpenDrawer(int userId, string terminalName, out string message)
        {
            if (string.IsNullOrWhiteSpace(terminalName))
                terminalName = Environment.MachineName;

            string printerName = PosTerminalService.GetCurrentMachineReceiptPrinterName();
            if (string.IsNullOrWhiteSpace(printerName))
            {
                try
                {
                    PrinterSettings ps = new PrinterSettings();
                    if (ps.IsValid) printerName = ps.PrinterName;
                }
                catch { }
            }

            return ManualOpenDrawer(userId, terminalName, printerName, out message);
        }

        /// <summary>فتح الدرج وعرض الرسالة عبر ClsMain.</summary>
        public static bool ManualOpenDrawer(IWin32Window owner, string callerDescription)
        {
            string msg;
            // The success or error message from the inner call is shown. The generic texts are
            // used only when that message is null.
            bool ok = ManualOpenDrawer(AppSettings2.Default.CurrentUserID, Environment.MachineName, out msg);
            if (ok)
                ClsMain.Instance.ShowAlert(msg ?? StrMessages.Get("CashDrawerManualOpenSuccess"));
            else
                ClsMain.Instance.ShowValidationAlert(msg ?? StrMessages.Get("CashDrawerManualOpenGenericError"));
            return ok;
        }

        /// <summary>
        /// Order: permission check, pulse, audit. A pulse failure is logged as an error and stops
        /// before auditing. An audit failure is logged as a warning and the open still reports
        /// success.
        /// </summary>
        public static bool ManualOpenDrawer(int userId, string terminalName, string printerName, out string message)
        {
            message = null;
            if (!CanOpenCashDrawer(userId))
            {
                message = StrMessages.Get("CashDrawerPermDenied");
                return false;
            }

            // Manual opens always use the pin and timing stored for POS id 0.
            var (pin, onMs, offMs) = GetDrawerSettings(0);
            if (!PulseDrawer(printerName, pin, onMs, offMs, out string err))
            {
                message = StrMessages.Get("CashDrawerManualPrinterFailed") + err;
                DaqiqErrorHandling.TryLogException(new InvalidOperationException(message), DaqiqErrorCategory.Printing, StrMessages.Get("CashDrawerLogOpenScreen"), null, null, message, null, null, null, DaqiqErrorSeverity.Error);
                return false;
            }

            try
            {
                var auditTrail = new AuditTrailService();
                // The audited user is userId when positive, otherwise the current user, or 1 when
                // no one is logged in.
                auditTrail.Log(StrMessages.Get("CashDrawerAuditModuleCashDrawer"), StrMessages.Get("CashDrawerAuditActionCashDrawerOpened"), terminalName ?? Environment.MachineName, StrMessages.Get("CashDrawerAuditManualPrefix") + (terminalName ?? Environment.MachineName) + StrMessages.Get("CashDrawerAuditManualSuffix"), userId <= 0 ? (Auth.CurrentUser == null ? 1 : Auth.CurrentUser.UserID) : userId);
            }
            catch (Exception auditEx)
            {
                DaqiqErrorHandling.TryLogException(auditEx, DaqiqErrorCategory.Security, StrMessages.Get("CashDrawerLogOpenAuditScreen"), null, null, StrMessages.Get("CashDrawerLogOpenAuditMessage"), null, null, null, DaqiqErrorSeverity.Warning);
            }

            message = StrMessages.Get("CashDrawerManualOpenSuccess");
            return true;
        }
    }
}
