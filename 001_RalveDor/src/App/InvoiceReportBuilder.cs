/*
 * Turns a list of invoice ids into one printed multi-invoice report. BuildInvoiceReport cleans the
 * ids and reads the schema capability flags. It then loads every matching header and all of their
 * lines in two parameterized queries, built from those flags and from column-existence checks. For
 * each header, BuildTotals derives the totals; one row goes into an invoices table, and
 * FilterLinesByInvoice with AppendLineRows add numbered rows to a lines table, all tagged with the
 * same invoice key. Both tables go to the report, which is built and sent to print or preview, and
 * the number of headers found is returned.
 */
namespace App
{
    internal static class InvoiceReportBuilder
    {
        public static int BuildInvoiceReport(System.Collections.Generic.IReadOnlyList<int> invoiceIds)
        {
            // A null list counts as empty, and ids of zero or below are dropped before duplicates
            // are removed, so each id reaches the queries once. For example, [3, -1, 3, 0, 7]
            // becomes [3, 7].
            System.Collections.Generic.List<int> ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(invoiceIds ?? new System.Collections.Generic.List<int>(), id => id > 0)));
            // With no usable id the method returns 0 before any database object is created and
            // before anything is printed.
            if (ids.Count == 0)
            {
                return 0;
            }
            RalveDor.Classes.DatabaseAccess db = new RalveDor.Classes.DatabaseAccess();
            // The capability flags decide which columns and joins the header query may use, so
            // they must be read before LoadInvoiceHeaders builds its SQL.
            RalveDor.InvoiceReviewReadService.SchemaCapabilities capabilities = RalveDor.InvoiceReviewReadService.LoadCompatFlags(db);
            System.Data.DataTable headers = LoadInvoiceHeaders(db, capabilities, ids);
            // When no header matches, the lines query is skipped and no report is produced; the
            // caller sees 0, just as for an empty id list.
            if (headers.Rows.Count == 0)
            {
                return 0;
            }
            // Lines for every requested invoice come back in one query and are split per invoice
            // inside the loop by FilterLinesByInvoice.
            System.Data.DataTable lines = LoadInvoiceLines(db, ids);
            System.Data.DataTable invoicesTable = CreateInvoicesTable();
            System.Data.DataTable linesTable = CreateLinesTable();
            string displayNumber;
            foreach (System.Data.DataRow header in headers.Rows)
            {
                // Only a positive value is kept as the invoice id and anything else becomes 0, so
                // the id written to both tables is never negative.
                int invoiceId = ReportHelpers.GetRowLong(header, new string[] { Localization2.UiStrings.mG() }) > 0L ? (int)ReportHelpers.GetRowLong(header, new string[] { Localization2.UiStrings.mG() }) : 0;
                long voucherNumber = ReportHelpers.GetRowLong(header, new string[] { Localization2.UiStrings.mg(), Localization2.UiStrings.mH(), Localization2.UiStrings.mh() });
                // The key that ties an invoice row to its line rows prefers the voucher number and
                // falls back to the invoice id, both written with invariant digits. For example,
                // voucher 0 and id 15 give "15", while voucher 1042 gives "1042" whatever the id.
                string invoiceKey = voucherNumber > 0L ? voucherNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : invoiceId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                System.Data.DataTable invoiceLines = FilterLinesByInvoice(lines, invoiceId);
                // The total quantity is summed only over this invoice's filtered lines, using the
                // same candidate quantity columns that AppendLineRows reads.
                decimal totalQuantity = ReportHelpers.SumColumnValues(invoiceLines, new string[] { Localization2.UiStrings.QuantityField(), Localization2.UiStrings.QuantityAltField(), Localization2.UiStrings.mI() });
                InvoiceTotals2 totals = BuildTotals(header);
                string invoiceNumber = ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.mi(), Localization2.UiStrings.mJ() });
                string partyName = ReportHelpers.TrimOrDefault(ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.aa(), Localization2.UiStrings.mj(), Localization2.UiStrings.mK() }), Localization2.UiStrings.EmptyValueText());
                string partyDetail = ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.ac(), Localization2.UiStrings.mk(), Localization2.UiStrings.mL() });
                string partyContact = ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.iW(), Localization2.UiStrings.ml(), Localization2.UiStrings.mM() });
                string noteText = ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.HA(), Localization2.UiStrings.mm(), Localization2.UiStrings.mN() });
                string invoiceTypeName = ReportHelpers.FormatInvoiceTypeName(ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.mn(), Localization2.UiStrings.mO(), Localization2.UiStrings.mo() }), Localization2.UiStrings.EmptyValueText());
                string payTypeName = ReportHelpers.FormatPayTypeName(ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.mP(), Localization2.UiStrings.mp(), Localization2.UiStrings.mQ(), Localization2.UiStrings.mq() }), Localization2.UiStrings.EmptyValueText());
                // The document currency name is used when it has text; otherwise its symbol stands
                // in, and that value feeds the payment description and the amounts written in
                // words.
                string currencyName = string.IsNullOrWhiteSpace(totals.DocumentCurrencyName) ? totals.DocumentCurrencySymbol : totals.DocumentCurrencyName;
                string currencyLabel = ReportHelpers.ResolveCurrencySymbol(currencyName, totals.DocumentCurrencySymbol);
                // If ResolveCurrencySymbol yields a blank label, the document symbol is used, so
                // formatted amounts get a currency suffix whenever the symbol is known.
                if (string.IsNullOrWhiteSpace(currencyLabel))
                {
                    currencyLabel = totals.DocumentCurrencySymbol;
                }

                System.Data.DataRow row = invoicesTable.NewRow();
                row[Localization2.UiStrings.mH()] = invoiceKey;
                row[Localization2.UiStrings.mG()] = invoiceId;
                row[Localization2.UiStrings.mR()] = ReportHelpers.FormatVoucherNumber(voucherNumber, null);
                // The date comes from the header only when that column exists and holds a value;
                // otherwise the current time is written, because the column is typed DateTime and
                // needs a value.
                row[Localization2.UiStrings.mr()] = header.Table.Columns.Contains(Localization2.UiStrings.mr()) && header[Localization2.UiStrings.mr()] != System.DBNull.Value ? System.Convert.ToDateTime(header[Localization2.UiStrings.mr()]) : System.DateTime.Now;
                row[Localization2.UiStrings.mJ()] = invoiceNumber;
                row[Localization2.UiStrings.mS()] = invoiceTypeName;
                row[Localization2.UiStrings.ms()] = payTypeName;
                row[Localization2.UiStrings.mT()] = ReportHelpers.ComposePaymentDescription(invoiceTypeName, payTypeName, currencyName);
                row[Localization2.UiStrings.mN()] = noteText;
                row[Localization2.UiStrings.mj()] = partyName;
                // The suffix is appended only to a non-blank party name, so an invoice without a
                // party gets an empty cell rather than a bare suffix.
                row[Localization2.UiStrings.mt()] = string.IsNullOrWhiteSpace(partyName) ? string.Empty : partyName + Localization2.UiStrings.mU();
                row[Localization2.UiStrings.mk()] = partyDetail;
                row[Localization2.UiStrings.ml()] = partyContact;
                row[Localization2.UiStrings.mu()] = currencyName;
                row[Localization2.UiStrings.mV()] = currencyLabel;
                // The raw decimal amounts here and the formatted strings below are both kept, and
                // each amount is shown in document currency as produced by BuildTotals.
                row[Localization2.UiStrings.mv()] = totals.NetDocument;
                row[Localization2.UiStrings.mW()] = totals.PaidDocument;
                row[Localization2.UiStrings.mw()] = totals.RemainingDocument;
                row[Localization2.UiStrings.mX()] = totals.DiscountDocument;
                row[Localization2.UiStrings.mx()] = totals.AdditionsDocument;
                row[Localization2.UiStrings.mY()] = totals.TaxDocument;
                row[Localization2.UiStrings.my()] = totals.ExpensesOnCustomerDocument;
                row[Localization2.UiStrings.mZ()] = totalQuantity;
                row[Localization2.UiStrings.mz()] = FormatAmountWithCurrency(totals.NetDocument, currencyLabel);
                row[Localization2.UiStrings.NA()] = FormatAmountWithCurrency(totals.PaidDocument, currencyLabel);
                row[Localization2.UiStrings.Na()] = FormatAmountWithCurrency(totals.RemainingDocument, currencyLabel);
                row[Localization2.UiStrings.NB()] = FormatAmountWithCurrency(totals.DiscountDocument, currencyLabel);
                row[Localization2.UiStrings.Nb()] = FormatAmountWithCurrency(totals.AdditionsDocument, currencyLabel);
                row[Localization2.UiStrings.NC()] = FormatAmountWithCurrency(totals.TaxDocument, currencyLabel);
                row[Localization2.UiStrings.Nc()] = FormatAmountWithCurrency(totals.ExpensesOnCustomerDocument, currencyLabel);
                row[Localization2.UiStrings.ND()] = FormatQuantity(totalQuantity);
                row[Localization2.UiStrings.Nd()] = FormatLabeledAmount(Localization2.UiStrings.NE(), totals.NetDocument, currencyName);
                // The label depends on the sign of the remaining amount, while the words use its
                // absolute value. For example, a remaining amount of -250 gives the label for the
                // negative case followed by 250 in words.
                row[Localization2.UiStrings.Ne()] = FormatLabeledAmount(totals.RemainingDocument < System.Decimal.Zero ? Localization2.UiStrings.Nf() : Localization2.UiStrings.NF(), System.Math.Abs(totals.RemainingDocument), currencyName);
                invoicesTable.Rows.Add(row);
                // Line rows carry the same invoice key and id as the row just added, which is what
                // links them in the report.
                AppendLineRows(linesTable, invoiceLines, invoiceKey, invoiceId, totals, currencyLabel);
            }

            RalveDor.AppReborts.Foater.FatoraReportA4List report = new RalveDor.AppReborts.Foater.FatoraReportA4List();
            // The report gets both tables before CreateDocument runs, so the document is built
            // from the fully filled data.
            report.LoadInvoices(invoicesTable, linesTable);
            // A specific number appears in the display name only when exactly one invoice was
            // loaded; for several invoices it is null.
            displayNumber = invoicesTable.Rows.Count == 1 ? System.Convert.ToString(invoicesTable.Rows[0][Localization2.UiStrings.mJ()]) : null;
            report.DisplayName = RalveDor.Classes.MelroliaReportDisplayNames.Build(Localization2.UiStrings.NG(), displayNumber, new System.DateTime?(System.DateTime.Now));
            report.CreateDocument();
            RalveDor.Models.MelroliaPrintCenterService.PrintOrPreview(report, Localization2.UiStrings.Ng());
            // The count is of headers returned by the query, which can be fewer than the requested
            // ids when some have no match.
            return headers.Rows.Count;
        }

        private static System.Data.DataTable LoadInvoiceHeaders(RalveDor.Classes.DatabaseAccess db, RalveDor.InvoiceReviewReadService.SchemaCapabilities capabilities, System.Collections.Generic.List<int> ids)
        {
            // BuildBaseSelect hands back prefix and suffix fragments through out parameters, and
            // they are placed around the select in the query below.
            string baseSelect = RalveDor.InvoiceReviewReadService.BuildBaseSelect(capabilities, out string prefixSql, out string suffixSql);
            string rateExpression = RalveDor.InvoiceReviewReadService.RateExpression(capabilities);
            // Each column and join fragment is chosen by a capability flag, so the query names
            // only columns and joins that the flags report as present.
            string currencyColumn = capabilities.HasCurrencyId ? Localization2.UiStrings.Nh() : Localization2.UiStrings.NH();
            string baseCurrencyColumn = capabilities.HasBaseCurrencyId ? Localization2.UiStrings.Ni() : Localization2.UiStrings.NI();
            string totalForeignColumn = capabilities.HasTotalAmountFC ? Localization2.UiStrings.Nj() : Localization2.UiStrings.NJ();
            string currencyJoin = capabilities.HasCurrencyId ? Localization2.UiStrings.NK() : Localization2.UiStrings.EmptyValueText();
            string baseCurrencyJoin = capabilities.HasBaseCurrencyId ? Localization2.UiStrings.Nk() : Localization2.UiStrings.EmptyValueText();
            System.Collections.Generic.List<MySql.Data.MySqlClient.MySqlParameter> parameters = new System.Collections.Generic.List<MySql.Data.MySqlClient.MySqlParameter>();
            System.Collections.Generic.List<string> parameterNames = new System.Collections.Generic.List<string>();
            // Each id gets its own parameter whose name is a fixed prefix plus its list position.
            // For example, ids [3, 7] give names ending in 0 and 1, with values 3 and 7, so no id
            // value is written into the SQL text.
            for (int index = 0; index < ids.Count; index++)
            {
                string parameterName = Localization2.UiStrings.NL() + index.ToString();
                parameterNames.Add(parameterName);
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(parameterName, ids[index]));
            }

            System.Data.DataTable table = new System.Data.DataTable();
            // The fragments are joined in a fixed order, and the parameter names are joined with a
            // separator into the list that limits the query to the requested ids.
            db.GetData(Localization2.UiStrings.Nl() + prefixSql + Localization2.UiStrings.NM() + baseSelect + Localization2.UiStrings.Nm() + rateExpression + Localization2.UiStrings.NN() + currencyColumn + baseCurrencyColumn + totalForeignColumn + Localization2.UiStrings.Nn() + currencyJoin + baseCurrencyJoin + RalveDor.InvoiceReviewReadService.SettlementExpression(capabilities) + Localization2.UiStrings.NO() + System.String.Join(Localization2.UiStrings.ld(), parameterNames) + Localization2.UiStrings.No(), parameters.ToArray(), table);
            return table;
        }

        private static System.Data.DataTable LoadInvoiceLines(RalveDor.Classes.DatabaseAccess db, System.Collections.Generic.List<int> ids)
        {
            // The three optional line columns are tested one by one, and a select fragment is
            // added only for a column that exists, so the query still runs on schemas without
            // them.
            RalveDor.Classes.MultiCurrencyDbCompat compat = new RalveDor.Classes.MultiCurrencyDbCompat(db);
            string extraColumns = Localization2.UiStrings.EmptyValueText();
            if (compat.ColumnExists(Localization2.UiStrings.NP(), Localization2.UiStrings.Np()))
            {
                extraColumns += Localization2.UiStrings.NQ();
            }

            if (compat.ColumnExists(Localization2.UiStrings.NP(), Localization2.UiStrings.Nq()))
            {
                extraColumns += Localization2.UiStrings.NR();
            }

            if (compat.ColumnExists(Localization2.UiStrings.NP(), Localization2.UiStrings.Nr()))
            {
                extraColumns += Localization2.UiStrings.NS();
            }

            System.Collections.Generic.List<MySql.Data.MySqlClient.MySqlParameter> parameters = new System.Collections.Generic.List<MySql.Data.MySqlClient.MySqlParameter>();
            System.Collections.Generic.List<string> parameterNames = new System.Collections.Generic.List<string>();
            // The parameter naming matches LoadInvoiceHeaders, so both queries filter on the same
            // id list.
            for (int index = 0; index < ids.Count; index++)
            {
                string parameterName = Localization2.UiStrings.NL() + index.ToString();
                parameterNames.Add(parameterName);
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(parameterName, ids[index]));
            }

            System.Data.DataTable table = new System.Data.DataTable();
            // The item name is selected through the shared effective-name SQL helper, and the
            // optional fragments sit between fixed parts of the query.
            db.GetData(Localization2.UiStrings.Ns() + RalveDor.Item.EffectiveItemNameSql(Localization2.UiStrings.ht()) + Localization2.UiStrings.NT() + extraColumns + Localization2.UiStrings.Nt() + System.String.Join(Localization2.UiStrings.ld(), parameterNames) + Localization2.UiStrings.NU(), parameters.ToArray(), table);
            return table;
        }

        private static System.Data.DataTable FilterLinesByInvoice(System.Data.DataTable lines, int invoiceId)
        {
            // Clone copies only the schema, so the result has the same columns as the loaded lines
            // and starts with no rows.
            System.Data.DataTable result = lines.Clone();
            // The filter expression joins a fixed fragment with the invoice id, and each matching
            // row is copied into the result with ImportRow, leaving the source table unchanged.
            foreach (System.Data.DataRow line in lines.Select(Localization2.UiStrings.Nu() + invoiceId.ToString()))
            {
                result.ImportRow(line);
            }

            return result;
        }

        private static System.Data.DataTable CreateInvoicesTable()
        {
            // The invoices table has 33 columns. Every column written in BuildInvoiceReport must
            // be declared here with a matching type: raw amounts and quantity are decimal, their
            // display forms are strings.
            return new System.Data.DataTable(Localization2.UiStrings.NV())
            {
                Columns =
                {
                    {
                    Localization2.UiStrings.mH(), typeof(string) }, {
                    Localization2.UiStrings.mG(), typeof(int) }, {
                    Localization2.UiStrings.mR(), typeof(string) }, {
                    Localization2.UiStrings.mr(), typeof(System.DateTime) }, {
                    Localization2.UiStrings.mJ(), typeof(string) }, {
                    Localization2.UiStrings.mS(), typeof(string) }, {
                    Localization2.UiStrings.ms(), typeof(string) }, {
                    Localization2.UiStrings.mT(), typeof(string) }, {
                    Localization2.UiStrings.mN(), typeof(string) }, {
                    Localization2.UiStrings.mj(), typeof(string) }, {
                    Localization2.UiStrings.mt(), typeof(string) }, {
                    Localization2.UiStrings.mk(), typeof(string) }, {
                    Localization2.UiStrings.ml(), typeof(string) }, {
                    Localization2.UiStrings.mu(), typeof(string) }, {
                    Localization2.UiStrings.mV(), typeof(string) }, {
                    Localization2.UiStrings.mv(), typeof(decimal) }, {
                    Localization2.UiStrings.mW(), typeof(decimal) }, {
                    Localization2.UiStrings.mw(), typeof(decimal) }, {
                    Localization2.UiStrings.mX(), typeof(decimal) }, {
                    Localization2.UiStrings.mx(), typeof(decimal) }, {
                    Localization2.UiStrings.mY(), typeof(decimal) }, {
                    Localization2.UiStrings.my(), typeof(decimal) }, {
                    Localization2.UiStrings.mZ(), typeof(decimal) }, {
                    Localization2.UiStrings.mz(), typeof(string) }, {
                    Localization2.UiStrings.NA(), typeof(string) }, {
                    Localization2.UiStrings.Na(), typeof(string) }, {
                    Localization2.UiStrings.NB(), typeof(string) }, {
                    Localization2.UiStrings.Nb(), typeof(string) }, {
                    Localization2.UiStrings.NC(), typeof(string) }, {
                    Localization2.UiStrings.Nc(), typeof(string) }, {
                    Localization2.UiStrings.ND(), typeof(string) }, {
                    Localization2.UiStrings.Nd(), typeof(string) }, {
                    Localization2.UiStrings.Ne(), typeof(string) } }
            };
        }

        private static System.Data.DataTable CreateLinesTable()
        {
            // The first two columns use the same names as the first two columns of the invoices
            // table, so a line row can be matched to its invoice by key or id.
            return new System.Data.DataTable(Localization2.UiStrings.Nv())
            {
                Columns =
                {
                    {
                    Localization2.UiStrings.mH(), typeof(string) }, {
                    Localization2.UiStrings.mG(), typeof(int) }, {
                    Localization2.UiStrings.NW(), typeof(int) }, {
                    Localization2.UiStrings.MZ(), typeof(string) }, {
                    Localization2.UiStrings.ItemCodeField(), typeof(string) }, {
                    Localization2.UiStrings.ItemNameField(), typeof(string) }, {
                    Localization2.UiStrings.QuantityField(), typeof(decimal) }, {
                    Localization2.UiStrings.Nw(), typeof(string) }, {
                    Localization2.UiStrings.PriceField(), typeof(decimal) }, {
                    Localization2.UiStrings.DiscountField(), typeof(decimal) }, {
                    Localization2.UiStrings.TotalField(), typeof(decimal) }, {
                    Localization2.UiStrings.NX(), typeof(string) }, {
                    Localization2.UiStrings.Nx(), typeof(string) }, {
                    Localization2.UiStrings.NY(), typeof(string) } }
            };
        }

        private static void AppendLineRows(System.Data.DataTable target, System.Data.DataTable source, string invoiceKey, int invoiceId, InvoiceTotals2 totals, string currencyLabel)
        {
            // Numbering restarts at 1 for each invoice and rises only when a row is added, so
            // skipped rows leave no gaps.
            int lineNumber = 1;
            foreach (System.Data.DataRow line in source.Rows)
            {
                // Null rows and rows marked deleted are skipped.
                if (line == null || line.RowState == System.Data.DataRowState.Deleted)
                {
                    continue;
                }

                // When the invoice is not in base currency, price, discount and total are read
                // first from the document-currency candidate columns and then from the base field;
                // in base currency only the base field is read.
                bool useDocumentCurrency = !totals.IsBaseCurrency;
                decimal quantity = ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.QuantityField(), Localization2.UiStrings.QuantityAltField(), Localization2.UiStrings.mI() });
                decimal price = useDocumentCurrency ? ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.Ny(), Localization2.UiStrings.Np(), Localization2.UiStrings.PriceField() }) : ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.PriceField() });
                decimal discount = useDocumentCurrency ? ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.NZ(), Localization2.UiStrings.Nq(), Localization2.UiStrings.DiscountField() }) : ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.DiscountField() });
                decimal total = useDocumentCurrency ? ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.Nz(), Localization2.UiStrings.Nr(), Localization2.UiStrings.TotalField() }) : ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.TotalField() });
                // A price or total that is zero (within 0.000001) falls back to the base field.
                // For example, a foreign price of 0 with a base price of 12.5 gives 12.5; the
                // discount has no such fallback.
                if (System.Math.Abs(price) < 0.000001m)
                {
                    price = ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.PriceField() });
                }

                if (System.Math.Abs(total) < 0.000001m)
                {
                    total = ReportHelpers.GetRowDecimal(line, new string[] { Localization2.UiStrings.TotalField() });
                }

                System.Data.DataRow row = target.NewRow();
                row[Localization2.UiStrings.mH()] = invoiceKey;
                row[Localization2.UiStrings.mG()] = invoiceId;
                row[Localization2.UiStrings.NW()] = lineNumber++;
                row[Localization2.UiStrings.MZ()] = ReportHelpers.GetRowText(line, new string[] { Localization2.UiStrings.MZ(), Localization2.UiStrings.nA(), Localization2.UiStrings.na() });
                row[Localization2.UiStrings.ItemCodeField()] = ReportHelpers.GetRowText(line, new string[] { Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.nB(), Localization2.UiStrings.gN() });
                row[Localization2.UiStrings.ItemNameField()] = ReportHelpers.GetRowText(line, new string[] { Localization2.UiStrings.ItemNameField(), Localization2.UiStrings.MeasureKeyPrefix(), Localization2.UiStrings.nC() });
                row[Localization2.UiStrings.QuantityField()] = quantity;
                row[Localization2.UiStrings.Nw()] = FormatQuantity(quantity);
                row[Localization2.UiStrings.PriceField()] = price;
                row[Localization2.UiStrings.DiscountField()] = discount;
                row[Localization2.UiStrings.TotalField()] = total;
                // The display strings use the same currency label as the invoice row, so line
                // amounts and totals carry the same suffix.
                row[Localization2.UiStrings.NX()] = FormatAmountWithCurrency(price, currencyLabel);
                row[Localization2.UiStrings.Nx()] = FormatAmountWithCurrency(discount, currencyLabel);
                row[Localization2.UiStrings.NY()] = FormatAmountWithCurrency(total, currencyLabel);
                target.Rows.Add(row);
            }
        }

        private static InvoiceTotals2 BuildTotals(System.Data.DataRow header)
        {
            InvoiceTotals2 totals = new InvoiceTotals2();
            int invoiceType = 0;
            // Any failure while converting the type value is caught and the type stays 0, so a bad
            // value cannot stop the report.
            try
            {
                if (header != null && header.Table.Columns.Contains(Localization2.UiStrings.mO()) && header[Localization2.UiStrings.mO()] != System.DBNull.Value)
                {
                    invoiceType = System.Convert.ToInt32(header[Localization2.UiStrings.mO()]);
                }
            }
            catch (System.Exception) { invoiceType = 0; }

            totals.CurrencyID = (int)ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.iO() });
            totals.BaseCurrencyID = (int)ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.io() });
            totals.ExchangeRate = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nc(), Localization2.UiStrings.nD(), Localization2.UiStrings.nd() });
            // A zero or negative exchange rate is replaced by 1 before it is passed to
            // ChooseCurrencyName.
            if (totals.ExchangeRate <= System.Decimal.Zero)
            {
                totals.ExchangeRate = System.Decimal.One;
            }

            // The base currency name and symbol are resolved first, because the document currency
            // lookups use them as their fallback values.
            totals.BaseCurrencyName = CurrencyFormatter.LookupNameByIdOrFallback(totals.BaseCurrencyID, ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.nE(), Localization2.UiStrings.iY() }), ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.ne() }), ReportHelpers.TrimOrFallback(null));
            totals.BaseCurrencySymbol = CurrencyFormatter.LookupSymbolById(totals.BaseCurrencyID, ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.nF(), Localization2.UiStrings.nf() }), ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.ne() }), CurrencyFormatter.ResolveDefaultCurrencyName(null));
            totals.DocumentCurrencyName = CurrencyFormatter.LookupNameByIdOrFallback(totals.CurrencyID, ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.mu(), Localization2.UiStrings.iY() }), ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.nG() }), totals.BaseCurrencyName);
            totals.DocumentCurrencyName = ReportHelpers.ChooseCurrencyName(totals.DocumentCurrencyName, totals.BaseCurrencyName, new System.Nullable<decimal>(totals.ExchangeRate));
            totals.DocumentCurrencySymbol = CurrencyFormatter.LookupSymbolById(totals.CurrencyID, ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.mV(), Localization2.UiStrings.nf() }), ReportHelpers.GetRowText(header, new string[] { Localization2.UiStrings.nG() }), totals.BaseCurrencySymbol);
            // For a base-currency invoice the document symbol is forced to the base symbol,
            // whatever the header held.
            if (totals.IsBaseCurrency)
            {
                totals.DocumentCurrencySymbol = totals.BaseCurrencySymbol;
            }

            totals.TotalBase = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.eN() });
            totals.PaidBase = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.ng() });
            totals.RemainingBase = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nH(), Localization2.UiStrings.nh() });
            totals.DiscountBase = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nI() });
            totals.AdditionsBase = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.ni() });
            totals.TaxBase = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nJ() });
            totals.ExpensesBase = ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nj(), Localization2.UiStrings.nK(), Localization2.UiStrings.my() });
            totals.ExpensesBearerId = (int)ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nk(), Localization2.UiStrings.nL() });
            totals.InvoiceType = invoiceType;
            // Expenses go into the net amount only when the shared calculator allows it for this
            // invoice type and bearer; force is always false here.
            bool includeExpensesBase = IncludeExpensesInCustomerAmount(invoiceType, totals.ExpensesBearerId, false);
            totals.NetBase = CalculateNet(totals.TotalBase, totals.DiscountBase, totals.AdditionsBase, totals.ExpensesBase, totals.TaxBase, includeExpensesBase);
            // Total, paid and remaining amounts in document currency are copied from base for a
            // base-currency invoice and otherwise read from header columns, with no fallback when
            // they are zero.
            totals.TotalDocument = totals.IsBaseCurrency ? totals.TotalBase : ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nl(), Localization2.UiStrings.nM() });
            totals.PaidDocument = totals.IsBaseCurrency ? totals.PaidBase : ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nm(), Localization2.UiStrings.nN() });
            totals.RemainingDocument = totals.IsBaseCurrency ? totals.RemainingBase : ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nn(), Localization2.UiStrings.nO(), Localization2.UiStrings.no() });
            totals.DiscountDocument = totals.IsBaseCurrency ? totals.DiscountBase : ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nP() });
            // Discount, additions, tax and expenses in document currency fall back to their base
            // values when they read as zero (within 0.000001). For example, a document tax of 0
            // with a base tax of 40 gives 40.
            if (System.Math.Abs(totals.DiscountDocument) < 0.000001m)
            {
                totals.DiscountDocument = totals.DiscountBase;
            }

            totals.AdditionsDocument = totals.IsBaseCurrency ? totals.AdditionsBase : ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.np() });
            if (System.Math.Abs(totals.AdditionsDocument) < 0.000001m)
            {
                totals.AdditionsDocument = totals.AdditionsBase;
            }

            totals.TaxDocument = totals.IsBaseCurrency ? totals.TaxBase : ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nQ(), Localization2.UiStrings.nq() });
            if (System.Math.Abs(totals.TaxDocument) < 0.000001m)
            {
                totals.TaxDocument = totals.TaxBase;
            }

            totals.ExpensesDocument = totals.IsBaseCurrency ? totals.ExpensesBase : ReportHelpers.GetRowDecimal(header, new string[] { Localization2.UiStrings.nR(), Localization2.UiStrings.nr(), Localization2.UiStrings.nS() });
            if (System.Math.Abs(totals.ExpensesDocument) < 0.000001m)
            {
                totals.ExpensesDocument = totals.ExpensesBase;
            }

            // The expense decision uses the same inputs as the base calculation, so base and
            // document nets treat expenses the same way.
            bool includeExpensesDocument = IncludeExpensesInCustomerAmount(invoiceType, totals.ExpensesBearerId, false);
            totals.NetDocument = CalculateNet(totals.TotalDocument, totals.DiscountDocument, totals.AdditionsDocument, totals.ExpensesDocument, totals.TaxDocument, includeExpensesDocument);
            return totals;
        }

        /// <summary>
        /// Thin wrapper over the shared calculator; the optional force flag is passed through
        /// unchanged.
        /// </summary>
        private static bool IncludeExpensesInCustomerAmount(int invoiceType, int expensesBearerId, bool force = false)
        {
            return RalveDor.InvoiceNetCalculator.IncludeExpensesInCustomerAmount(invoiceType, expensesBearerId, force);
        }

        /// <summary>
        /// Delegates to the shared net calculator, so this report and other callers of that
        /// calculator combine the amounts in the same way.
        /// </summary>
        private static decimal CalculateNet(decimal total, decimal discount, decimal additions, decimal expenses, decimal tax, bool includeExpenses)
        {
            return RalveDor.InvoiceNetCalculator.Net(total, discount, additions, expenses, tax, includeExpenses);
        }

        private static string FormatAmountWithCurrency(decimal amount, string currencyLabel)
        {
            string text = RalveDor.Classes.DaqiqMoneyPrint.FormatBase(amount);
            // The currency label is added after a separator only when it has text; otherwise just
            // the formatted number is returned.
            return string.IsNullOrWhiteSpace(currencyLabel) ? text : text + Localization2.UiStrings.FieldSeparator() + currencyLabel;
        }

        private static string FormatQuantity(decimal quantity)
        {
            // The quantity is rounded to six decimals before the whole-number test, so 2.0000001
            // becomes 2 and uses the whole-number format, while 1.25 uses the fractional format.
            decimal rounded = System.Math.Round(quantity, 6);
            return rounded == System.Math.Truncate(rounded) ? rounded.ToString(Localization2.UiStrings.FX(), System.Globalization.CultureInfo.InvariantCulture) : rounded.ToString(Localization2.UiStrings.ns(), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatLabeledAmount(string label, decimal amount, string currencyName)
        {
            string text = CurrencyFormatter.FormatAmountInWords(amount, currencyName);
            // When the amount in words is blank, the result is empty rather than a label standing
            // alone.
            return string.IsNullOrWhiteSpace(text) ? string.Empty : label + Localization2.UiStrings.nT() + text;
        }
    }
}
