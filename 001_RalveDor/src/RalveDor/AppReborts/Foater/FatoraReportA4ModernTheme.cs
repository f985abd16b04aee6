/*
 * Describes the modern A4 invoice theme and settles how each document is shown. A fixed table of
 * invoice kinds, each with its labels and preference keys, is filtered by business type for
 * display, and the kind for a print context is worked out from sale mode, pay type and invoice
 * type or name. Colour palettes are built from two hex colours, with darker, lighter and
 * contrast-checked shades derived from them. Per-user choices (template, palette, whether each
 * totals row shows) are read from the document print preference store. BuildTotals uses those
 * choices to decide which summary rows, in what order, go under the invoice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using App;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppReborts.Foater
{
    /// <summary>
    /// ثيم الفاتورة A4 (Modern) قابل للتخصيص.
    /// </summary>
    public static class FatoraReportA4ModernTheme
    {
        /// <summary>قيمة TemplateChoice التي تفعّل القالب المطابق للعينة.</summary>
        public const string ModernTemplateValue = "Modern";

        /// <summary>
        /// Near-black ink for main text, kept as one static colour so TextDark hands out the same
        /// value every time.
        /// </summary>
        static readonly System.Drawing.Color InkBlack = System.Drawing.Color.FromArgb(31, 31, 31);

        /// <summary>لون النص الرئيسي داخل الفاتورة.</summary>
        public static Color TextDark => InkBlack;

        /// <summary>لون النص الثانوي داخل الفاتورة.</summary>
        public static Color TextMuted => Color.FromArgb(43, 43, 43);

        /// <summary>أنواع الفواتير المتاحة للاختيار.</summary>
        public static IReadOnlyList<ModernInvoiceKindInfo> Kinds => AllKinds();

        /// <summary>الأنواع المتاحة حسب نشاط المنشأة.</summary>
        public static IReadOnlyList<ModernInvoiceKindInfo> AllKinds()
        {
            // Both visibility flags are read fresh on every call, so Kinds and AllKinds reflect
            // the current business settings rather than a cached list.
            bool showRestaurant =
                MelroliaBusinessTypeService.IsRestaurantSaleModesVisible();
            bool showStock =
                MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();

            // Capacity is the full table size, since filtering can only remove entries; order is
            // kept from AllKindsList.
            var list = new List<ModernInvoiceKindInfo>(AllKindsList.Count);
            foreach (var k in AllKindsList)
            {
                // Restaurant invoices are offered only when restaurant sale modes are visible for
                // this business.
                if (k.Kind == ModernInvoiceKind.Restaurant && !showRestaurant)
                    continue;
                // Opening stock and stock issue need inventory, so both drop out together when
                // warehouses are hidden.
                if ((k.Kind == ModernInvoiceKind.OpeningStock ||
                    k.Kind == ModernInvoiceKind.StockIssue) && !showStock)
                    continue;

                list.Add(k);
            }

            return list;
        }

        /// <summary>بيانات نوع الفاتورة، أو النوع الأول إن لم يوجد.</summary>
        public static ModernInvoiceKindInfo Info(ModernInvoiceKind kind)
        {
            // Searches the unfiltered table, so hidden kinds still resolve to their own labels and
            // keys.
            foreach (var k in AllKindsList)
            {
                if (k.Kind == kind)
                    return k;
            }

            // Unknown kinds fall back to the first table entry, which is Sale; keep Sale first in
            // AllKindsList.
            return AllKindsList[0];
        }

        /// <summary>
        /// Master table of all eleven kinds. Each entry's default palette id is the same string
        /// call as the Id of one entry in Palettes (Sale uses YV, the first palette), so
        /// ResolvePalette can find it. The entry's order is the display order and the first entry
        /// is the fallback for Info.
        /// </summary>
        static readonly IReadOnlyList<ModernInvoiceKindInfo> AllKindsList =
            new List<ModernInvoiceKindInfo>
            {
                Kind(ModernInvoiceKind.Sale, UiStrings.yr(), UiStrings.SimplifiedInvoiceTitle(),
                    UiStrings.yS(), UiStrings.ys(), UiStrings.YV(), UiStrings.yT(), UiStrings.yt()),
                Kind(ModernInvoiceKind.ServiceSale, UiStrings.yU(), UiStrings.yu(),
                    UiStrings.yS(), UiStrings.ys(), UiStrings.Yz(), UiStrings.yV(), UiStrings.yv()),
                Kind(ModernInvoiceKind.Quotation, UiStrings.yW(), UiStrings.lU(),
                    UiStrings.yw(), UiStrings.yX(), UiStrings.YY(), UiStrings.yx(), UiStrings.yY()),
                Kind(ModernInvoiceKind.Restaurant, UiStrings.yy(), UiStrings.yZ(),
                    UiStrings.yS(), UiStrings.ys(), UiStrings.yb(), UiStrings.yz(), UiStrings.ZA()),
                Kind(ModernInvoiceKind.Purchase, UiStrings.Za(), UiStrings.TaxInvoiceTitle(),
                    UiStrings.ZB(), UiStrings.ys(), UiStrings.yd(), UiStrings.Zb(), UiStrings.ZC()),
                Kind(ModernInvoiceKind.ConsumablePurchase, UiStrings.Zc(),
                    UiStrings.ZD(), UiStrings.ZB(), UiStrings.ys(), UiStrings.yf(),
                    UiStrings.Zd(), UiStrings.ZE()),
                Kind(ModernInvoiceKind.PurchaseOrder, UiStrings.Ze(), UiStrings.lu(),
                    UiStrings.ZF(), UiStrings.Zf(), UiStrings.yh(), UiStrings.ZG(), UiStrings.Zg()),
                Kind(ModernInvoiceKind.SaleReturn, UiStrings.ZH(),
                    UiStrings.fQ(), UiStrings.yS(), UiStrings.Zh(), UiStrings.yj(),
                    UiStrings.ZI(), UiStrings.Zi()),
                Kind(ModernInvoiceKind.PurchaseReturn,
                    UiStrings.ZJ(), UiStrings.fq(),
                    UiStrings.ZB(), UiStrings.Zh(), UiStrings.yl(), UiStrings.Zj(), UiStrings.ZK()),
                Kind(ModernInvoiceKind.OpeningStock, UiStrings.Mn(),
                    UiStrings.Mn(), UiStrings.UG(), UiStrings.Zk(), UiStrings.yn(),
                    UiStrings.ZL(), UiStrings.Zl()),
                Kind(ModernInvoiceKind.StockIssue, UiStrings.ZM(),
                    UiStrings.eB(), UiStrings.Zm(), UiStrings.Zk(), UiStrings.yp(),
                    UiStrings.ZN(), UiStrings.Zn()),
            };

        /// <summary>
        /// Small factory so each table row lists its seven strings positionally: display name,
        /// title, party label, number label, default palette id, template preference key and
        /// palette preference key.
        /// </summary>
        static ModernInvoiceKindInfo Kind(
            ModernInvoiceKind kind,
            string displayName,
            string title,
            string partyLabel,
            string numberLabel,
            string paletteId,
            string templateKey,
            string paletteKey)
        {
            return new ModernInvoiceKindInfo
            {
                Kind = kind,
                DisplayName = displayName,
                Title = title,
                PartyLabel = partyLabel,
                NumberLabel = numberLabel,
                DefaultPaletteId = paletteId,
                TemplateKey = templateKey,
                PaletteKey = paletteKey,
            };
        }

        /// <summary>
        /// لوحات الألوان — كل لوحة تولّد تدرجها الداكن والهالة الفاتحة
        /// آلياً من «اللون الأصلي» عندما لا تُمرَّر صراحةً.
        /// </summary>
        public static IReadOnlyList<ModernInvoicePalette> Palettes { get; } =
            new List<ModernInvoicePalette>
            {
                Pal(UiStrings.YV(), UiStrings.Yv(), UiStrings.YW(), UiStrings.Yw(), UiStrings.YX(), UiStrings.Yx()),
                Pal(UiStrings.YY(), UiStrings.Yy(), UiStrings.YZ(), UiStrings.Yw()),
                Pal(UiStrings.Yz(), UiStrings.yA(), UiStrings.ya(), UiStrings.yB()),
                Pal(UiStrings.yb(), UiStrings.yC(), UiStrings.yc(), UiStrings.yD()),
                Pal(UiStrings.yd(), UiStrings.yE(), UiStrings.ye(), UiStrings.yF()),
                Pal(UiStrings.yf(), UiStrings.yG(), UiStrings.yg(), UiStrings.yH()),
                Pal(UiStrings.yh(), UiStrings.yI(), UiStrings.yi(), UiStrings.yJ()),
                Pal(UiStrings.yj(), UiStrings.yK(), UiStrings.yk(), UiStrings.yL()),
                Pal(UiStrings.yl(), UiStrings.yM(), UiStrings.ym(), UiStrings.yN()),
                Pal(UiStrings.yn(), UiStrings.yO(), UiStrings.yo(), UiStrings.yP()),
                Pal(UiStrings.yp(), UiStrings.yQ(), UiStrings.yq(), UiStrings.yR()),
            };

        /// <summary>
        /// Returns null rather than a default, so callers can chain fallbacks with ??. Null or
        /// whitespace ids are trimmed to empty and return null at once; matching ignores case, so a
        /// stored id typed in any case still finds its palette.
        /// </summary>
        public static ModernInvoicePalette FindPalette(string id)
        {
            string key = (id ?? string.Empty).Trim();
            if (key.Length == 0)
                return null;

            foreach (var p in Palettes)
            {
                if (string.Equals(p.Id, key, StringComparison.OrdinalIgnoreCase))
                    return p;
            }

            // No palette has this id.
            return null;
        }

        /// <summary>اللوحة المضبوطة لنوع فاتورة أو اللوحة الافتراضية.</summary>
        public static ModernInvoicePalette ResolvePalette(ModernInvoiceKind kind)
        {
            // Fallback chain: the user's stored palette for this kind, then the kind's default
            // palette id, then the first palette, so a stale or deleted stored id never leaves the
            // invoice without colours.
            var info = Info(kind);
            return FindPalette(Stored(info.PaletteKey)) ??
                FindPalette(info.DefaultPaletteId) ??
                Palettes[0];
        }

        /// <summary>هل هذا النوع يعرض بالقالب الحديث (ثيماته وألوانه خاصة).</summary>
        public static bool UsesModernFor(ModernInvoiceKind kind)
        {
            // The stored template choice for the kind is trimmed and compared without case to the
            // modern marker; no stored choice gives an empty string and therefore false.
            return string.Equals(
                (Stored(Info(kind).TemplateKey) ?? string.Empty).Trim(),
                UiStrings.YJ(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a missing preference into an empty string so callers can trim and compare without
        /// null checks.
        /// </summary>
        static string Stored(string key)
        {
            return ReadStoredChoice(key) ?? string.Empty;
        }

        /// <summary>
        /// Looks up the user preference for the key and passes the settings value for the same key
        /// as the second argument, so a per-user choice and an application-wide setting are
        /// consulted under one key.
        /// </summary>
        public static string ReadStoredChoice(string key)
        {
            return UserDocumentPrintPreferenceStore.Get(
                key,
                MelroliaSettingsService.GetString(key, null));
        }

        public static void WriteChoice(string key, string value)
        {
            // Blank keys are ignored so nothing is stored under an empty name.
            if (string.IsNullOrWhiteSpace(key))
                return;

            // Values are trimmed and null is stored as empty, which readers then treat as no
            // choice.
            UserDocumentPrintPreferenceStore.Set(
                key,
                (value ?? string.Empty).Trim());
        }

        /// <summary>مفتاح المستخدم لاختيار ظهور/إخفاء خانة مجموع.</summary>
        public static string TotalsKey(ModernTotalsField field)
        {
            // Each field has its own preference key; Remaining and any field not listed share the
            // default key.
            switch (field)
            {
                case ModernTotalsField.Subtotal: return UiStrings.Yj();
                case ModernTotalsField.Discount: return UiStrings.YK();
                case ModernTotalsField.Expenses: return UiStrings.Yk();
                case ModernTotalsField.Additions: return UiStrings.YL();
                case ModernTotalsField.Tax: return UiStrings.Yl();
                case ModernTotalsField.Withholding: return UiStrings.YM();
                case ModernTotalsField.GrandTotal: return UiStrings.Ym();
                case ModernTotalsField.Paid: return UiStrings.YN();
                default: return UiStrings.Yn();
            }
        }

        /// <summary>اسم الخانة المعتمد في الصفحة وإعدادات الطباعة.</summary>
        public static string TotalsCaption(ModernTotalsField field)
        {
            // Captions here match the labels BuildTotals uses for the same fields, so settings
            // screens and the printed page name rows alike.
            switch (field)
            {
                case ModernTotalsField.Subtotal: return UiStrings.ItemCodeHeader();
                case ModernTotalsField.Discount: return UiStrings.ItemNameHeader();
                case ModernTotalsField.Expenses: return UiStrings.Yo();
                case ModernTotalsField.Additions: return UiStrings.YP();
                case ModernTotalsField.Tax: return UiStrings.Lp();
                case ModernTotalsField.Withholding: return UiStrings.Yp();
                case ModernTotalsField.GrandTotal: return UiStrings.YQ();
                case ModernTotalsField.Paid: return UiStrings.Yq();
                default: return UiStrings.YR();
            }
        }

        /// <summary>
        /// وضع الخانة المحفوظ للمستخدم. في حال عدم وجود تفضيل تكون الخانة
        /// تلقائية.
        /// </summary>
        public static ModernTotalsMode GetTotalsMode(ModernTotalsField field)
        {
            // With nothing stored, Stored returns empty and ParseMode gives Auto.
            return ParseMode(Stored(TotalsKey(field)));
        }

        public static ModernTotalsMode ParseMode(string value)
        {
            // Only the two exact markers (after trimming, any case) give Show or Hide; empty, null
            // or unknown text means Auto.
            string normalized = (value ?? string.Empty).Trim();
            if (string.Equals(
                normalized, UiStrings.Yr(), StringComparison.OrdinalIgnoreCase))
                return ModernTotalsMode.Show;

            if (string.Equals(
                normalized, UiStrings.YS(), StringComparison.OrdinalIgnoreCase))
                return ModernTotalsMode.Hide;

            return ModernTotalsMode.Auto;
        }

        public static string ModeToStorage(ModernTotalsMode mode)
        {
            // Auto is written as a third marker, and any text other than the Show and Hide markers
            // reads back as Auto.
            switch (mode)
            {
                case ModernTotalsMode.Hide: return UiStrings.YS();
                case ModernTotalsMode.Show: return UiStrings.Yr();
                default: return UiStrings.Ys();
            }
        }

        /// <summary>العثور على نوع الفاتورة من سياق الطباعة.</summary>
        public static ModernInvoiceKind ResolveKind(
            InvoicePrintContext context)
        {
            // A missing context prints as a plain sale.
            if (context == null)
                return ModernInvoiceKind.Sale;

            return ResolveKind(
                context.InvoiceType,
                context.SaleModeID,
                context.PayTypeId,
                context.InvoiceTypeName,
                context.PayTypeName);
        }

        public static ModernInvoiceKind ResolveKind(
            int invoiceType,
            int saleMode,
            int? payTypeId,
            string invoiceTypeName,
            string payTypeName)
        {
            // Combines the invoice type name and pay type name into one classification, compared
            // below with the quotation and purchase order titles.
            string combined = ReportHelpers.ClassifyPaymentKind(invoiceTypeName, payTypeName);
            // Quotation is tested first, so it wins over every other rule. For example, saleMode 4
            // with payTypeId 5 resolves to Quotation, not PurchaseOrder.
            if (saleMode == 4 || payTypeId == 4 ||
                string.Equals(combined, UiStrings.lU(), StringComparison.Ordinal))
            {
                return ModernInvoiceKind.Quotation;
            }

            // Purchase order comes second and also overrides the invoice type number.
            if (saleMode == 5 || payTypeId == 5 ||
                string.Equals(combined, UiStrings.lu(), StringComparison.Ordinal))
            {
                return ModernInvoiceKind.PurchaseOrder;
            }

            // A negative invoice type means the number is unknown, so the type is taken from the
            // name; TypeFromName returns -1 if that also fails, which matches no case below.
            int resolvedType = invoiceType >= 0
                ? invoiceType
                : TypeFromName(invoiceTypeName);
            // Sale and unknown types are not listed, so they fall through to the restaurant check.
            switch (resolvedType)
            {
                case InvoiceTypePolicy.Purchase: return ModernInvoiceKind.Purchase;
                case InvoiceTypePolicy.PurchaseReturn: return ModernInvoiceKind.PurchaseReturn;
                case InvoiceTypePolicy.SaleReturn: return ModernInvoiceKind.SaleReturn;
                case InvoiceTypePolicy.OpeningGoods: return ModernInvoiceKind.OpeningStock;
                case InvoiceTypePolicy.StockIssue: return ModernInvoiceKind.StockIssue;
                case InvoiceTypePolicy.ConsumablePurchase: return ModernInvoiceKind.ConsumablePurchase;
                case InvoiceTypePolicy.ServiceSale: return ModernInvoiceKind.ServiceSale;
            }

            // Sale modes 1 to 3, or pay type 3, become Restaurant only while restaurant modes are
            // visible; otherwise they print as an ordinary sale.
            if ((saleMode == 1 || saleMode == 2 || saleMode == 3 ||
                payTypeId == 3) &&
                MelroliaBusinessTypeService.IsRestaurantSaleModesVisible())
            {
                return ModernInvoiceKind.Restaurant;
            }

            return ModernInvoiceKind.Sale;
        }

        public static int TypeFromName(string invoiceTypeName)
        {
            // Null or blank names give -1, the same "unknown" value as no match.
            string name = (invoiceTypeName ?? string.Empty).Trim();
            if (name.Length == 0)
                return -1;

            // An exact match with one of the canonical names for types 0 to 7 is tried before any
            // substring guess.
            for (int type = 0; type <= 7; type++)
            {
                if (string.Equals(
                    name,
                    InvoiceAccountNaturePolicy.InvoiceTypeName(type),
                    StringComparison.Ordinal))
                {
                    return type;
                }
            }

            // Substring checks run in a fixed order and the first hit wins, so the return keywords
            // come before the broader purchase and sale keywords they may contain.
            if (name.IndexOf(UiStrings.fQ(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.SaleReturn;

            if (name.IndexOf(UiStrings.fq(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.PurchaseReturn;

            if (name.IndexOf(UiStrings.Mo(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.ServiceSale;

            if (name.IndexOf(UiStrings.MO(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.ConsumablePurchase;

            if (name.IndexOf(UiStrings.YT(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.OpeningGoods;

            if (name.IndexOf(UiStrings.jX(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.StockIssue;

            if (name.IndexOf(UiStrings.TaxInvoiceKeyword(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.Purchase;

            if (name.IndexOf(UiStrings.MN(), StringComparison.Ordinal) >= 0)
                return InvoiceTypePolicy.Sale;

            // No keyword matched.
            return -1;
        }

        /// <summary>عنوان المطعم يختلف حسب السفري وصالة العشاء.</summary>
        public static string ResolveTitle(
            ModernInvoiceKind kind,
            int saleMode,
            int? payTypeId)
        {
            // Every kind except Restaurant uses its table title unchanged.
            string baseTitle = Info(kind).Title;
            if (kind != ModernInvoiceKind.Restaurant)
                return baseTitle;

            string suffix;
            // saleMode is checked before payTypeId, so saleMode 1 with payTypeId 3 still takes the
            // first suffix.
            if (saleMode == 1)
            {
                suffix = UiStrings.ls();
            }
            else if (saleMode == 2)
            {
                suffix = UiStrings.lT();
            }
            else if (saleMode == 3 || payTypeId == 3)
            {
                suffix = UiStrings.lt();
            }
            else
            {
                suffix = string.Empty;
            }

            // A restaurant invoice with no recognised mode keeps the bare title, with no trailing
            // separator.
            if (suffix.Length == 0)
                return baseTitle;

            return baseTitle + UiStrings.PayTypeSeparator() + suffix;
        }

        /// <summary>
        /// لاختيارات القالب المرتبطة بالنوع تُرجَع قيمة القالب الحديث متى
        /// فعّله النوع، وفي باقي الحالات يبقى الاختيار كما هو.
        /// </summary>
        public static string ApplyKindTemplateChoice(
            string templateCode,
            ModernInvoiceKind kind)
        {
            // Only the two kind-linked template codes are rewritten; any other code, including
            // null, is returned exactly as passed, untrimmed.
            if (!IsKindVariant((templateCode ?? string.Empty).Trim()))
                return templateCode;

            // A kind-linked code turns into the modern template value when the kind's stored
            // choice enables it, and is left unchanged otherwise.
            return UsesModernFor(kind) ? UiStrings.Yt() : templateCode;
        }

        static bool IsKindVariant(string code)
        {
            return string.Equals(
                       code, UiStrings.YU(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(
                       code, UiStrings.OQ(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>كل خانات المجموع المعروضة في الملخص.</summary>
        internal static List<ModernTotalsEntry> BuildTotals(
            InvoicePrintContext context,
            out decimal grand,
            out bool emitGrand)
        {
            // A null context is swapped for an empty one so the computation below still runs and
            // returns only the rows the modes force on.
            if (context == null)
                context = new InvoicePrintContext();

            InvoiceTotals data = MelroliaInvoiceLegacyReportBinder.ComputeTotals(context);
            decimal withholding = context.WithholdingAmount;
            // Withholding is subtracted from the computed grand total. For example, Grand 100 with
            // withholding 5 gives a printed grand of 95.
            decimal computedGrand = data.Grand - withholding;
            var entries = new List<ModernTotalsEntry>();
            // Despite its name, this flag becomes true when any deduction row is added, whatever
            // its sign (see AddEntry).
            bool hasNegative = false;

            // Deduction rows are collected before the subtotal is decided, because in Auto mode
            // the subtotal depends on whether any of them appear, yet it must print above them.
            var deductions = new List<ModernTotalsEntry>();
            AddEntry(deductions, ModernTotalsField.Discount,
                UiStrings.ItemNameHeader(), data.Discount, ref hasNegative);
            AddEntry(deductions, ModernTotalsField.Expenses,
                UiStrings.Yo(), context.ExpensesAmount, ref hasNegative);
            AddEntry(deductions, ModernTotalsField.Additions,
                UiStrings.YP(), context.ExtraAmount, ref hasNegative);
            AddEntry(deductions, ModernTotalsField.Tax,
                UiStrings.Lp(), context.TaxAmount, ref hasNegative);
            AddEntry(deductions, ModernTotalsField.Withholding,
                ReportHelpers.AppendFormattedAmount(UiStrings.Yp(), context.WithholdingPercent),
                withholding, ref hasNegative);

            ModernTotalsMode subtotalMode =
                GetTotalsMode(ModernTotalsField.Subtotal);
            // Subtotal rule: Show always prints it and Hide never does. Auto prints it only if the
            // total is nonzero and either some deduction row is shown or the total differs from
            // the grand by at least 0.005. For example, total 100 and grand 100 with no deductions
            // hides it; adding a withholding row shows it.
            if (subtotalMode == ModernTotalsMode.Show ||
                (subtotalMode == ModernTotalsMode.Auto &&
                    ShouldShow(data.Total) &&
                    (hasNegative || Math.Abs(
                        data.Total - computedGrand) >= TotalsEpsilon)))
            {
                entries.Add(new ModernTotalsEntry(
                    ModernTotalsField.Subtotal,
                    UiStrings.ItemCodeHeader(),
                    data.Total,
                    false));
            }

            // Rows end up in the order subtotal, deductions, grand total, paid, remaining.
            entries.AddRange(deductions);
            // The grand row is marked with true as its last argument, unlike every other row;
            // callers learn whether it was printed from emitGrand.
            emitGrand = ShouldShow(
                ModernTotalsField.GrandTotal,
                computedGrand);
            if (emitGrand)
            {
                entries.Add(new ModernTotalsEntry(
                    ModernTotalsField.GrandTotal,
                    UiStrings.YQ(),
                    computedGrand,
                    true));
            }

            // Only needed to satisfy AddEntry's ref parameter; its value is not used afterwards.
            bool hasStatus = false;
            AddEntry(entries, ModernTotalsField.Paid,
                UiStrings.Yq(), context.PaidAmount, ref hasStatus);
            // A negative remaining amount gets a different caption from a positive one; the signed
            // value itself is kept.
            AddEntry(entries, ModernTotalsField.Remaining,
                data.Remaining < decimal.Zero
                    ? UiStrings.Yu()
                    : UiStrings.YR(),
                data.Remaining,
                ref hasStatus);

            // grand is always the computed value, even when the grand row is hidden.
            grand = computedGrand;
            return entries;
        }

        static bool ShouldShow(decimal value)
        {
            // Amounts smaller than 0.005 in absolute value count as zero. For example, 0.004 is
            // hidden and -0.005 is shown.
            return Math.Abs(value) >= TotalsEpsilon;
        }

        static bool ShouldShow(ModernTotalsField field, decimal value)
        {
            // An explicit user choice overrides the amount; only Auto looks at whether the value
            // is nonzero.
            switch (GetTotalsMode(field))
            {
                case ModernTotalsMode.Show:
                    return true;

                case ModernTotalsMode.Hide:
                    return false;

                default:
                    return ShouldShow(value);
            }
        }

        static void AddEntry(
            List<ModernTotalsEntry> entries,
            ModernTotalsField field,
            string caption,
            decimal value,
            ref bool hasNegative)
        {
            // Rows that are hidden or zero-valued in Auto mode are skipped and leave the flag
            // untouched.
            if (!ShouldShow(field, value))
                return;

            entries.Add(new ModernTotalsEntry(field, caption, value, false));
            // Set to true for any added row, which is how BuildTotals knows at least one row was
            // added.
            hasNegative = true;
        }

        static ModernInvoicePalette Pal(
            string id,
            string displayName,
            string primaryHex,
            string accentHex,
            string soft2Hex = null,
            string accentSoftHex = null)
        {
            // Colours come from HTML-style strings through ColorTranslator; only Primary and
            // Accent are required, and the other shades are derived from them.
            Color primary = ColorTranslator.FromHtml(primaryHex);
            Color accent = ColorTranslator.FromHtml(accentHex);
            // Derived shades: Deep is 25% toward black, Rule 12% toward black, Soft 86% toward
            // white and Border 70% toward white. TableLine is Deep mixed halfway to white. Soft
            // and AccentSoft use explicit hex values when given.
            return new ModernInvoicePalette
            {
                Id = id,
                DisplayName = displayName,
                Primary = primary,
                Accent = accent,
                Deep = Blend(primary, Color.Black, 0.25f),
                Rule = Blend(primary, Color.Black, 0.12f),
                Soft = soft2Hex != null
                    ? ColorTranslator.FromHtml(soft2Hex)
                    : Blend(primary, Color.White, 0.86f),
                Border = Blend(primary, Color.White, 0.70f),
                TableLine = Blend(Blend(primary, Color.Black, 0.25f), Color.White, 0.5f),
                AccentSoft = accentSoftHex != null
                    ? ColorTranslator.FromHtml(accentSoftHex)
                    : Blend(accent, Color.White, 0.9f),
                AccentInk = EnsureContrast(
                    accent,
                    accentSoftHex != null
                        ? ColorTranslator.FromHtml(accentSoftHex)
                        : Blend(accent, Color.White, 0.9f),
                    3d),
            };
        }

        internal static Color Blend(Color color, Color other, float amount)
        {
            // The amount is clamped to 0..1 so out-of-range mixes cannot push channels outside
            // 0..255.
            if (amount < 0f) amount = 0f;
            if (amount > 1f) amount = 1f;
            // Linear mix per channel, rounded. For example, (0,100,200) at 0.25 toward black gives
            // (0,75,150). The three-argument FromArgb makes the result fully opaque.
            return Color.FromArgb(
                (int)Math.Round(
                    color.R + ((other.R - color.R) * amount)),
                (int)Math.Round(
                    color.G + ((other.G - color.G) * amount)),
                (int)Math.Round(
                    color.B + ((other.B - color.B) * amount)));
        }

        static Color EnsureContrast(Color color, Color other, double targetContrast)
        {
            Color candidate = color;
            // The original colour is tested first. Each further step darkens the original, not the
            // previous try, by 5% more, from 5% up to 65%. After the thirteenth step the loop
            // stops without testing again, so the last candidate may still fall short of the
            // target.
            for (int i = 0;
                i <= 12 && ContrastRatio(candidate, other) < targetContrast;
                i++)
            {
                candidate = Blend(
                    color,
                    Color.Black,
                    0.05f * (i + 1));
            }

            return candidate;
        }

        static double ContrastRatio(Color left, Color right)
        {
            double l1 = RelativeLuminance(left);
            double l2 = RelativeLuminance(right);
            double lighter = Math.Max(l1, l2);
            double darker = Math.Min(l1, l2);
            // Gives a contrast ratio between 1 and 21 from relative luminance. For example, white
            // against black is (1 + 0.05) / (0 + 0.05) = 21.
            return (lighter + 0.05) / (darker + 0.05);
        }

        static double RelativeLuminance(Color color)
        {
            // Weighted sum of linearised sRGB channels; green weighs most, so greens read as
            // lighter than blues of the same channel value.
            return 0.2126 * Linearize(color.R) +
                0.7152 * Linearize(color.G) +
                0.0722 * Linearize(color.B);
        }

        static double Linearize(int value)
        {
            // sRGB gamma expansion: channel 0 maps to 0 and 255 maps to 1, with a linear segment
            // below the 0.03928 threshold.
            double channel = value / 255.0;
            return channel <= 0.03928
                ? channel / 12.92
                : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Threshold for treating a totals amount as zero: 0.005, half of 0.01, so any amount that
        /// rounds to zero at two decimals is hidden in Auto mode.
        /// </summary>
        const decimal TotalsEpsilon = 0.005m;
    }
}
