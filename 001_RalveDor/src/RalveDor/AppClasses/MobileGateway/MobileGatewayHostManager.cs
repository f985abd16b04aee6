/*
 * Runs and supervises a local gateway executable on this computer and turns its HTTP answers into
 * a DesktopGatewayState for the desktop UI. EnsureStartedAsync is the gate that the state and
 * device actions pass through. It checks health on DefaultPort and, when needed, kills old gateway
 * processes and starts the first executable candidate that comes up healthy, passing database
 * settings in environment variables. The pairing, revoke, activate and delete calls fall back to
 * FetchDesktopStateAsync, which builds a local offline state when the gateway cannot answer, and
 * returned states have their device lists tidied and merged with paired-device rows read directly
 * from MySQL. The owned Process is static state guarded by SyncLock, and most failures are
 * swallowed so callers get a state object rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using App;
using RalveDor.AppSettings;
using RalveDor.Classes;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace RalveDor.AppClasses.MobileGateway
{
    /// <summary>
    /// مدير عمليات مستضيف البوابة على الكمبيوتر، ويُشغّل خادم البوابة المحلي قبل الاتصال.
    /// </summary>
    public static class MobileGatewayHostManager
    {
        /// <summary>
        /// The gateway start arguments, its environment value, the health and state URLs and the
        /// firewall command arguments are all built from this one port, and DetectLocalLanUrls uses
        /// it as its default.
        /// </summary>
        public const int DefaultPort = 5078;

        /// <summary>
        /// One client is shared by the health check and every gateway call. The 5-second timeout
        /// caps each request, and a timeout surfaces as an exception that callers treat as
        /// unhealthy or failed.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5),
        };

        /// <summary>
        /// One paired mobile device, as reported by the gateway or read from the server database.
        /// MergeDevicesFromServerDb folds both sources into one entry per DeviceId.
        /// </summary>
        public sealed class PairedDeviceItem
        {
            public string DeviceId { get; set; }
            public string DeviceName { get; set; }
            public string Platform { get; set; }
            public int? LastUserId { get; set; }
            public string LastUserName { get; set; }
            public DateTimeOffset PairedAtUtc { get; set; }
            public DateTimeOffset LastSeenUtc { get; set; }
            public bool IsRevoked { get; set; }
            public DateTimeOffset? RevokedAtUtc { get; set; }
            public string LastClientIp { get; set; }
            /// <summary>
            /// HasLanSeen is set for each device that came back from the local gateway, and
            /// HasCloudSeen for each device with a matching database row, so a device can carry
            /// both flags.
            /// </summary>
            public bool HasLanSeen { get; set; }
            public bool HasCloudSeen { get; set; }
            /// <summary>
            /// Starts with the same label that EnrichDeviceOptionsFromServerDbAsync fills in when
            /// the value is blank. The database merge switches it to a different label when the
            /// database reports a newer last-seen time.
            /// </summary>
            public string ConnectionType { get; set; } = UiStrings.hLF();
        }

        /// <summary>
        /// Shape of the gateway's JSON state answer, deserialized with Newtonsoft, and also the
        /// shape BuildOfflineState fills locally. IsOnline and StatusMessage are overwritten on
        /// this side after deserializing, and LastActionFailed is set only by ActivateDeviceAsync.
        /// </summary>
        public sealed class DesktopGatewayState
        {
            public bool IsOnline { get; set; }
            public bool LastActionFailed { get; set; }
            public string Status { get; set; }
            public string StatusMessage { get; set; }
            public string GatewayVersion { get; set; }
            public string HostName { get; set; }
            public int Port { get; set; }
            public string CompanyName { get; set; }
            public string DatabaseName { get; set; }
            public string ActiveFiscalYearName { get; set; }
            public string ServerFingerprint { get; set; }
            public string PrimaryGatewayUrl { get; set; }
            public List<string> LanUrls { get; set; } = new List<string>();
            public string PairingToken { get; set; }
            public string PairingCode { get; set; }
            public DateTimeOffset PairingExpiresAtUtc { get; set; }
            public string QrPayloadJson { get; set; }
            public List<PairedDeviceItem> Devices { get; set; } = new List<PairedDeviceItem>();
        }

        /// <summary>
        /// Gateway process started by this class, or null. EnsureStartedAsync and
        /// StopOwnedGatewayProcess read and replace it only inside SyncLock, so a start and a kill
        /// cannot interleave.
        /// </summary>
        private static Process _gatewayProcess;
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Database epoch that the current gateway was started or verified for. -1 means nothing
        /// has been recorded yet, so the first EnsureStartedAsync call cannot count as a database
        /// change.
        /// </summary>
        private static long _boundDbEpoch = -1;
        /// <summary>
        /// Set before the first firewall attempt, so later EnsureFirewallOpen calls return at once
        /// even if the commands failed.
        /// </summary>
        private static bool _firewallChecked;
        private const string FirewallRuleName = "Daqiq Mobile Gateway (TCP 5078)";

        /// <summary>
        /// Fire-and-forget start for callers that must not wait. Nothing is awaited, the gateway is
        /// skipped entirely when the license reports zero clients, and any exception is dropped
        /// inside the task.
        /// </summary>
        public static void EnsureStartedBackground()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (LicenseManager2.GetMaxClients() == 0)
                        return;
                    await EnsureStartedAsync().ConfigureAwait(false);
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns true when the gateway answers its health check, starting or restarting it if
        /// needed. A restart is forced by forceRestart or by a database epoch change; otherwise a
        /// healthy gateway is simply reused.
        /// </summary>
        public static async Task<bool> EnsureStartedAsync(bool forceRestart = false)
        {
            // Runs once per application run, before the gateway is probed or launched, so the port
            // rule exists by the time phones connect.
            EnsureFirewallOpen();
            var dbEpoch = DaqiqDatabaseContext.Epoch;
            // A rebound needs a previously recorded epoch that differs from the current one. For
            // example, a recorded 3 with a current 4 forces a restart even while healthy, but a
            // recorded -1 never does.
            bool dbRebound = _boundDbEpoch != -1 && _boundDbEpoch != dbEpoch;

            if (!forceRestart && !dbRebound && await IsHealthyAsync().ConfigureAwait(false))
            {
                // The epoch is recorded even for a gateway this class did not launch, so a later
                // database change is measured against the current one.
                _boundDbEpoch = dbEpoch;
                return true;
            }

            // Clears the owned process and also kills processes with the gateway's process name,
            // so the new launch does not run alongside an older instance bound to a previous
            // database.
            StopOwnedGatewayProcess();

            var candidates = BuildGatewayExecutableCandidates();
            // With no executable on disk nothing can be launched, and the result only reflects
            // whether something already answers on the port.
            if (candidates.Count == 0)
                return await IsHealthyAsync().ConfigureAwait(false);

            foreach (var exePath in candidates)
            {
                bool started = false;
                lock (SyncLock)
                {
                    try
                    {
                        // Launches only when no live owned process exists. If another caller set
                        // one after StopOwnedGatewayProcess, started stays false and this
                        // candidate is skipped.
                        if (_gatewayProcess == null || _gatewayProcess.HasExited)
                        {
                            // The executable's own folder is used as the working directory, with
                            // the application base directory as the fallback when the path has no
                            // directory part.
                            var workingDir = Path.GetDirectoryName(exePath) ?? AppDomain.CurrentDomain.BaseDirectory;
                            var psi = new ProcessStartInfo
                            {
                                FileName = exePath,
                                Arguments = string.Format(MessageTexts.aqE(), DefaultPort),
                                WorkingDirectory = workingDir,
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                            };

                            var dbConnectionString = ResolveConfiguredConnectionString();
                            // The connection string variable is only set when settings yield a
                            // non-blank value. Otherwise the child sees whatever it inherits from
                            // this process's environment.
                            if (!string.IsNullOrWhiteSpace(dbConnectionString))
                                psi.EnvironmentVariables[MessageTexts.aqe()] = dbConnectionString;

                            psi.EnvironmentVariables[MessageTexts.aqF()] = string.Format(MessageTexts.aqf(), DefaultPort);
                            _gatewayProcess = Process.Start(psi);
                            // Recorded at launch, so a later dbRebound check compares against the
                            // database this process was actually given.
                            _boundDbEpoch = dbEpoch;
                            // Process.Start may return null, which counts as a failed launch and
                            // moves on to the next candidate.
                            started = _gatewayProcess != null;
                        }
                    }
                    catch
                    {
                        started = false;
                    }
                }

                if (!started)
                    continue;

                // Polls up to 10 times with a 300 ms pause after each failed check. A gateway that
                // never answers costs about 3 s of pauses plus up to eleven health requests, each
                // capped at 5 s, before the next candidate is considered.
                for (int i = 0; i < 10; i++)
                {
                    if (await IsHealthyAsync().ConfigureAwait(false))
                        return true;

                    lock (SyncLock)
                    {
                        if (_gatewayProcess != null && _gatewayProcess.HasExited)
                        {
                            _gatewayProcess.Dispose();
                            _gatewayProcess = null;
                            break;
                        }
                    }

                    await Task.Delay(300).ConfigureAwait(false);
                }

                // One last check after polling. If it fails while the process is still running,
                // _gatewayProcess stays set, and later candidates are skipped by the live-process
                // check.
                if (await IsHealthyAsync().ConfigureAwait(false))
                    return true;
            }

            // After every candidate has been tried, the result is simply whether anything answers
            // the health URL now.
            return await IsHealthyAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Healthy means the health URL returned a 2xx status. Connection errors, timeouts and any
        /// other exception all give false.
        /// </summary>
        public static async Task<bool> IsHealthyAsync()
        {
            try
            {
                using (var res = await Http.GetAsync(string.Format(MessageTexts.aqH(), DefaultPort)).ConfigureAwait(false))
                {
                    return res.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the gateway's current state, or a locally built offline state, and then enriches
        /// the device list from the server database in both cases. preferredUrl lets the caller
        /// choose the address that goes into the pairing data.
        /// </summary>
        public static async Task<DesktopGatewayState> FetchDesktopStateAsync(string preferredUrl = null)
        {
            var started = await EnsureStartedAsync().ConfigureAwait(false);

            if (started)
            {
                try
                {
                    var url = string.Format(MessageTexts.aqG(), DefaultPort);
                    if (!string.IsNullOrWhiteSpace(preferredUrl))
                        url += MessageTexts.aqC() + Uri.EscapeDataString(preferredUrl.Trim());

                    using (var resp = await Http.GetAsync(url).ConfigureAwait(false))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var state = JsonConvert.DeserializeObject<DesktopGatewayState>(json);
                            if (state != null)
                            {
                                state.IsOnline = true;
                                // The status text is rebuilt from the port the gateway reported,
                                // not from DefaultPort.
                                state.StatusMessage = string.Format(MessageTexts.aqg(), state.Port);
                                await EnrichDeviceOptionsFromServerDbAsync(state).ConfigureAwait(false);
                                return state;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // The offline state gets isOnline = started. A gateway that passed the health check
            // but whose state request failed or returned an empty body is therefore still shown
            // online, with locally built values.
            var offline = BuildOfflineState(preferredUrl, started);
            await EnrichDeviceOptionsFromServerDbAsync(offline).ConfigureAwait(false);
            return offline;
        }

        /// <summary>
        /// Asks the gateway for a fresh pairing code and returns the state it sends back. Any
        /// failure, including a gateway that cannot be started, ends in a plain
        /// FetchDesktopStateAsync.
        /// </summary>
        public static async Task<DesktopGatewayState> RegeneratePairingCodeAsync(string preferredUrl = null)
        {
            if (await EnsureStartedAsync().ConfigureAwait(false))
            {
                try
                {
                    var url = string.Format(MessageTexts.aqh(), DefaultPort);
                    if (!string.IsNullOrWhiteSpace(preferredUrl))
                        url += MessageTexts.aqC() + Uri.EscapeDataString(preferredUrl.Trim());
                    // The POST carries a fixed body and media type; only the URL varies between
                    // the device actions.
                    using (var content = new StringContent(UiStrings.ccZ(), Encoding.UTF8, UiStrings.JqB()))
                    using (var resp = await Http.PostAsync(url, content).ConfigureAwait(false))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var state = JsonConvert.DeserializeObject<DesktopGatewayState>(json);
                            if (state != null)
                            {
                                state.IsOnline = true;
                                state.StatusMessage = MessageTexts.aqI();
                                await EnrichDeviceOptionsFromServerDbAsync(state).ConfigureAwait(false);
                                return state;
                            }
                        }
                    }
                }
                catch { }
            }

            return await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// Revokes a device in two places: the server database first, then the gateway. A blank id
        /// changes nothing and just returns the current state.
        /// </summary>
        public static async Task<DesktopGatewayState> RevokeDeviceAsync(string deviceId, string preferredUrl = null)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);

            // Awaited before the gateway is started, so the database row is updated even when the
            // gateway later cannot start or rejects the call.
            await DeletePairedDeviceFromDbAsync(deviceId.Trim(), MessageTexts.aQY()).ConfigureAwait(false);
            if (await EnsureStartedAsync().ConfigureAwait(false))
            {
                try
                {
                    // The trimmed, escaped device id is placed into the action URL together with
                    // the port.
                    var url = string.Format(MessageTexts.aqi(), DefaultPort, Uri.EscapeDataString(deviceId.Trim()));
                    if (!string.IsNullOrWhiteSpace(preferredUrl))
                        url += MessageTexts.aqC() + Uri.EscapeDataString(preferredUrl.Trim());
                    using (var content = new StringContent(UiStrings.ccZ(), Encoding.UTF8, UiStrings.JqB()))
                    using (var resp = await Http.PostAsync(url, content).ConfigureAwait(false))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var state = JsonConvert.DeserializeObject<DesktopGatewayState>(json);
                            if (state != null)
                            {
                                state.IsOnline = true;
                                state.StatusMessage = MessageTexts.aqJ();
                                await EnrichDeviceOptionsFromServerDbAsync(state).ConfigureAwait(false);
                                return state;
                            }
                        }
                    }
                }
                catch { }
            }

            // Reached on any failure, including a successful status whose body deserializes to
            // null.
            return await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// Reactivates a device, again writing to the database before calling the gateway. Unlike
        /// the other actions, a non-success reply is reported back through LastActionFailed and the
        /// gateway's own message.
        /// </summary>
        public static async Task<DesktopGatewayState> ActivateDeviceAsync(string deviceId, string preferredUrl = null)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);

            // Uses the activation action string, which DeletePairedDeviceFromDbAsync maps to its
            // own statement despite the method's name.
            await DeletePairedDeviceFromDbAsync(deviceId.Trim(), MessageTexts.aQZ()).ConfigureAwait(false);
            if (await EnsureStartedAsync().ConfigureAwait(false))
            {
                try
                {
                    var url = string.Format(MessageTexts.aqb(), DefaultPort, Uri.EscapeDataString(deviceId.Trim()));
                    if (!string.IsNullOrWhiteSpace(preferredUrl))
                        url += MessageTexts.aqC() + Uri.EscapeDataString(preferredUrl.Trim());
                    using (var content = new StringContent(UiStrings.ccZ(), Encoding.UTF8, UiStrings.JqB()))
                    using (var resp = await Http.PostAsync(url, content).ConfigureAwait(false))
                    {
                        // The body is read before the status check so an error reply's text is
                        // still available in the failure branch.
                        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (resp.IsSuccessStatusCode)
                        {
                            var state = JsonConvert.DeserializeObject<DesktopGatewayState>(json);
                            if (state != null)
                            {
                                state.IsOnline = true;
                                state.StatusMessage = MessageTexts.aqc();
                                await EnrichDeviceOptionsFromServerDbAsync(state).ConfigureAwait(false);
                                return state;
                            }
                        }
                        else
                        {
                            var failMsg = MessageTexts.yt();
                            try
                            {
                                var errObj = JsonConvert.DeserializeAnonymousType(json, new { message = UiStrings.EmptyValueText() });
                                if (errObj != null && !string.IsNullOrWhiteSpace(errObj.message))
                                    failMsg = errObj.message;
                            }
                            catch { }
                            // A fresh full state is fetched so the UI shows current devices, and
                            // then it is marked as failed with the chosen message.
                            var failedState = await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);
                            failedState.LastActionFailed = true;
                            failedState.StatusMessage = failMsg;
                            return failedState;
                        }
                    }
                }
                catch { }
            }

            return await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes a device: the database row is changed first, then the gateway is asked to drop
        /// it, with the usual fallback to FetchDesktopStateAsync.
        /// </summary>
        public static async Task<DesktopGatewayState> DeleteDeviceAsync(string deviceId, string preferredUrl = null)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);

            await DeletePairedDeviceFromDbAsync(deviceId.Trim(), MessageTexts.aqA()).ConfigureAwait(false);
            if (await EnsureStartedAsync().ConfigureAwait(false))
            {
                try
                {
                    var url = string.Format(MessageTexts.aqD(), DefaultPort, Uri.EscapeDataString(deviceId.Trim()));
                    if (!string.IsNullOrWhiteSpace(preferredUrl))
                        url += MessageTexts.aqC() + Uri.EscapeDataString(preferredUrl.Trim());
                    using (var content = new StringContent(UiStrings.ccZ(), Encoding.UTF8, UiStrings.JqB()))
                    using (var resp = await Http.PostAsync(url, content).ConfigureAwait(false))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var state = JsonConvert.DeserializeObject<DesktopGatewayState>(json);
                            if (state != null)
                            {
                                state.IsOnline = true;
                                state.StatusMessage = MessageTexts.aqd();
                                await EnrichDeviceOptionsFromServerDbAsync(state).ConfigureAwait(false);
                                return state;
                            }
                        }
                    }
                }
                catch { }
            }

            return await FetchDesktopStateAsync(preferredUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the firewall rule command through the shell with a specific verb, so the system may
        /// show its own prompt. Returns true only if the command exits with code 0.
        /// </summary>
        public static bool EnsureFirewallPortOpenInteractive()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = UiStrings.JpA(),
                    Arguments = string.Format(UiStrings.Jpa(), UiStrings.JpB(), DefaultPort),
                    UseShellExecute = true,
                    Verb = UiStrings.Jpb(),
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using (var p = Process.Start(psi))
                {
                    // If the command is still running after 6 s, reading ExitCode throws, and the
                    // catch turns that into false.
                    p?.WaitForExit(6000);
                    return p != null && p.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Silent firewall setup used by EnsureStartedAsync. It first runs a check command and,
        /// only if that does not return 0, tries to add the rule without a window.
        /// </summary>
        private static void EnsureFirewallOpen()
        {
            if (_firewallChecked) return;
            _firewallChecked = true;
            try
            {
                // أولاً: تشغيل خفي بلا نافذة.
                var psi = new ProcessStartInfo
                {
                    FileName = UiStrings.JpA(),
                    Arguments = UiStrings.JpC(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                using (var p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        // When the first command has not exited after 3 s, reading ExitCode
                        // throws, and the catch ends the method without trying the add step.
                        p.WaitForExit(3000);
                        if (p.ExitCode == 0) return;
                    }
                }

                // ثانياً: محاولة إضافة القاعدة بدون قفز مرئي.
                psi = new ProcessStartInfo
                {
                    FileName = UiStrings.JpA(),
                    Arguments = string.Format(UiStrings.Jpa(), UiStrings.JpB(), DefaultPort),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // The add command's result is not checked; a failure here only shows up later as
                // phones being unable to connect.
                using (var p = Process.Start(psi))
                    p?.WaitForExit(3000);
            }
            catch
            {
                // لا نقاطع الواجهة.
            }
        }

        /// <summary>
        /// Kills the owned gateway, then kills any other process with the gateway's process name,
        /// all under SyncLock so no launch in EnsureStartedAsync can run at the same time.
        /// </summary>
        public static void StopOwnedGatewayProcess()
        {
            lock (SyncLock)
            {
                try
                {
                    // Only a live owned process is killed and disposed, and the finally block
                    // clears the field in every case, including when Kill throws.
                    if (_gatewayProcess != null && !_gatewayProcess.HasExited)
                    {
                        _gatewayProcess.Kill();
                        _gatewayProcess.Dispose();
                    }
                }
                catch
                {
                }
                finally
                {
                    _gatewayProcess = null;
                }

                try
                {
                    // This also ends instances this class never started. Each Process object is
                    // disposed whether or not its kill succeeded.
                    foreach (var p in Process.GetProcessesByName(UiStrings.Jpc()))
                    {
                        try
                        {
                            if (!p.HasExited)
                                p.Kill();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            p.Dispose();
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lists candidate gateway URLs built from this machine's IPv4 addresses, best candidates
        /// first. It never returns an empty list: when nothing is found, a single fallback URL
        /// built from the port is returned.
        /// </summary>
        public static List<string> DetectLocalLanUrls(int port = DefaultPort)
        {
            var primary = new List<string>();
            var secondary = new List<string>();
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down, loopback or tunnel adapters are skipped before any
                    // address is looked at.
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                        continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                        continue;

                    // Name and description are joined and lowercased so the nine marker substrings
                    // below match regardless of case and of which field carries the marker.
                    var label = (ni.Name + UiStrings.FieldSeparator() + ni.Description).ToLowerInvariant();
                    bool isVirtual = label.Contains(UiStrings.BkH()) || label.Contains(UiStrings.BkJ()) ||
                        label.Contains(UiStrings.JpD()) || label.Contains(UiStrings.BkI()) ||
                        label.Contains(UiStrings.Bkh()) || label.Contains(UiStrings.Jpd()) ||
                        label.Contains(UiStrings.Bkl()) || label.Contains(UiStrings.Bkk()) ||
                        label.Contains(UiStrings.BkK());

                    var ipProps = ni.GetIPProperties();
                    // True when the interface has an IPv4 default gateway other than 0.0.0.0. Such
                    // interfaces get their URLs moved to the front.
                    bool hasLaptopGateway = ipProps.GatewayAddresses.Any(gw =>
                        gw.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !System.Net.IPAddress.Any.Equals(gw.Address));

                    foreach (var addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        if (System.Net.IPAddress.IsLoopback(addr.Address))
                            continue;

                        var ipStr = addr.Address.ToString();
                        // Addresses starting with the excluded prefix are dropped entirely, in
                        // addition to the loopback check above.
                        if (ipStr.StartsWith(UiStrings.JpE(), StringComparison.Ordinal))
                            continue;

                        var url = string.Format(UiStrings.Jpe(), ipStr, port);
                        // Ordering example: for non-virtual interfaces A then B, both with a
                        // gateway, plus a virtual C, the result is B, A, C. Insert(0) reverses the
                        // order among gateway interfaces, while non-virtual interfaces without a
                        // gateway follow in discovery order.
                        if (!isVirtual && hasLaptopGateway)
                            primary.Insert(0, url);
                        else if (!isVirtual)
                            primary.Add(url);
                        else
                            secondary.Add(url);
                    }
                }
            }
            catch
            {
            }

            // Distinct keeps the first occurrence, so a URL found on both a primary and a
            // secondary interface keeps its primary position.
            var list = primary.Concat(secondary).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count == 0)
                list.Add(string.Format(UiStrings.hLM(), port));
            return list;
        }

        /// <summary>
        /// Builds a stand-alone state when the gateway's own state is not available. It uses
        /// placeholder texts and a sample pairing payload so the screen can still show addresses
        /// and status.
        /// </summary>
        private static DesktopGatewayState BuildOfflineState(string preferredUrl, bool isOnline)
        {
            var lanUrls = DetectLocalLanUrls(DefaultPort);
            // A caller-supplied URL wins. Otherwise the first detected LAN URL is used, which is
            // the highest-ranked address from DetectLocalLanUrls.
            var primaryUrl = string.IsNullOrWhiteSpace(preferredUrl)
                ? lanUrls.FirstOrDefault() ?? string.Format(UiStrings.hLM(), DefaultPort)
                : preferredUrl.Trim();
            // Sample QR payload in the same style as a real one: version 1, the chosen URL,
            // placeholder pairing and fingerprint values, and an expiry 30 minutes from now in a
            // fixed text format.
            var sampleQr = new
            {
                v = 1,
                url = primaryUrl,
                pairing = UiStrings.JpF(),
                type = UiStrings.Jpf(),
                fingerprint = UiStrings.JpF(),
                app = UiStrings.FMP(),
                expires = DateTimeOffset.UtcNow.AddMinutes(30).ToString(UiStrings.Htm()),
            };
            return new DesktopGatewayState
            {
                IsOnline = isOnline,
                Status = isOnline ? UiStrings.Jpg() : UiStrings.JpG(),
                StatusMessage = isOnline ? UiStrings.Jph() + primaryUrl : UiStrings.JpH(),
                GatewayVersion = UiStrings.JpI(),
                HostName = Environment.MachineName,
                Port = DefaultPort,
                CompanyName = UiStrings.hLA(),
                DatabaseName = UiStrings.EmptyValueText(),
                ActiveFiscalYearName = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture),
                ServerFingerprint = UiStrings.JpF(),
                PrimaryGatewayUrl = primaryUrl,
                LanUrls = lanUrls,
                PairingToken = UiStrings.JpF(),
                PairingCode = UiStrings.Jpi(),
                PairingExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(30),
                QrPayloadJson = JsonConvert.SerializeObject(sampleQr),
                Devices = new List<PairedDeviceItem>(),
            };
        }

        /// <summary>
        /// Connection string handed to the launched gateway through its environment. It comes from
        /// the stored DbPath setting, normalized, or is empty when the setting is blank or cannot
        /// be read.
        /// </summary>
        private static string ResolveConfiguredConnectionString()
        {
            try
            {
                var dbPath = AppSettingsStore.Default.DbPath;
                if (!string.IsNullOrWhiteSpace(dbPath))
                    return DaqiqDbConnectionTuner.Normalize(dbPath);
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Executable paths to try, in order: first a subfolder of the application directory, then
        /// the application directory itself. Only files that exist are kept, without duplicates,
        /// ignoring case.
        /// </summary>
        private static List<string> BuildGatewayExecutableCandidates()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var paths = new[]
            {
                Path.Combine(baseDir, UiStrings.JpJ(), UiStrings.Jpj()),
                Path.Combine(baseDir, UiStrings.Jpj()),
            };
            var list = new List<string>();
            foreach (var path in paths)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !list.Contains(path, StringComparer.OrdinalIgnoreCase))
                        list.Add(path);
                }
                catch
                {
                }
            }

            return list;
        }

        /// <summary>
        /// Connection string used by this class for its own device queries. A cloud string from the
        /// hybrid sync config wins; otherwise one is built from a stored profile; otherwise null,
        /// which makes the database steps do nothing.
        /// </summary>
        private static string ResolveCurrentConnectionString()
        {
            try
            {
                var config = HybridSyncConfig.Load();
                if (config != null)
                {
                    var hybridCloud = config.ResolveCloudConnectionString();
                    if (!string.IsNullOrWhiteSpace(hybridCloud)) return hybridCloud;
                }
            }
            catch
            {
            }

            try
            {
                var profile = AppConfigService.GetProfile(AppConfigService.LoadSafe(), UiStrings.ql());
                // The database name falls back from Database to LastDatabase, trimmed. It is blank
                // when the profile is missing or both values are empty, and a blank name blocks
                // the build below.
                var db = profile != null
                    ? (!string.IsNullOrWhiteSpace(profile.Database)
                        ? profile.Database.Trim()
                        : (profile.LastDatabase ?? UiStrings.EmptyValueText()).Trim())
                    : UiStrings.EmptyValueText();
                // A profile whose server is blank or equal to either of two excluded values,
                // compared ignoring case and after trimming, yields no connection string.
                if (profile != null && !string.IsNullOrWhiteSpace(profile.Server)
                    && !string.Equals(profile.Server.Trim(), UiStrings.qy(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(profile.Server.Trim(), UiStrings.qY(), StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(db))
                {
                    // A port of 0 becomes 3306. Short limits of 4 s to connect and 5 s per command
                    // keep a slow server from stalling the UI for long. SSL is Preferred or
                    // Disabled depending on the profile flag.
                    var csb = new MySqlConnectionStringBuilder
                    {
                        Server = profile.Server.Trim(),
                        Port = profile.Port > 0 ? profile.Port : 3306u,
                        Database = db,
                        UserID = (profile.UserID ?? UiStrings.EmptyValueText()).Trim(),
                        Password = profile.Password ?? UiStrings.EmptyValueText(),
                        CharacterSet = UiStrings.EkB(),
                        ConnectionTimeout = 4u,
                        DefaultCommandTimeout = 5u,
                        SslMode = profile.UseSsl ? MySqlSslMode.Preferred : MySqlSslMode.Disabled,
                    };
                    return csb.ConnectionString;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Maps a raw platform string to a display label. Blank input gives the default label, and
        /// the lowercase substring checks run in order with the first match winning. Anything
        /// unmatched is kept, with three substrings removed and the result trimmed.
        /// </summary>
        private static string NormalizeDeviceName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return UiStrings.hLq();

            var trimmed = raw.Trim();
            var lower = trimmed.ToLowerInvariant();
            if (lower.Contains(UiStrings.JpK()) || lower.Contains(UiStrings.Jpk()) || lower.Contains(UiStrings.JpL()))
                return UiStrings.Jpl();
            if (lower.Contains(UiStrings.get()) || lower.Contains(UiStrings.JpM()))
                return UiStrings.Jpm();
            if (lower.Contains(UiStrings.JpN()))
                return UiStrings.Jpn();
            if (lower.Contains(UiStrings.JpO()))
                return UiStrings.hLq();
            return trimmed.Replace(UiStrings.Jpo(), UiStrings.EmptyValueText()).Replace(UiStrings.JpP(), UiStrings.EmptyValueText()).Replace(UiStrings.Jpp(), UiStrings.EmptyValueText()).Trim();
        }

        /// <summary>
        /// Tidies devices from the gateway, marking them LAN-seen, filling a blank connection type
        /// and normalizing Platform. It then runs the blocking database merge on the thread pool
        /// and returns that task, which callers await before returning the state.
        /// </summary>
        private static Task EnrichDeviceOptionsFromServerDbAsync(DesktopGatewayState state)
        {
            if (state == null)
                return Task.CompletedTask;
            if (state.Devices == null)
                state.Devices = new List<PairedDeviceItem>();

            foreach (var d in state.Devices)
            {
                d.HasLanSeen = true;
                if (string.IsNullOrWhiteSpace(d.ConnectionType))
                    d.ConnectionType = UiStrings.hLF();
                d.Platform = NormalizeDeviceName(d.Platform);
            }

            return Task.Run(() => MergeDevicesFromServerDb(state));
        }

        /// <summary>
        /// Merges paired-device rows from the server database into state.Devices, updating matches
        /// and adding unknown ones, then sorts newest-seen first. Without a connection string, or
        /// on any error, the list is left as it was at that moment.
        /// </summary>
        private static void MergeDevicesFromServerDb(DesktopGatewayState state)
        {
            var conn = ResolveCurrentConnectionString();
            if (string.IsNullOrWhiteSpace(conn))
                return;

            try
            {
                MySqlConnection mysql = null;
                try
                {
                    mysql = new MySqlConnection(DaqiqDbConnectionTuner.Normalize(conn));
                    // The connection is opened through the shared tuner helper, which receives 6
                    // along with the connection.
                    DaqiqDbConnectionTuner.OpenSafe(mysql, 6);
                    using (var cmd = mysql.CreateCommand())
                    {
                        cmd.CommandText = MessageTexts.aQx();
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Column order expected from the query: 0 id, 1 name, 2 platform,
                                // 3 last user, 4 paired time, 5 last seen time, 6 revoked flag.
                                // Rows with a blank id are skipped.
                                var devId = r.IsDBNull(0) ? UiStrings.EmptyValueText() : r.GetString(0).Trim();
                                if (string.IsNullOrWhiteSpace(devId))
                                    continue;

                                var devName = r.IsDBNull(1) ? UiStrings.hLQ() : r.GetString(1);
                                var platform = NormalizeDeviceName(r.IsDBNull(2) ? UiStrings.hLq() : r.GetString(2));
                                var lastUser = r.IsDBNull(3) ? UiStrings.EmptyValueText() : r.GetString(3);
                                // Stored timestamps are taken as UTC without conversion, and a
                                // missing time becomes the current time, which ranks that device
                                // as most recently seen.
                                var pairedAt = r.IsDBNull(4) ? DateTime.UtcNow : DateTime.SpecifyKind(r.GetDateTime(4), DateTimeKind.Utc);
                                var lastSeen = r.IsDBNull(5) ? DateTime.UtcNow : DateTime.SpecifyKind(r.GetDateTime(5), DateTimeKind.Utc);
                                // Any non-zero revoked value counts as revoked; Convert.ToInt32
                                // accepts the usual numeric and boolean column types.
                                var isRevoked = !r.IsDBNull(6) && Convert.ToInt32(r.GetValue(6)) != 0;

                                // Devices are matched by id ignoring case. When several local
                                // entries share an id, only the first one is updated.
                                var existing = state.Devices.FirstOrDefault(d =>
                                    string.Equals(d.DeviceId, devId, StringComparison.OrdinalIgnoreCase));
                                if (existing != null)
                                {
                                    existing.HasCloudSeen = true;
                                    // The database time must be more than 3 s newer to win. For
                                    // example, a local 10:00:00 against a database 10:00:02 keeps
                                    // the local time and type, while 10:00:05 replaces the time
                                    // and switches ConnectionType to the database label.
                                    if (lastSeen > existing.LastSeenUtc.UtcDateTime.AddSeconds(3))
                                    {
                                        existing.LastSeenUtc = new DateTimeOffset(lastSeen, TimeSpan.Zero);
                                        existing.ConnectionType = UiStrings.hLf();
                                    }
                                    if (!string.IsNullOrWhiteSpace(lastUser))
                                        existing.LastUserName = lastUser;
                                    // The name is replaced only by a real database value, never by
                                    // the placeholder used for a null name, so a good local name
                                    // is not lost.
                                    if (!string.IsNullOrWhiteSpace(devName) && devName != UiStrings.hLQ())
                                        existing.DeviceName = devName;
                                    // Revocation combines both sources: if either side says
                                    // revoked, the device stays revoked.
                                    existing.IsRevoked = existing.IsRevoked || isRevoked;
                                }
                                else
                                {
                                    // A device known only to the database is added with the
                                    // database connection label, and LastUserId stays null because
                                    // the query supplies only a user name.
                                    state.Devices.Add(new PairedDeviceItem
                                    {
                                        DeviceId = devId,
                                        DeviceName = devName,
                                        Platform = platform,
                                        LastUserName = lastUser,
                                        PairedAtUtc = new DateTimeOffset(pairedAt, TimeSpan.Zero),
                                        LastSeenUtc = new DateTimeOffset(lastSeen, TimeSpan.Zero),
                                        IsRevoked = isRevoked,
                                        ConnectionType = UiStrings.hLf(),
                                        HasCloudSeen = true,
                                    });
                                }
                            }
                        }
                    }

                    // Sorted only after every row has been read; an exception earlier leaves any
                    // merged rows in their original order.
                    state.Devices = state.Devices
                        .OrderByDescending(d => d.LastSeenUtc)
                        .ToList();
                }
                catch (TimeoutException)
                {
                    mysql = null;
                }
                finally
                {
                    try { mysql?.Dispose(); }
                    catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies a revoke, activate or delete action directly to the server database row for the
        /// device. It runs on the thread pool and swallows failures, so a missing or unreachable
        /// database never blocks the gateway call that follows.
        /// </summary>
        private static Task DeletePairedDeviceFromDbAsync(string deviceId, string action)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                var conn = ResolveCurrentConnectionString();
                if (string.IsNullOrWhiteSpace(conn))
                    return;

                try
                {
                    MySqlConnection mysql = null;
                    try
                    {
                        mysql = new MySqlConnection(DaqiqDbConnectionTuner.Normalize(conn));
                        DaqiqDbConnectionTuner.OpenSafe(mysql, 6);
                        using (var cmd = mysql.CreateCommand())
                        {
                            // The action string selects one of three fixed statements, compared
                            // ignoring case. Any other action returns without running anything.
                            if (string.Equals(action, MessageTexts.aQY(), StringComparison.OrdinalIgnoreCase))
                                cmd.CommandText = MessageTexts.aQy();
                            else if (string.Equals(action, MessageTexts.aQZ(), StringComparison.OrdinalIgnoreCase))
                                cmd.CommandText = MessageTexts.aQz();
                            else if (string.Equals(action, MessageTexts.aqA(), StringComparison.OrdinalIgnoreCase))
                                cmd.CommandText = MessageTexts.aqa();
                            else
                                return;

                            // The trimmed id is bound as a named parameter rather than written
                            // into the SQL text.
                            cmd.Parameters.AddWithValue(UiStrings.NL(), deviceId.Trim());
                            var updated = cmd.ExecuteNonQuery();
                            // Only for a revoke that changed no rows, a second statement runs with
                            // the same id parameter. Its failure is ignored, and the method simply
                            // ends.
                            if (updated == 0 && string.Equals(action, MessageTexts.aQY(), StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    using (var cmd2 = mysql.CreateCommand())
                                    {
                                        cmd2.CommandText = MessageTexts.aqB();
                                        cmd2.Parameters.AddWithValue(UiStrings.NL(), deviceId.Trim());
                                        cmd2.ExecuteNonQuery();
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        mysql = null;
                    }
                    finally
                    {
                        try { mysql?.Dispose(); }
                        catch { }
                    }
                }
                catch
                {
                }
            });
        }
    }
}
