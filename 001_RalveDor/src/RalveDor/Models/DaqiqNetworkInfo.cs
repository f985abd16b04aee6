/*
 * Reads this machine's IPv4 adapters into a sorted, classified snapshot for a setup screen, and
 * tests whether a server host and port can be reached. Collect walks the live adapters and keeps
 * their non-loopback IPv4 unicast addresses. It tags each address with gateway, private, virtual
 * and auto-assigned flags, sorts them best-first and may mark the top one as recommended.
 * ProbeServer tries a TCP connect within a timeout, which RecommendedTimeoutMs can supply, and
 * when that fails or stalls it uses a ping to tell a closed port from an unseen host. ReachTitle
 * and ReachAdvice turn the resulting DaqiqServerReach into display text, and the network
 * exceptions the code expects are mapped to results or problem texts rather than rethrown.
 */
global using MelroliaNetworkInfo = RalveDor.Models.DaqiqNetworkInfo;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RalveDor.Models
{
    /// <summary>
    /// وصف محلي لبطاقة شبكة (IPv4 فقط).
    /// </summary>
    public sealed class DaqiqLocalAddress
    {
        /// <summary>اسم المحول كما يحدده النظام (مثل "Wi-Fi"، "Ethernet"، "vEthernet (WSL)").</summary>
        public string AdapterName { get; internal set; }

        /// <summary>نوع المحول بصياغة مستخدم (إيثرنت، واي فاي، شبكة افتراضية...).</summary>
        public string AdapterKind { get; internal set; }

        /// <summary>عنوان IPv4 المحلي كسلسلة منقطة (مثل "192.168.1.12").</summary>
        public string Address { get; internal set; }

        /// <summary>قناع الشبكة بصياغة منقطة (مثل "255.255.255.0")، أو سلسلة فارغة إن تعذّر قراءته.</summary>
        public string SubnetMask { get; internal set; }

        /// <summary>صحيح إن كان له عنوان بوابة IPv4 غير صفري (أي متّصل خارج الشبكة المحلية فعلاً).</summary>
        public bool HasGateway { get; internal set; }

        /// <summary>صحيح إن كان من فئة عنوان محلي خاص (192.168/10/172.16-31).</summary>
        public bool IsPrivate { get; internal set; }

        /// <summary>صحيح إن كان المحول افتراضياً شائعاً (VMware/VirtualBox/Hyper-V/WSL/Docker/TAP...).</summary>
        public bool IsVirtual { get; internal set; }

        /// <summary>صحيح إن كان العنوان من 169.254.x.x (IP تلقائي لا يصل لأي شيء خارج الجهاز).</summary>
        public bool IsAutoAssigned { get; internal set; }

        /// <summary>صحيح حين يكون هذا العنوان أنسب كخيار افتراضي للمستخدم في شاشة الإعداد.</summary>
        public bool IsRecommended { get; internal set; }
    }

    /// <summary>لقطة حالة شبكة هذا الجهاز مُحلّلة ومصنَّفة — يكتفي الاستدعاء بقراءة الخصائص وعرضها.</summary>
    public sealed class DaqiqLocalNetworkSnapshot
    {
        /// <summary>
        /// Only code in this assembly creates snapshots, and Addresses starts as an empty list so
        /// that HasAddresses and the Count checks in Collect never meet null.
        /// </summary>
        internal DaqiqLocalNetworkSnapshot()
        {
            Addresses = new List<DaqiqLocalAddress>();
        }

        /// <summary>اسم هذا الجهاز كما يعرف نفسه على الشبكة.</summary>
        public string MachineName { get; internal set; }

        /// <summary>قائمة عناوين IPv4 القابلة للاختيار، مرتّبة بأفضلها أولاً (عنوان خاص + متّصل بالبوابة + غير افتراضي).</summary>
        public List<DaqiqLocalAddress> Addresses { get; private set; }

        /// <summary>عنوان سبب عدم وجود عناوين قابلة للاختيار (مثل: "هذا الجهاز غير متصل بأي شبكة")، أو سلسلة فارغة عند وجود ما يصلح.</summary>
        public string ProblemTitle { get; internal set; }

        /// <summary>نصيحة علاج للحالة السابقة (ما يجب أن يفعله المستخدم)، أو سلسلة فارغة.</summary>
        public string ProblemAdvice { get; internal set; }

        /// <summary>استثناء النظام الخام إن فشل قراءة الشبكة، أو null حين لا فشل تقني.</summary>
        public Exception Failure { get; internal set; }

        /// <summary>صحيح إذا وُجد عنوان IPv4 قابل للاختيار واحد على الأقل.</summary>
        public bool HasAddresses => Addresses.Count > 0;

        /// <summary>صحيح إذا كانت كل العناوين المكتشفة من نوع IP تلقائي (169.254.x.x) دون استثناء — حالة شائعة عند فشل DHCP.</summary>
        public bool AllAutoAssigned { get; internal set; }
    }

    /// <summary>كل ما يمسّ الشبكة في RalveDor — لا استثناء خام يتسرّب، وكل مسار له مهلة/نص علاج محدّدان.</summary>
    public static class DaqiqNetworkInfo
    {
        /// <summary>
        /// Timeouts are in milliseconds. LanTimeoutMs covers loopback, the default host, private
        /// addresses and non-positive timeouts passed to ProbeServer. RemoteTimeoutMs covers host
        /// names and public addresses, and PingTimeoutMs bounds each fallback ping in PingSucceeds.
        /// </summary>
        private const int LanTimeoutMs = 3000;
        private const int RemoteTimeoutMs = 8000;
        private const int PingTimeoutMs = 900;

        /// <summary>
        /// يجمع ويحلّل عناوين IPv4 المحلية ويصنّفها (خاص/افتراضي/تلقائي) ويضع توصيةً جاهزة بأفضلها.
        /// يضبط ProblemTitle/ProblemAdvice إن لم توجد عناوين قابلة للاختيار، ولا يعرض شيئاً — استدعاءٌ صافٍ يُعاد.
        /// </summary>
        public static DaqiqLocalNetworkSnapshot Collect()
        {
            // The snapshot is returned on every path, including early failures, so callers read
            // ProblemTitle, ProblemAdvice and Failure instead of catching exceptions.
            DaqiqLocalNetworkSnapshot snapshot = new DaqiqLocalNetworkSnapshot();
            try { snapshot.MachineName = Environment.MachineName; }
            catch (InvalidOperationException) { snapshot.MachineName = string.Empty; }

            NetworkInterface[] adapters;
            try
            {
                // If enumeration throws either caught exception, Failure keeps it and the snapshot
                // returns at once with an empty address list and its problem texts set.
                adapters = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException ex)
            {
                snapshot.Failure = ex;
                snapshot.ProblemTitle = "تعذّر قراءة إعدادات الشبكة في هذا الجهاز.";
                snapshot.ProblemAdvice = "أعد تشغيل خدمة الشبكة أو الجهاز ثم أعد فتح البرنامج — هذا ليس خطأً في برنامج دقيق.";
                return snapshot;
            }
            catch (PlatformNotSupportedException ex)
            {
                snapshot.Failure = ex;
                snapshot.ProblemTitle = "هذا النظام لا يدعم استعلام إعدادات الشبكة.";
                snapshot.ProblemAdvice = "تحقق من نسخة مايكروسوفت ويندوز النشطة على هذا الجهاز.";
                return snapshot;
            }

            if (adapters != null)
            {
                foreach (NetworkInterface adapter in adapters)
                {
                    // Adapters that are not Up, and loopback and tunnel interfaces, are skipped
                    // before their properties are read. An adapter whose properties or unicast
                    // list throws NetworkInformationException, or returns null, is skipped as
                    // well.
                    if (adapter == null) continue;
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    IPInterfaceProperties properties;
                    try { properties = adapter.GetIPProperties(); }
                    catch (NetworkInformationException) { continue; }
                    if (properties == null) continue;

                    // Gateway, virtual and kind are worked out once per adapter and shared by
                    // every address found on it.
                    bool hasGateway = HasUsableGateway(properties);
                    bool isVirtual = IsVirtualAdapter(adapter);
                    string kind = DescribeAdapterKind(adapter.NetworkInterfaceType);
                    UnicastIPAddressInformationCollection unicasts;
                    try { unicasts = properties.UnicastAddresses; }
                    catch (NetworkInformationException) { continue; }
                    if (unicasts == null) continue;

                    foreach (UnicastIPAddressInformation unicast in unicasts)
                    {
                        if (unicast == null || unicast.Address == null) continue;
                        // Only IPv4 survives here: other address families and loopback addresses
                        // are dropped, and the four-byte check guards the octet indexing that
                        // follows.
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(unicast.Address)) continue;
                        byte[] octets = unicast.Address.GetAddressBytes();
                        if (octets.Length != 4) continue;

                        snapshot.Addresses.Add(new DaqiqLocalAddress
                        {
                            AdapterName = SafeAdapterName(adapter),
                            AdapterKind = kind,
                            Address = unicast.Address.ToString(),
                            SubnetMask = unicast.IPv4Mask == null ? string.Empty : unicast.IPv4Mask.ToString(),
                            HasGateway = hasGateway,
                            IsPrivate = IsPrivateV4(octets),
                            IsVirtual = isVirtual,
                            IsAutoAssigned = octets[0] == 169 && octets[1] == 254
                        });
                    }
                }
            }

            // When no address is left, the no-IP texts are set, and the list is returned without
            // sorting and with nothing recommended.
            if (snapshot.Addresses.Count == 0)
            {
                snapshot.ProblemTitle = "لم يُعثر على عنوان IP لهذا الجهاز على أي شبكة.";
                snapshot.ProblemAdvice = "تحقق من كبل الشبكة، أو تشغيل واي فاي وانخراطه في شبكة، ثم افتح هذه الشاشة مرة أخرى.";
                return snapshot;
            }

            // After the best-first sort, only the first entry can be recommended, and only if it
            // is not 169.254. Because auto-assigned entries sort last, a first entry that is
            // auto-assigned means every entry is, and then none is recommended.
            snapshot.Addresses.Sort(CompareAddressesBestFirst);
            snapshot.Addresses[0].IsRecommended = !snapshot.Addresses[0].IsAutoAssigned;

            // AllAutoAssigned and its problem texts are set only when every address is 169.254.
            // Those addresses stay in the list, so HasAddresses is still true alongside a
            // ProblemTitle.
            bool allAuto = true;
            foreach (DaqiqLocalAddress entry in snapshot.Addresses)
            {
                if (!entry.IsAutoAssigned) { allAuto = false; break; }
            }

            snapshot.AllAutoAssigned = allAuto;
            if (allAuto)
            {
                snapshot.ProblemTitle = "هذا الجهاز حصل على IP تلقائي من خادم محلي آخر (169.254.x.x).";
                snapshot.ProblemAdvice = "فعّل DHCP في هذا الجهاز أو خصّص له IP ثابتاً ضمن شبكة مشتركة مع الخادم، ثم أعد فتح شاشة الإعداد.";
            }

            return snapshot;
        }

        private static int CompareAddressesBestFirst(DaqiqLocalAddress left, DaqiqLocalAddress right)
        {
            int compare = BoolKey(left.IsAutoAssigned).CompareTo(BoolKey(right.IsAutoAssigned));
            if (compare != 0) return compare;

            compare = BoolKey(!left.HasGateway).CompareTo(BoolKey(!right.HasGateway));
            if (compare != 0) return compare;

            compare = BoolKey(!left.IsPrivate).CompareTo(BoolKey(!right.IsPrivate));
            if (compare != 0) return compare;

            compare = BoolKey(left.IsVirtual).CompareTo(BoolKey(right.IsVirtual));
            if (compare != 0) return compare;

            return string.Compare(left.Address, right.Address, StringComparison.Ordinal);
        }

        private static int BoolKey(bool flag) => flag ? 1 : 0;

        /// <summary>
        /// A blank name, or one that throws NetworkInformationException on reading, falls back to a
        /// fixed placeholder label. Any other name is trimmed.
        /// </summary>
        private static string SafeAdapterName(NetworkInterface adapter)
        {
            try
            {
                string name = adapter.Name;
                return string.IsNullOrWhiteSpace(name) ? "بطاقة شبكة غير مسمّاة" : name.Trim();
            }
            catch (NetworkInformationException)
            {
                return "بطاقة شبكة غير مسمّاة";
            }
        }

        /// <summary>
        /// Returns true on the first IPv4 gateway whose four octets are not all zero. OR-ing the
        /// octets gives zero only for 0.0.0.0. A NetworkInformationException while reading the
        /// collection yields false.
        /// </summary>
        private static bool HasUsableGateway(IPInterfaceProperties properties)
        {
            try
            {
                GatewayIPAddressInformationCollection gateways = properties.GatewayAddresses;
                if (gateways == null) return false;
                foreach (GatewayIPAddressInformation gateway in gateways)
                {
                    if (gateway == null || gateway.Address == null) continue;
                    if (gateway.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    byte[] octets = gateway.Address.GetAddressBytes();
                    if (octets.Length != 4) continue;
                    if ((octets[0] | octets[1] | octets[2] | octets[3]) != 0) return true;
                }
            }
            catch (NetworkInformationException) { }
            return false;
        }

        /// <summary>
        /// Does a case-insensitive substring match of the description plus the name against a fixed
        /// marker list. For example, the name "vEthernet (WSL)" matches on both vEthernet and WSL.
        /// If reading either value throws NetworkInformationException, the adapter counts as not
        /// virtual.
        /// </summary>
        private static bool IsVirtualAdapter(NetworkInterface adapter)
        {
            string combined;
            try
            {
                combined = (adapter.Description ?? string.Empty) + " " + (adapter.Name ?? string.Empty);
            }
            catch (NetworkInformationException)
            {
                return false;
            }

            string[] markers =
            {
                "VMware", "Hyper-V", "VirtualBox", "vEthernet", "WSL", "Docker", "VPN",
                "TAP-Windows", "Npcap", "Teredo"
            };

            foreach (string marker in markers)
            {
                if (combined.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the interface type to a display label. Wireless, the Ethernet variants and the PPP
        /// and WWAN types each get their own label, and every other type gets the generic one.
        /// </summary>
        private static string DescribeAdapterKind(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Wireless80211:
                    return "شبكة لاسلكية (واي فاي)";
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return "إيثرنت (سلك)";
                case NetworkInterfaceType.Ppp:
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2:
                    return "شبكة هاتف محمول";
                default:
                    return "شبكة";
            }
        }

        private static bool IsPrivateV4(byte[] octets)
        {
            if (octets.Length != 4)
            {
                return false;
            }
            if (octets[0] == 10)
            {
                return true;
            }
            if (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
            {
                return true;
            }
            return octets[0] == 192 && octets[1] == 168;
        }

        /// <summary>
        /// مهلة موصى بها تلقائياً للاتصال بالخادم: شبهة شبكة محلية (يكفي 3 ثوانٍ) أم بعيدة/خارج-الشبكة (8 ثوانٍ).
        /// </summary>
        public static int RecommendedTimeoutMs(string host)
        {
            string normalized = (host ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return LanTimeoutMs;
            }
            if (normalized.Equals(RalveDor.DaqiqService.DefaultServerHost, StringComparison.OrdinalIgnoreCase) ||
                normalized == RalveDor.DaqiqService.LocalLoopbackHost ||
                normalized == RalveDor.DaqiqService.IpLoopbackHost)
            {
                return LanTimeoutMs;
            }

            IPAddress parsed;
            if (!IPAddress.TryParse(normalized, out parsed))
            {
                return RemoteTimeoutMs;
            }
            if (IPAddress.IsLoopback(parsed))
            {
                return LanTimeoutMs;
            }
            return IsPrivateV4(parsed.GetAddressBytes()) ? LanTimeoutMs : RemoteTimeoutMs;
        }

        /// <summary>
        /// يختبر الوصول إلى خادم RalveDor لحظياً (اتصال TCP غير متزامن مع مهلة محددة).
        /// يُرجع NotChecked فقط حين يكون العنوان فارغاً أو المنفذ غير صالح؛ وإلا فنتيجة حقيقية: منفذ مفتوح / منفذ مقفل / لا يُرى / الاسم لا يُحلّ.
        /// </summary>
        public static DaqiqServerReach ProbeServer(string host, int port, int timeoutMs)
        {
            string normalized = (host ?? string.Empty).Trim();
            // An empty host or a port outside 1..65535 is the only route to NotChecked. The named
            // loopback host is swapped for the IP loopback host, and a non-positive timeout
            // becomes LanTimeoutMs.
            if (normalized.Length == 0 || port <= 0 || port > 65535)
            {
                return DaqiqServerReach.NotChecked;
            }
            if (normalized == RalveDor.DaqiqService.LocalLoopbackHost)
            {
                normalized = RalveDor.DaqiqService.IpLoopbackHost;
            }
            if (timeoutMs <= 0)
            {
                timeoutMs = LanTimeoutMs;
            }

            TcpClient client = new TcpClient();
            Task connectTask;
            try
            {
                // ConnectAsync can throw before returning a task. A SocketException is classified,
                // an ArgumentException is reported as a name that does not resolve, and all of
                // this happens before any wait.
                connectTask = client.ConnectAsync(normalized, port);
            }
            catch (SocketException ex)
            {
                CloseQuietly(client);
                return ClassifySocketNameGate(ex, normalized);
            }
            catch (ArgumentException)
            {
                CloseQuietly(client);
                return DaqiqServerReach.NameNotResolved;
            }
            catch (ObjectDisposedException)
            {
                return DaqiqServerReach.HostUnreachable;
            }

            bool completed;
            try
            {
                // Wait returns false on timeout. A faulted connect surfaces as an
                // AggregateException: its base SocketException is classified, and anything else
                // counts as unreachable.
                completed = connectTask.Wait(timeoutMs);
            }
            catch (AggregateException aggregate)
            {
                CloseQuietly(client);
                SocketException inner = aggregate.GetBaseException() as SocketException;
                return inner != null ? ClassifySocketNameGate(inner, normalized) : DaqiqServerReach.HostUnreachable;
            }

            if (!completed)
            {
                // On timeout the connect is still pending, so the client is closed only when that
                // task finishes. Reading task.Exception marks any fault as observed. The ping then
                // decides between a silent port and an absent host.
                connectTask.ContinueWith(task =>
                {
                    Exception ignored = task.Exception;
                    CloseQuietly(client);
                }, TaskScheduler.Default);
                return PingSucceeds(normalized)
                    ? DaqiqServerReach.HostUpPortClosed
                    : DaqiqServerReach.HostUnreachable;
            }

            // Connected is read before CloseQuietly so that it reflects the finished connect. A
            // completed task that did not connect falls back to the ping test.
            bool connected = client.Connected;
            CloseQuietly(client);
            if (connected)
            {
                return DaqiqServerReach.PortOpen;
            }
            return PingSucceeds(normalized)
                ? DaqiqServerReach.HostUpPortClosed
                : DaqiqServerReach.HostUnreachable;
        }

        /// <summary>
        /// ConnectionRefused means something at that address answered, so the host is up and the
        /// port is closed. HostNotFound, TryAgain and NoData are name-lookup failures. Any other
        /// socket error falls back to the ping test.
        /// </summary>
        private static DaqiqServerReach ClassifySocketNameGate(SocketException exception, string normalized)
        {
            SocketError code = exception.SocketErrorCode;
            if (code == SocketError.ConnectionRefused)
            {
                return DaqiqServerReach.HostUpPortClosed;
            }
            if (code == SocketError.HostNotFound || code == SocketError.TryAgain || code == SocketError.NoData)
            {
                return DaqiqServerReach.NameNotResolved;
            }
            return PingSucceeds(normalized)
                ? DaqiqServerReach.HostUpPortClosed
                : DaqiqServerReach.HostUnreachable;
        }

        /// <summary>
        /// Sends one echo request bounded by PingTimeoutMs, and only IPStatus.Success counts. Each
        /// caught exception type yields false, so a host that does not answer ping is classed as
        /// unreachable by the callers.
        /// </summary>
        private static bool PingSucceeds(string host)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(host, PingTimeoutMs);
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                return false;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Close errors are swallowed so that cleanup on every probe path, including the timeout
        /// continuation, does not throw SocketException or ObjectDisposedException.
        /// </summary>
        private static void CloseQuietly(TcpClient client)
        {
            try
            {
                client.Close();
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>عنوان قصير لنتيجة الوصول (للإعدادات والترحيل).</summary>
        public static string ReachTitle(DaqiqServerReach reach, string host, int port)
        {
            // The host text is trimmed, and when it is empty the titles use the generic server
            // word. PortOpen builds its own phrasing, NameNotResolved quotes the host as given,
            // and NotChecked shares the untested title with any unknown value.
            string normalized = (host ?? string.Empty).Trim();
            string hostDisplay = normalized.Length == 0 ? "الخادم" : "الخادم " + normalized;
            switch (reach)
            {
                case DaqiqServerReach.PortOpen:
                    return (normalized.Length == 0 ? "الخادم" : "خادم " + normalized) + " متاح على المنفذ " + port.ToString() + " ✓";
                case DaqiqServerReach.HostUpPortClosed:
                    return hostDisplay + " يرى هذا الجهاز لكن المنفذ " + port.ToString() + " مقفل على جدار الحماية";
                case DaqiqServerReach.NameNotResolved:
                    return "اسم «" + normalized + "» لا يوجد على شبكتك";
                case DaqiqServerReach.HostUnreachable:
                    return hostDisplay + " غير مرئي من هذا الجهاز";
                case DaqiqServerReach.NotChecked:
                default:
                    return "لم يُختبر الاتصال بالخادم بعد";
            }
        }

        /// <summary>نص علاج قصير تحت العنوان المذكور (يكمل الحالة دون تكرار العنوان).</summary>
        public static string ReachAdvice(DaqiqServerReach reach)
        {
            // The advice complements ReachTitle without repeating it. PortOpen needs none and
            // returns an empty string, while NotChecked and any unknown value ask for a connection
            // test before saving.
            switch (reach)
            {
                case DaqiqServerReach.PortOpen:
                    return string.Empty;
                case DaqiqServerReach.HostUpPortClosed:
                    return "الجهاز الخادم يُرى ويستجيب لكن جدار حماية الويندوز يحجب المنفذ — يجب السماح به على الخادم نفسه.";
                case DaqiqServerReach.NameNotResolved:
                    return "شبكتك لا تعرف هذا الجهاز بهذا الاسم — استخدم IP الخادم الثابت كبديل للاسم.";
                case DaqiqServerReach.HostUnreachable:
                    return "الجهاز الخادم غير موجود أصلاً على هذه الشبكة أو مطفأ أو معزول عنها — راجع إعدادات الخادم.";
                case DaqiqServerReach.NotChecked:
                default:
                    return "اختبر الاتصال بالخادم قبل الحفظ.";
            }
        }
    }
}
