using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RalveDor.AppClasses.Sharing
{
    /// <summary>
    /// تجهيز ومشاركة واتساب العميل.
    /// </summary>
    public sealed class WhatsAppShareService
    {
        /// <summary>
        /// Mode names as stored. The mode logic below compares against the values from
        /// Localization2.UiStrings, not these constants.
        /// </summary>
        public const string ModeAuto = "Auto";
        public const string ModeCloudApi = "CloudApi";
        public const string ModeHttpGateway = "HttpGateway";
        public const string ModeLocal = "Local";
        /// <summary>Run-log statuses of the automated sends.</summary>
        public const string SyncStatusSuccess = "Success";
        public const string SyncStatusFailed = "Failed";

        /// <summary>
        /// CF_HDROP is the Windows file-list clipboard format. Clipboard memory must be allocated
        /// moveable, and zero-init leaves any unwritten bytes as zero.
        /// </summary>
        private const uint CF_HDROP = 15;
        private const uint GMEM_MOVEABLE = 2;
        private const uint GMEM_ZEROINIT = 0x40;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        private static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Callback for EnumWindows: return true to keep enumerating, false to stop.
        /// </summary>
        private delegate bool WindowEnumProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Matches the DROPFILES header: five 4-byte fields, 20 bytes in all, with the UTF-16 path
        /// list following directly after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DropFiles
        {
            public int pFiles;
            public int PointX;
            public int PointY;
            public int IsNonClientArea;
            public int fWide;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumWindows(WindowEnumProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

        private const byte VK_CONTROL = 0x11;
        private const byte VK_V = 0x56;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        /// <summary>
        /// Turns the saved mode into the one actually usable. A failed or null settings read counts
        /// as Auto. An explicit provider mode drops to Local when that provider is not configured.
        /// Auto prefers the HTTP gateway over the Cloud API.
        /// </summary>
        public static string GetEffectiveProviderMode()
        {
            var saved = Localization2.UiStrings.WhatsAppProviderModeAuto();
            try { saved = RalveDor.Models.DaqiqSettingsService.GetString(Localization2.UiStrings.WhatsAppProviderModeKey(), Localization2.UiStrings.WhatsAppProviderModeAuto()) ?? Localization2.UiStrings.WhatsAppProviderModeAuto(); }
            catch { saved = Localization2.UiStrings.WhatsAppProviderModeAuto(); }
            // Without trimming, a stored value with stray whitespace would match no mode and be
            // treated as Auto.
            saved = saved.Trim();

            // An explicit Local choice wins even when a provider is configured.
            if (string.Equals(saved, Localization2.UiStrings.WhatsAppProviderModeLocal(), StringComparison.OrdinalIgnoreCase))
                return Localization2.UiStrings.WhatsAppProviderModeLocal();
            if (string.Equals(saved, Localization2.UiStrings.WhatsAppProviderModeHttpGateway(), StringComparison.OrdinalIgnoreCase))
                return WhatsAppGatewayClient.IsConfigured() ? Localization2.UiStrings.WhatsAppProviderModeHttpGateway() : Localization2.UiStrings.WhatsAppProviderModeLocal();
            if (string.Equals(saved, Localization2.UiStrings.WhatsAppProviderModeCloudApi(), StringComparison.OrdinalIgnoreCase))
                return WhatsAppCloudApiClient.IsConfigured() ? Localization2.UiStrings.WhatsAppProviderModeCloudApi() : Localization2.UiStrings.WhatsAppProviderModeLocal();

            // Auto
            if (WhatsAppGatewayClient.IsConfigured()) return Localization2.UiStrings.WhatsAppProviderModeHttpGateway();
            if (WhatsAppCloudApiClient.IsConfigured()) return Localization2.UiStrings.WhatsAppProviderModeCloudApi();
            return Localization2.UiStrings.WhatsAppProviderModeLocal();
        }

        public static bool IsAutomatedProviderConfigured()
        {
            var mode = GetEffectiveProviderMode();
            return mode == Localization2.UiStrings.WhatsAppProviderModeHttpGateway() || mode == Localization2.UiStrings.WhatsAppProviderModeCloudApi();
        }

        /// <summary>
        /// Uses the effective mode, so a chosen but unconfigured provider is shown as Local.
        /// </summary>
        public static string GetActiveProviderArabicTitle()
        {
            var mode = GetEffectiveProviderMode();
            if (mode == Localization2.UiStrings.WhatsAppProviderModeHttpGateway()) return Localization2.UiStrings.ProviderTitleHttpGateway();
            if (mode == Localization2.UiStrings.WhatsAppProviderModeCloudApi()) return Localization2.UiStrings.ProviderTitleCloudApi();
            return Localization2.UiStrings.ProviderTitleLocal();
        }

        public string NormalizePhone(string raw)
            => InternationalPhoneNumber.Normalize(raw, DefaultCountryCode());

        public static bool TryNormalizeValidPhone(string raw, out string normalized)
        {
            normalized = InternationalPhoneNumber.Normalize(raw, DefaultCountryCode());
            // Requires at least 10 characters, which is stricter than the 8 checked in Share.
            return normalized.Length >= 10 && InternationalPhoneNumber.IsUsable(normalized);
        }

        /// <summary>
        /// A blank value, or an exception while reading settings, yields the default code.
        /// Otherwise the saved value is returned trimmed.
        /// </summary>
        public static string DefaultCountryCode()
        {
            try
            {
                var v = RalveDor.Models.DaqiqSettingsService.GetString(Localization2.UiStrings.AgentCountryCodeKey(), Localization2.UiStrings.AgentCountryCodeDefault());
                return string.IsNullOrWhiteSpace(v) ? Localization2.UiStrings.AgentCountryCodeDefault() : v.Trim();
            }
            catch (Exception)
            {
                return Localization2.UiStrings.AgentCountryCodeDefault();
            }
        }

        /// <summary>
        /// SentAutomatically is true only when a provider accepted the send. When it is false, the
        /// user still has to finish in WhatsApp.
        /// </summary>
        public sealed class ShareOutcome
        {
            public bool SentAutomatically { get; set; }
            public string UserMessage { get; set; } = string.Empty;
        }

        /// <summary>
        /// Phone and file are checked before any provider is tried, and failures there throw rather
        /// than return an outcome. With allowLocalFallback false, a provider error propagates
        /// unchanged.
        /// </summary>
        public ShareOutcome Share(string rawPhone, string message, string pdfPath, bool allowLocalFallback = true, string? templateKey = null, System.Collections.Generic.IDictionary<string, string>? templateVariables = null)
        {
            var phone = NormalizePhone(rawPhone);
            if (phone.Length < 8 || !InternationalPhoneNumber.IsUsable(phone))
                throw new InvalidOperationException(Localization2.UiStrings.ProviderInvalidPhone());
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
                throw new FileNotFoundException(Localization2.UiStrings.ProviderPdfNotFound(), pdfPath);

            var mode = GetEffectiveProviderMode();
            if (mode == Localization2.UiStrings.WhatsAppProviderModeHttpGateway())
            {
                try
                {
                    WhatsAppGatewayClient.SendMediaFile(phone, pdfPath, message);
                    return new ShareOutcome { SentAutomatically = true, UserMessage = $"{Localization2.UiStrings.WamGatewaySuccessPrefix()}{phone}{Localization2.UiStrings.ProviderSuccessSuffix()}" };
                }
                catch (Exception ex)
                {
                    // Without fallback, the original exception is rethrown. With fallback, it is
                    // logged and execution continues to the local path below.
                    if (!allowLocalFallback) throw;
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, Localization2.UiStrings.WamLogHttpGatewayShare(), null, Localization2.UiStrings.WamLogSource(), Localization2.UiStrings.WamErrCodeHttpGatewayShare());
                    // fall through to local
                }
            }
            else if (mode == Localization2.UiStrings.WhatsAppProviderModeCloudApi())
            {
                try
                {
                    var metaName = string.IsNullOrWhiteSpace(templateKey) ? string.Empty : MelroliaWhatsAppTemplateService.GetMetaTemplateName(templateKey);

                    // With no fallback and a template name, the template is sent straight away
                    // instead of trying a free-form document first.
                    if (!allowLocalFallback && !string.IsNullOrWhiteSpace(metaName))
                    {
                        var vars = MelroliaWhatsAppTemplateService.ExtractOrderedMetaParameters(templateKey, templateVariables);
                        WhatsAppCloudApiClient.SendTemplateMessage(phone, metaName, MelroliaWhatsAppTemplateService.GetMetaTemplateLanguage(), vars, pdfPath);
                    }
                    else
                    {
                        try
                        {
                            WhatsAppCloudApiClient.SendDocument(phone, pdfPath, message);
                        }
                        catch (Exception ex)
                        {
                            // Only the 24-hour-window error, and only when a template name exists,
                            // retries as a template carrying the PDF. Any other error reaches the
                            // outer catch.
                            if (!string.IsNullOrWhiteSpace(metaName) && WhatsAppCloudApiClient.IsOutside24HourWindowException(ex))
                            {
                                var vars = MelroliaWhatsAppTemplateService.ExtractOrderedMetaParameters(templateKey, templateVariables);
                                WhatsAppCloudApiClient.SendTemplateMessage(phone, metaName, MelroliaWhatsAppTemplateService.GetMetaTemplateLanguage(), vars, pdfPath);
                            }
                            else throw;
                        }
                    }

                    return new ShareOutcome { SentAutomatically = true, UserMessage = $"{Localization2.UiStrings.WamMetaSuccessPrefix()}{phone}{Localization2.UiStrings.ProviderSuccessSuffix()}" };
                }
                catch (Exception ex)
                {
                    if (!allowLocalFallback) throw;
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, Localization2.UiStrings.WamLogCloudApiShare(), null, Localization2.UiStrings.WamLogSource(), Localization2.UiStrings.WamErrCodeCloudApiShare());
                    // fall through to local
                }
            }

            // With fallback disallowed this is reached only in Local mode, because provider
            // failures have already rethrown.
            if (!allowLocalFallback)
                throw new InvalidOperationException(Localization2.UiStrings.WamAutoProviderFailed());

            return OpenPreparedShare(phone, message, pdfPath);
        }

        public ShareOutcome ShareText(string rawPhone, string message, bool allowLocalFallback = true, string? templateKey = null, System.Collections.Generic.IDictionary<string, string>? templateVariables = null)
        {
            var phone = NormalizePhone(rawPhone);
            if (phone.Length < 8 || !InternationalPhoneNumber.IsUsable(phone))
                throw new InvalidOperationException(Localization2.UiStrings.ProviderInvalidPhone());
            if (string.IsNullOrWhiteSpace(message))
                throw new InvalidOperationException(Localization2.UiStrings.ProviderMessageEmpty());

            var mode = GetEffectiveProviderMode();
            if (mode == Localization2.UiStrings.WhatsAppProviderModeHttpGateway())
            {
                try
                {
                    WhatsAppGatewayClient.SendTextMessage(phone, message);
                    return new ShareOutcome { SentAutomatically = true, UserMessage = $"{Localization2.UiStrings.WamTextSentPrefix()}{phone}{Localization2.UiStrings.ProviderSuccessSuffix()}" };
                }
                catch (Exception ex)
                {
                    if (!allowLocalFallback) throw;
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, Localization2.UiStrings.WamLogHttpGatewayText(), null, Localization2.UiStrings.WamLogSource(), Localization2.UiStrings.WamErrCodeHttpGatewayText());
                    // fall through to local
                }
            }
            else if (mode == Localization2.UiStrings.WhatsAppProviderModeCloudApi())
            {
                try
                {
                    var metaName = string.IsNullOrWhiteSpace(templateKey) ? string.Empty : MelroliaWhatsAppTemplateService.GetMetaTemplateName(templateKey);

                    // Same routing as Share. The text template sends no attachment, hence the null
                    // document.
                    if (!allowLocalFallback && !string.IsNullOrWhiteSpace(metaName))
                    {
                        var vars = MelroliaWhatsAppTemplateService.ExtractOrderedMetaParameters(templateKey, templateVariables);
                        WhatsAppCloudApiClient.SendTemplateMessage(phone, metaName, MelroliaWhatsAppTemplateService.GetMetaTemplateLanguage(), vars, null);
                    }
                    else
                    {
                        try
                        {
                            WhatsAppCloudApiClient.SendTextMessage(phone, message);
                        }
                        catch (Exception ex)
                        {
                            if (!string.IsNullOrWhiteSpace(metaName) && WhatsAppCloudApiClient.IsOutside24HourWindowException(ex))
                            {
                                var vars = MelroliaWhatsAppTemplateService.ExtractOrderedMetaParameters(templateKey, templateVariables);
                                WhatsAppCloudApiClient.SendTemplateMessage(phone, metaName, MelroliaWhatsAppTemplateService.GetMetaTemplateLanguage(), vars, null);
                            }
                            else throw;
                        }
                    }

                    return new ShareOutcome { SentAutomatically = true, UserMessage = $"{Localization2.UiStrings.WamMetaTextSentPrefix()}{phone}{Localization2.UiStrings.ProviderSuccessSuffix()}" };
                }
                catch (Exception ex)
                {
                    if (!allowLocalFallback) throw;
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, Localization2.UiStrings.WamLogCloudApiText(), null, Localization2.UiStrings.WamLogSource(), Localization2.UiStrings.WamErrCodeCloudApiText());
                    // fall through to local
                }
            }

            if (!allowLocalFallback)
                throw new InvalidOperationException(Localization2.UiStrings.WamAutoProviderFailed());

            return OpenPreparedText(phone, message);
        }

        /// <summary>
        /// Never sends anything. It only opens the chat with the message prefilled.
        /// </summary>
        public ShareOutcome OpenPreparedText(string rawPhone, string message)
        {
            var phone = NormalizePhone(rawPhone);
            // Local opening needs at least 10 characters, so a 8- or 9-character number that
            // passed ShareText's check throws here.
            if (phone.Length < 10)
                throw new InvalidOperationException(Localization2.UiStrings.ProviderInvalidPhone());

            OpenChat(phone, message);
            return new ShareOutcome { SentAutomatically = false, UserMessage = Localization2.UiStrings.ProviderOpenChatOnly() };
        }

        public ShareOutcome OpenPreparedShare(string rawPhone, string message, string pdfPath)
        {
            var phone = NormalizePhone(rawPhone);
            // The same 10-character minimum applies, so a number accepted by Share's 8-character
            // check can still throw here.
            if (phone.Length < 10)
                throw new InvalidOperationException(Localization2.UiStrings.ProviderInvalidPhone());
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
                throw new FileNotFoundException(Localization2.UiStrings.ProviderPdfNotFound(), pdfPath);

            // The clipboard is filled before the chat opens. Visibility is sampled before
            // OpenChat, since opening may show the window. The UI context is captured here because
            // the background assist runs without one.
            var clipboardReady = SetClipboardIfPossible(pdfPath);
            var whatsappWasVisibleBeforeOpen = IsWhatsAppWindowVisible();
            var ui = SynchronizationContext.Current;
            var chatOpened = OpenChat(phone, message);

            // The paste assist runs only when the Store app protocol was used. OpenChat returns
            // false for the web link, so nothing is pasted into a browser.
            if (clipboardReady && chatOpened)
            {
                StartWhatsAppSendAssistAfterOpen(pdfPath, whatsappWasVisibleBeforeOpen, ui);
                return new ShareOutcome { SentAutomatically = false, UserMessage = Localization2.UiStrings.ProviderChatOpenedPasteAssist() };
            }

            if (!clipboardReady)
            {
                var opened = OpenFolderWithSelectedFile(pdfPath);
                // If Explorer cannot be started, the path is appended to the message so the user
                // can locate the file.
                return new ShareOutcome { SentAutomatically = false, UserMessage = opened ? Localization2.UiStrings.ProviderPdfFolderOpened() : Localization2.UiStrings.ProviderPdfAttachFallback() + pdfPath };
            }

            // The chat was opened through the web link. The file may be on the clipboard, but the
            // folder is shown for manual attaching.
            OpenFolderWithSelectedFile(pdfPath);
            return new ShareOutcome { SentAutomatically = false, UserMessage = Localization2.UiStrings.ProviderOpenWhatsAppOnly() };
        }

        private static bool OpenFolderWithSelectedFile(string pdfPath)
        {
            try
            {
                // The quotes keep a path with spaces as one argument; "/select," highlights the
                // file in its folder.
                Process.Start("explorer.exe", "/select," + $"\"{pdfPath}\"");
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The presence of the protocol's registry key is taken to mean the Store app can handle
        /// its URI. Any registry error counts as absent.
        /// </summary>
        private static bool IsStoreWhatsAppProtocolAvailable()
        {
            try
            {
                using var key = Registry.ClassesRoot.OpenSubKey(Localization2.UiStrings.ProviderStoreProtocolKey());
                return key != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool OpenChat(string phone, string message)
        {
            // Escaped so spaces, '&' and non-ASCII text survive inside the URI query. A null
            // message becomes empty text.
            var text = Uri.EscapeDataString(message ?? string.Empty);

            if (IsStoreWhatsAppProtocolAvailable())
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Localization2.UiStrings.ProviderWhatsAppUriScheme() + phone + Localization2.UiStrings.ProviderSendScheme() + text) { UseShellExecute = true });
                    return true;
                }
                catch
                {
                    // fallback
                }
            }

            // This is outside any try, so a failure to launch propagates to the caller. It returns
            // false even on success to report that the Store app path was not used.
            Process.Start(new ProcessStartInfo($"{Localization2.UiStrings.ProviderApiUri()}{phone}{Localization2.UiStrings.ProviderApiSendParam()}{text}") { UseShellExecute = true });
            return false;
        }

        private bool SetClipboardIfPossible(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            // The Windows Forms clipboard needs an STA thread; other threads go straight to Win32.
            // There are up to three attempts, with a 40 ms pause only after an exception.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        var files = new StringCollection { path };
                        var data = new System.Windows.Forms.DataObject();
                        data.SetFileDropList(files);
                        System.Windows.Forms.Clipboard.SetDataObject(data, copy: true);
                        if (System.Windows.Forms.Clipboard.ContainsFileDropList())
                            return true;
                    }
                    catch
                    {
                        Thread.Sleep(40);
                    }
                }
            }

            // Also reached when all three managed attempts failed.
            return TrySetClipboardFileDropWin32(path);
        }

        private static bool TrySetClipboardFileDropWin32(string path)
        {
            // A CF_HDROP list is null-terminated UTF-16 paths ending with an extra null. For
            // "C:\a.pdf", 8 chars plus 2 nulls give 20 bytes, plus the 20-byte header, so total is
            // 40.
            var raw = Encoding.Unicode.GetBytes(path + "\0\0");
            var headerSize = Marshal.SizeOf(typeof(DropFiles));
            var total = headerSize + raw.Length;

            for (var attempt = 0; attempt < 3; attempt++)
            {
                IntPtr hMem = IntPtr.Zero;
                var opened = false;
                try
                {
                    // A busy clipboard is retried. The continue skips the pause at the bottom, so
                    // each failed open waits 40 ms once.
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Thread.Sleep(40);
                        continue;
                    }
                    opened = true;
                    // Clears existing contents so the file list is the only format offered.
                    EmptyClipboard();

                    hMem = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)total);
                    // Returns without retrying; the finally still closes the clipboard.
                    if (hMem == IntPtr.Zero)
                        return false;

                    var ptr = GlobalLock(hMem);
                    if (ptr == IntPtr.Zero)
                        return false;
                    try
                    {
                        // pFiles is the offset from the block start to the path list. fWide = 1
                        // marks the paths as UTF-16.
                        var df = new DropFiles
                        {
                            pFiles = headerSize,
                            PointX = 0,
                            PointY = 0,
                            IsNonClientArea = 0,
                            fWide = 1
                        };
                        // The block was freshly allocated, so there is nothing old to release.
                        Marshal.StructureToPtr(df, ptr, fDeleteOld: false);
                        Marshal.Copy(raw, 0, IntPtr.Add(ptr, headerSize), raw.Length);
                    }
                    finally
                    {
                        // Unlocked before handing the block to the clipboard; the pointer is not
                        // used after this.
                        GlobalUnlock(hMem);
                    }

                    if (SetClipboardData(CF_HDROP, hMem) != IntPtr.Zero)
                    {
                        // On success the system owns the block. Clearing the handle keeps the
                        // finally from freeing memory the clipboard still references.
                        hMem = IntPtr.Zero;
                        return true;
                    }
                }
                catch
                {
                    // retry
                }
                finally
                {
                    // Frees the block only when ownership was not transferred.
                    if (hMem != IntPtr.Zero)
                        GlobalFree(hMem);
                    if (opened)
                        CloseClipboard();
                }

                Thread.Sleep(40);
            }

            return false;
        }

        /// <summary>
        /// True for a visible window whose process name starts with the WhatsApp prefix, or a
        /// frame-host/core window whose title contains the name. Any exception, such as the process
        /// having exited, counts as false.
        /// </summary>
        private static bool IsWhatsAppAppWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero || !IsWindowVisible(hWnd))
                return false;

            try
            {
                GetWindowThreadProcessId(hWnd, out var pid);
                if (pid == 0)
                    return false;
                using var proc = Process.GetProcessById((int)pid);
                var name = proc.ProcessName ?? string.Empty;
                if (name.StartsWith(Localization2.UiStrings.ProviderWhatsAppProcessPrefix(), StringComparison.OrdinalIgnoreCase))
                    return true;
                // واجهة ويندوز قد يُبلَّغ عنها كـ ApplicationFrameHost — نتحقّق من الاسم في شريط العنوان.
                if (name.Equals(Localization2.UiStrings.ProviderApplicationFrameHostProcessName(), StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(Localization2.UiStrings.ProviderCoreWindowProcessName(), StringComparison.OrdinalIgnoreCase))
                {
                    // GetWindowText counts the terminating null, so at most 255 title characters
                    // are compared.
                    var sb = new StringBuilder(256);
                    GetWindowText(hWnd, sb, sb.Capacity);
                    var title = sb.ToString();
                    if (title.IndexOf(Localization2.UiStrings.ProviderWhatsAppProcessPrefix(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                        title.IndexOf(Localization2.UiStrings.ProviderWhatsAppTitleArabic(), StringComparison.Ordinal) >= 0)
                        return true;
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// Returning false from the callback stops enumeration at the first match. The lambda stays
        /// alive because EnumWindows is synchronous.
        /// </summary>
        private static bool IsWhatsAppWindowVisible()
        {
            var found = false;
            try
            {
                EnumWindows((h, _) =>
                {
                    if (IsWhatsAppAppWindow(h))
                    {
                        found = true;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
                // ignore
            }

            return found;
        }

        /// <summary>
        /// Fire-and-forget: the caller returns at once and every exception is swallowed. Each stage
        /// aborts when WhatsApp is not the foreground window, so keystrokes never go elsewhere.
        /// </summary>
        private void StartWhatsAppSendAssistAfterOpen(string pdfPath, bool wasVisibleBefore, SynchronizationContext? uiContext)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // WhatsApp is polled every 150 ms: up to 47 checks when it was already
                    // visible, 94 when it had to start.
                    var maxWait = wasVisibleBefore ? 7000 : 14000;
                    var waited = 0;
                    var openedSeen = false;

                    while (waited < maxWait)
                    {
                        var fg = GetForegroundWindow();
                        if (IsWhatsAppAppWindow(fg))
                        {
                            openedSeen = true;
                            break;
                        }
                        await Task.Delay(150).ConfigureAwait(false);
                        waited += 150;
                    }

                    if (!openedSeen)
                        return;

                    // Lets the chat finish loading. At 200 ms steps that is 9 checks (1800 ms) or
                    // 16 checks (3200 ms), aborting as soon as focus leaves WhatsApp.
                    var settleMs = wasVisibleBefore ? 1800 : 3100;
                    var elapsed = 0;
                    const int step = 200;
                    while (elapsed < settleMs)
                    {
                        await Task.Delay(step).ConfigureAwait(false);
                        elapsed += step;
                        if (!IsWhatsAppAppWindow(GetForegroundWindow()))
                            return;
                    }

                    // The clipboard may have changed meanwhile, so it is restored. Send blocks
                    // until the captured thread sets it; without a context, Win32 is used from
                    // this pool thread.
                    if (!IsClipboardFormatAvailable(CF_HDROP) && File.Exists(pdfPath))
                    {
                        if (uiContext != null)
                            uiContext.Send(_ =>
                            {
                                try { SetClipboardIfPossible(pdfPath); }
                                catch { }
                            }, null);
                        else
                            TrySetClipboardFileDropWin32(pdfPath);
                    }

                    // Rechecked right before typing, because restoring the clipboard took time.
                    if (!IsWhatsAppAppWindow(GetForegroundWindow()))
                        return;

                    // Control+V: يُرفق PDF من الحافظة دون إرسال Enter.
                    keybd_event(VK_CONTROL, 0, 0, UIntPtr.Zero);
                    // The key presses go to whatever window has focus. Releasing in reverse order
                    // makes the target see a Ctrl+V chord, and the 30 ms gaps space out the
                    // events.
                    Thread.Sleep(30);
                    keybd_event(VK_V, 0, 0, UIntPtr.Zero);
                    Thread.Sleep(30);
                    keybd_event(VK_V, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                    Thread.Sleep(30);
                    keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                }
                catch
                {
                    // ignore
                }
            });
        }
    }
}
