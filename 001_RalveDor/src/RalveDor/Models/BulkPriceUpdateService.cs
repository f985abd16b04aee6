/*
 * Applies one price change to many item units at once and records it. BulkPriceScope and
 * BulkPriceRequest say which default units and which price columns to touch and how,
 * BulkPriceUpdateService turns that into SQL, and BulkPriceResult reports back. LoadPage and
 * Execute both build their filter with BuildWhere, so the preview grid and the write select rows
 * by the same scope conditions. Execute checks permission and input, then inside one transaction
 * re-checks the preview, counts rows, snapshots prices, runs a single UPDATE, inserts a
 * price_update_runs row and writes an audit record for each unit whose prices differ. LoadLastRun
 * and LoadRuns read that run table back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.Models
{
    /// <summary>
    /// Filter that BuildWhere turns into SQL conditions; the defaults select the default units of
    /// active items in every category and type.
    /// </summary>
    public sealed class BulkPriceScope
    {
        /// <summary>
        /// Zero or negative means no category filter; only a value above zero adds the i.CategoryID
        /// condition.
        /// </summary>
        public int CategoryId;
        /// <summary>
        /// Null means every item type.
        /// </summary>
        public int? ItemType;
        /// <summary>
        /// Trimmed and matched as a substring of both code and name; blank or whitespace adds no
        /// condition.
        /// </summary>
        public string Search = string.Empty;
        /// <summary>
        /// When false, a percent change can also reach measure units (see
        /// MeasureItemsStayProportional).
        /// </summary>
        public bool DefaultUnitOnly = true;
        public bool ActiveOnly = true;
        /// <summary>
        /// Stored in the run row's Scope_Category column, cut to 150 characters.
        /// </summary>
        public string DisplayText = "تمام کالاها";
    }

    /// <summary>
    /// Input to Execute, which overwrites ChangeValue, ChangeKind, RoundingStep and UserId when
    /// AbsoluteSalePrice is set.
    /// </summary>
    public sealed class BulkPriceRequest
    {
        public BulkPriceChangeKind ChangeKind;
        /// <summary>
        /// For Percent a signed percentage (10 means +10%), otherwise an amount added to the price;
        /// zero is refused, and percentages at or below -100 are refused.
        /// </summary>
        public decimal ChangeValue;
        /// <summary>
        /// Zero or less rounds results to whole numbers; a positive step rounds them down to a
        /// multiple of the step.
        /// </summary>
        public decimal RoundingStep;
        public int UserId;
        /// <summary>
        /// When set, Execute recounts the scope inside the transaction and refuses the run if the
        /// number differs.
        /// </summary>
        public int? ExpectedUnitCount;
        /// <summary>
        /// Turns the run into a single-price correction: this value becomes the new price of
        /// exactly one unit in one sale column.
        /// </summary>
        public decimal? AbsoluteSalePrice;
        /// <summary>
        /// Required with AbsoluteSalePrice; the stored price must still equal it, under a row lock,
        /// or the correction is refused.
        /// </summary>
        public decimal? ExpectedSalePrice;
        public BulkPriceScope Scope = new BulkPriceScope();
        public System.Collections.Generic.List<BulkPriceField> Fields = new System.Collections.Generic.List<BulkPriceField>();
        /// <summary>
        /// Non-positive ids are dropped and duplicates removed; a non-empty list narrows the update
        /// to those Item_UnitID values.
        /// </summary>
        public System.Collections.Generic.List<int> OnlyItemUnitIds = new System.Collections.Generic.List<int>();
    }

    public sealed class BulkPriceResult
    {
        public bool Success;
        public string Message = string.Empty;
        /// <summary>
        /// Row count of the scoped join taken just before the UPDATE.
        /// </summary>
        public int ItemsAffected;
        /// <summary>
        /// Row count reported by ExecuteNonQuery for the UPDATE.
        /// </summary>
        public int UnitsAffected;
        /// <summary>
        /// Id of the inserted run row, or 0 when none came back.
        /// </summary>
        public long BulkId;
        /// <summary>
        /// Units in scope with Is_Measure = 1 that the update left out; stays 0 when measure units
        /// are allowed.
        /// </summary>
        public int MeasureUnitsExcluded;
    }

    /// <summary>Bulk item price update: scoped, optionally rounded, fully audited.</summary>
    public sealed class BulkPriceUpdateService
    {
        /// <summary>
        /// Used by the read methods and, through InTransaction, by Execute.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        private const string MeasureItemCondition =
            "EXISTS (SELECT 1 FROM item_measure_specs ms WHERE ms.ItemID = i.ItemID)";

        // The stored column for each selectable field.
        public static string FieldColumn(BulkPriceField field)
        {
            // The returned names are concatenated into SQL text, so only these fixed names reach a
            // query; any other enum value throws.
            switch (field)
            {
                case BulkPriceField.PurPrice: return "Pur_Price";
                case BulkPriceField.SalePrice1: return "Sale_Price1";
                case BulkPriceField.SalePrice2: return "Sale_Price2";
                case BulkPriceField.SalePrice3: return "Sale_Price3";
                case BulkPriceField.SalePrice4: return "Sale_Price4";
                default: throw new ArgumentOutOfRangeException(nameof(field));
            }
        }

        /// <summary>
        /// Unlike FieldColumn, an unknown value falls back to the enum name instead of throwing.
        /// </summary>
        public static string FieldCaption(BulkPriceField field)
        {
            switch (field)
            {
                case BulkPriceField.PurPrice: return "قیمت خرید";
                case BulkPriceField.SalePrice1: return "قیمت فروش ۱";
                case BulkPriceField.SalePrice2: return "قیمت فروش ۲";
                case BulkPriceField.SalePrice3: return "قیمت فروش ۳";
                case BulkPriceField.SalePrice4: return "قیمت فروش ۴";
                default: return field.ToString();
            }
        }

        // Items in scope for the grid, one page at a time, with the total count.
        public DataTable LoadPage(BulkPriceScope scope, int pageIndex, int pageSize, out int totalCount)
        {
            // A null scope behaves like the default one: active items, default units, every
            // category.
            scope = scope ?? new BulkPriceScope();
            // A non-positive size becomes 200 and a negative index 0, so OFFSET is never negative;
            // pageIndex 2 with pageSize 200 gives LIMIT 200 OFFSET 400.
            if (pageSize <= 0) pageSize = 200;
            if (pageIndex < 0) pageIndex = 0;

            // Both queries below get fresh copies made by CloneParameter, so the count and the
            // page read never share parameter objects.
            List<MySqlParameter> pars = new List<MySqlParameter>();
            string where = BuildWhere(scope, pars);

            // Same join and WHERE as the page query, so totalCount pairs with the pages being
            // walked.
            object cnt = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM items i INNER JOIN item_units iu ON iu.ItemID = i.ItemID " +
                "AND iu.Is_Default = 1 AND iu.Is_Used = 1 " + where + ";",
                pars.Select(CloneParameter).ToArray());
            // A null or DBNull scalar counts as zero.
            totalCount = (cnt == null || cnt == DBNull.Value) ? 0 : Convert.ToInt32(cnt);

            // Size and offset are integers, so they are concatenated into the text; the LEFT JOIN
            // keeps items without a matching category row, with CategoryName null.
            string sql =
                "SELECT i.ItemID, i.Code, i.Name, c.Cat_Name AS CategoryName, " +
                "iu.Pur_Price, iu.Sale_Price1, iu.Sale_Price2, iu.Sale_Price3, iu.Sale_Price4 " +
                "FROM items i INNER JOIN item_units iu ON iu.ItemID = i.ItemID " +
                "AND iu.Is_Default = 1 AND iu.Is_Used = 1 " +
                "LEFT JOIN categories c ON c.CatID = i.CategoryID " + where +
                " ORDER BY i.Name LIMIT " + pageSize + " OFFSET " + (pageIndex * pageSize) + ";";

            DataTable dt = new DataTable();
            _db.GetData(sql, pars.Select(CloneParameter).ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// True only for a plain percent change: no absolute price, no rounding step,
        /// DefaultUnitOnly off (a null Scope also qualifies) and no pinned ids. Execute then lets
        /// measure units in, since scaling every unit by one percentage keeps them in proportion.
        /// </summary>
        public static bool MeasureItemsStayProportional(BulkPriceRequest request)
        {
            return request != null && !request.AbsoluteSalePrice.HasValue &&
                request.ChangeKind == BulkPriceChangeKind.Percent &&
                request.RoundingStep <= 0m &&
                (request.Scope == null || !request.Scope.DefaultUnitOnly) &&
                (request.OnlyItemUnitIds == null || request.OnlyItemUnitIds.Count == 0);
        }

        private static string BuildWhere(BulkPriceScope scope, List<MySqlParameter> pars)
        {
            List<string> parts = new List<string>();
            if (scope.ActiveOnly) parts.Add("i.Is_Active = 1");
            if (scope.DefaultUnitOnly) parts.Add("iu.Is_Default = 1");
            if (scope.CategoryId > 0)
            {
                parts.Add("i.CategoryID = @CatID");
                pars.Add(new MySqlParameter("@CatID", MySqlDbType.Int32) { Value = scope.CategoryId });
            }
            if (scope.ItemType.HasValue)
            {
                parts.Add("i.Item_Type = @Kind");
                pars.Add(new MySqlParameter("@Kind", MySqlDbType.Int32) { Value = scope.ItemType.Value });
            }
            if (!string.IsNullOrWhiteSpace(scope.Search))
            {
                parts.Add("(i.Code LIKE @Kw OR i.Name LIKE @Kw)");
                pars.Add(new MySqlParameter("@Kw", MySqlDbType.VarChar) { Value = "%" + scope.Search.Trim() + "%" });
            }
            return parts.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", parts);
        }

        /// <summary>
        /// Copies name, type and value only; no other parameter settings are carried over.
        /// </summary>
        private static MySqlParameter CloneParameter(MySqlParameter p)
        {
            return new MySqlParameter(p.ParameterName, p.MySqlDbType) { Value = p.Value };
        }

        /// <summary>
        /// Validates and authorizes the request, then does every read and write inside one
        /// InTransaction callback, filling the result only after that call returns. Exceptions
        /// become a result with Success false instead of propagating, and those marked user-facing
        /// are not logged.
        /// </summary>
        public BulkPriceResult Execute(BulkPriceRequest request)
        {
            BulkPriceResult result = new BulkPriceResult();
            // An empty field list fails before any permission check or database access.
            if (request == null || request.Fields == null || request.Fields.Count == 0)
            {
                result.Message = "هیچ قیمتی برای به‌روزرسانی انتخاب نشده است.";
                return result;
            }

            // Permission is decided here, in one place, so that no caller can
            // apply a price change by accident or around the rule.
            if (!request.AbsoluteSalePrice.HasValue)
            {
                // Relative changes are broad price maintenance.  Exact single-
                // price corrections still travel through this path deliberately,
                // so their dedicated permission is enforced below.
                Permission.PermissionRecord product = Permission.PermissionService.For(Permission.PermissionIds.Product);
                // A missing permission record counts as denied.
                if (product == null || !product.CanChangePrice)
                {
                    result.Message = "دسترسی تغییر قیمت کالا برای شما فعال نیست.";
                    return result;
                }
            }

            // A correction needs CanEdit and CanChangePrice on the DailyInventoryCount permission,
            // plus a signed-in user whose id is recorded below.
            if (request.AbsoluteSalePrice.HasValue)
            {
                Permission.PermissionRecord profit = Permission.PermissionService.For(
                    Permission.PermissionIds.DailyInventoryCount);
                if (Auth.CurrentUser == null || profit == null || !profit.CanEdit || !profit.CanChangePrice)
                {
                    result.Message = "دسترسی تصحیح قیمت فروش برای شما فعال نیست.";
                    return result;
                }
                // Exactly one non-purchase field, exactly one positive unit id, an expected price,
                // and a non-negative new price with at most seven decimals; 12.5 passes,
                // 1.00000001 fails because rounding it to 7 places changes it.
                if (request.Fields.Count != 1 || request.Fields[0] == BulkPriceField.PurPrice ||
                    request.OnlyItemUnitIds == null || request.OnlyItemUnitIds.Count != 1 ||
                    request.OnlyItemUnitIds[0] <= 0 || !request.ExpectedSalePrice.HasValue ||
                    request.AbsoluteSalePrice.Value < 0m ||
                    decimal.Round(request.AbsoluteSalePrice.Value, 7) != request.AbsoluteSalePrice.Value)
                {
                    result.Message = "تصحیح قیمت فقط برای یک واحد مشخص و یک قیمت فروش مجاز است.";
                    return result;
                }
                // From here the correction is an Amount change with no rounding; BuildSetClause
                // writes @ChangeValue directly instead of adding it, and the session user replaces
                // any caller-supplied id.
                request.ChangeValue = request.AbsoluteSalePrice.Value;
                request.ChangeKind = BulkPriceChangeKind.Amount;
                request.RoundingStep = 0m;
                request.UserId = Auth.CurrentUser.UserID;
            }

            // Only a relative change can be a no-op; an absolute price of 0 is a valid correction.
            if (!request.AbsoluteSalePrice.HasValue && request.ChangeValue == decimal.Zero)
            {
                result.Message = "مقدار تغییر صفر است؛ قیمت‌ها تغییر نکردند.";
                return result;
            }
            // -100 or lower is refused; -99 still passes and turns 1000 into 10.
            if (request.ChangeKind == BulkPriceChangeKind.Percent && request.ChangeValue <= -100m)
            {
                result.Message = "کاهش قیمت حداکثر تا ۹۹٪ قابل ثبت است.";
                return result;
            }

            try
            {
                // Built once and cloned into every command of the transaction.
                List<MySqlParameter> scopePars = new List<MySqlParameter>();
                string where = BuildWhere(request.Scope ?? new BulkPriceScope(), scopePars);

                // Grid re-reads pin the exact unit ids that were on screen.
                string idFilter = string.Empty;
                // The ids are integers joined into an IN list; [7, 0, 7, 3] becomes IN (7,3).
                List<int> onlyIds = (request.OnlyItemUnitIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();
                // The prefix depends on whether BuildWhere produced a WHERE, so exactly one WHERE
                // starts the combined text.
                if (onlyIds.Count > 0)
                    idFilter = (where.Length == 0 ? "WHERE " : " AND ") +
                               "iu.Item_UnitID IN (" + string.Join(",", onlyIds) + ")";

                // Measure units are left out unless the request is a single-price
                // correction or a change that keeps them proportional.
                bool allowMeasures = request.AbsoluteSalePrice.HasValue ||
                    MeasureItemsStayProportional(request);
                // Checks both earlier clauses for the same reason: it starts the text with WHERE
                // only if neither did.
                string measureFilter = allowMeasures ? string.Empty
                    : (where.Length == 0 && idFilter.Length == 0 ? "WHERE " : " AND ") + "iu.Is_Measure = 0";
                // Rows the scope reaches but the write must skip -- surfaced to
                // the merchant instead of leaving a quiet partial success.
                string excludedFilter = allowMeasures ? null
                    : (where.Length == 0 && idFilter.Length == 0 ? "WHERE " : " AND ") + "iu.Is_Measure = 1";

                // Built once before the transaction and used by the UPDATE for every listed field.
                string setClause = BuildSetClause(request);
                int itemsAffected = 0;
                int unitsAffected = 0;
                int measureExcluded = 0;
                long bulkId = 0;
                // Filled inside the transaction; keys are Item_UnitID values.
                Dictionary<int, string[]> before = new Dictionary<int, string[]>();

                // All commands share conn and tx; the checks at the top throw before the UPDATE,
                // so a stale preview changes no price.
                _db.InTransaction((conn, tx) =>
                {
                    if (request.AbsoluteSalePrice.HasValue)
                    {
                        // FOR UPDATE locks the row so its price stays fixed between this check and
                        // the UPDATE in the same transaction.
                        string targetColumn = FieldColumn(request.Fields[0]);
                        using (MySqlCommand verify = new MySqlCommand(
                            "SELECT " + targetColumn + " FROM item_units WHERE Item_UnitID=@ID " +
                            "AND Is_Used=1 FOR UPDATE;", conn, tx))
                        {
                            // Validation left exactly one positive id here.
                            verify.Parameters.AddWithValue("@ID", onlyIds[0]);
                            object currentObject = verify.ExecuteScalar();
                            // No row (unit missing or not in use) or a NULL price stops the
                            // correction.
                            if (currentObject == null || currentObject == DBNull.Value)
                                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("واحد قیمت قابل تصحیح پیدا نشد."));
                            // The price shown when the merchant chose it must still be stored;
                            // otherwise the newer value would be overwritten unseen.
                            if (Convert.ToDecimal(currentObject) != request.ExpectedSalePrice.Value)
                                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("قیمت این واحد از آخرین بارگذاری تغییر کرده است؛ فهرست را تازه و دوباره بررسی کنید."));
                        }
                    }
                    // measureFilter is not applied to this count, so excluded measure units still
                    // count toward the expected total.
                    if (request.ExpectedUnitCount.HasValue)
                    {
                        // A mass price change must preview exactly what was
                        // counted.  If the count changed between the last grid
                        // load and the merchant confirming the dialog, the
                        // whole operation is refused before any UPDATE.
                        using (MySqlCommand currentCount = new MySqlCommand(
                            "SELECT COUNT(*) FROM items i INNER JOIN item_units iu ON iu.ItemID = i.ItemID " +
                            "AND iu.Is_Default = 1 AND iu.Is_Used = 1 " + where + idFilter + ";",
                            conn, tx))
                        {
                            foreach (MySqlParameter pp in scopePars) currentCount.Parameters.Add(CloneParameter(pp));
                            int current = Convert.ToInt32(currentCount.ExecuteScalar());
                            if (current != request.ExpectedUnitCount.Value)
                                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                                    "تعداد کالاهای زیر دامنه پس از پیش نمایش تغییر کرده است (" +
                                    request.ExpectedUnitCount.Value.ToString("N0") + " به " + current.ToString("N0") +
                                    "). فهرست را تازه کنید تا همان تعداد نمایش‌داده‌شده اعمال شود."));
                        }
                    }

                    // Runs only when measure units are excluded, to count them for the result
                    // message.
                    if (excludedFilter != null)
                    {
                        using (MySqlCommand skipCmd = new MySqlCommand(
                            "SELECT COUNT(*) FROM items i INNER JOIN item_units iu ON iu.ItemID = i.ItemID " +
                            "AND iu.Is_Default = 1 AND iu.Is_Used = 1 " + where + idFilter + excludedFilter + ";",
                            conn, tx))
                        {
                            foreach (MySqlParameter pp in scopePars) skipCmd.Parameters.Add(CloneParameter(pp));
                            measureExcluded = Convert.ToInt32(skipCmd.ExecuteScalar());
                        }
                    }

                    // Uses the same where, idFilter and measureFilter as the UPDATE, so it counts
                    // exactly the rows the write targets.
                    using (MySqlCommand countCmd = new MySqlCommand(
                        "SELECT COUNT(*) FROM items i INNER JOIN item_units iu ON iu.ItemID = i.ItemID " +
                        "AND iu.Is_Default = 1 AND iu.Is_Used = 1 " + where + idFilter + measureFilter + ";",
                        conn, tx))
                    {
                        foreach (MySqlParameter pp in scopePars) countCmd.Parameters.Add(CloneParameter(pp));
                        object cv = countCmd.ExecuteScalar();
                        itemsAffected = (cv == null || cv == DBNull.Value) ? 0 : Convert.ToInt32(cv);
                    }

                    // A single-unit correction must reach exactly one row.
                    if (request.AbsoluteSalePrice.HasValue && itemsAffected != 1)
                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                            "واحد انتخاب‌شده معتبر یا فقط یک واحد اندازه‌گیری نیست و تصحیح قیمت پشتیبانی نمی‌شود."));

                    // Captured BEFORE the UPDATE: the audit rows must hold what
                    // every affected price was.
                    before = LoadBeforeSnapshot(conn, tx,
                        where + idFilter + measureFilter, scopePars);

                    // The join to items lets the i.* scope conditions apply. @Step is clamped to
                    // zero or more, which BuildSetClause treats as no step.
                    using (MySqlCommand updCmd = new MySqlCommand(
                        "UPDATE items i INNER JOIN item_units iu ON iu.ItemID = i.ItemID " +
                        "AND iu.Is_Default = 1 AND iu.Is_Used = 1 SET " + setClause + where + idFilter + measureFilter + ";",
                        conn, tx))
                    {
                        foreach (MySqlParameter pp in scopePars) updCmd.Parameters.Add(CloneParameter(pp));
                        updCmd.Parameters.Add(new MySqlParameter("@ChangeValue", MySqlDbType.Decimal) { Value = request.ChangeValue });
                        updCmd.Parameters.Add(new MySqlParameter("@Step", MySqlDbType.Decimal) { Value = Math.Max(0m, request.RoundingStep) });
                        unitsAffected = updCmd.ExecuteNonQuery();
                    }

                    // Written inside the same transaction as the price change; LAST_INSERT_ID
                    // returns the new row's id on this connection.
                    using (MySqlCommand insCmd = new MySqlCommand(
                        "INSERT INTO price_update_runs (Adjust_UserID,Scope_Desc,Scope_Category,Change_Kind," +
                        "Change_Value,Rounding_Step,Fields_Csv,Items_Count,Units_Count) " +
                        "VALUES (@U,@Scope,@Cat,@Kind,@ChangeValue,@Step,@Fields,@Items,@Units); SELECT LAST_INSERT_ID();",
                        conn, tx))
                    {
                        // A non-positive user id is stored as NULL.
                        insCmd.Parameters.Add(new MySqlParameter("@U", MySqlDbType.Int32) { Value = request.UserId > 0 ? (object)request.UserId : DBNull.Value });
                        insCmd.Parameters.Add(new MySqlParameter("@Scope", MySqlDbType.VarChar) { Value = DescribeScope(request) });
                        string scopeDesc = request.Scope == null ? string.Empty : request.Scope.DisplayText ?? string.Empty;
                        // Cut to 149 characters plus an ellipsis, 150 in all; a 200-character text
                        // keeps its first 149.
                        if (scopeDesc.Length > 150) scopeDesc = scopeDesc.Substring(0, 149) + '\u2026';
                        insCmd.Parameters.Add(new MySqlParameter("@Cat", MySqlDbType.VarChar) { Value = scopeDesc });
                        insCmd.Parameters.Add(new MySqlParameter("@Fields", MySqlDbType.VarChar) { Value = string.Join(",", request.Fields.Select(FieldColumn)) });
                        // AbsoluteSale is recorded even though ChangeKind was switched to Amount
                        // above.
                        insCmd.Parameters.Add(new MySqlParameter("@Kind", MySqlDbType.VarChar) { Value = request.AbsoluteSalePrice.HasValue ? "AbsoluteSale" : (request.ChangeKind == BulkPriceChangeKind.Percent ? "Percent" : "Amount") });
                        insCmd.Parameters.Add(new MySqlParameter("@ChangeValue", MySqlDbType.Decimal) { Value = request.ChangeValue });
                        insCmd.Parameters.Add(new MySqlParameter("@Step", MySqlDbType.Decimal) { Value = Math.Max(0m, request.RoundingStep) });
                        insCmd.Parameters.Add(new MySqlParameter("@Items", MySqlDbType.Int32) { Value = itemsAffected });
                        insCmd.Parameters.Add(new MySqlParameter("@Units", MySqlDbType.Int32) { Value = unitsAffected });
                        insCmd.Parameters.Add(new MySqlParameter("@FieldLabels", MySqlDbType.VarChar) { Value = FieldLabels(request) });
                        object v = insCmd.ExecuteScalar();
                        bulkId = (v == null || v == DBNull.Value) ? 0L : Convert.ToInt64(v);
                    }

                    // Audit after, with both values. One row per item_unit whose
                    // value actually changed -- an unchanged row must not be
                    // logged as a change.
                    if (before.Count > 0)
                    {
                        // The after read selects by the captured ids alone, so it needs no scope
                        // parameters and reads the same rows.
                        string afterSql =
                            "WHERE iu.Item_UnitID IN (" + string.Join(",", before.Keys) + ")";
                        Dictionary<int, string[]> after = LoadBeforeSnapshot(conn, tx, afterSql, new List<MySqlParameter>());

                        foreach (KeyValuePair<int, string[]> pair in before)
                        {
                            string[] afterRow;
                            // A unit missing from the after read gets no record.
                            if (!after.TryGetValue(pair.Key, out afterRow)) continue;
                            // Index 0 is the item id, indexes 1 to 5 are the five prices; because
                            // of the snapshot formatting, 12.50 and 12.5 give the same text and
                            // compare equal.
                            string from = string.Join(",", pair.Value, 1, 5);
                            string to = string.Join(",", afterRow, 1, 5);
                            if (string.Equals(from, to, StringComparison.Ordinal)) continue;

                            // The text reads like "Item: 4 Item_Unit: 9 Run: 12 1000,1200,1200,0,0
                            // -> 1000,1320,1320,0,0", with purchase price first and then sale
                            // prices 1 to 4.
                            new SystemRecord().Insert("Item_Unit", "Item: " + afterRow[0]
                                + " Item_Unit: " + pair.Key + " Run: " + bulkId + " " + from + " -> " + to,
                                SystemRecord.RecordLevel.Warning,
                                SystemRecord.OperationType.BulkPriceUpdate,
                                "Bulk price update",
                                pair.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                null, null, null, null, tx);
                        }
                    }
                });

                // Reached only after InTransaction returned without throwing.
                result.Success = true;
                result.ItemsAffected = itemsAffected;
                result.UnitsAffected = unitsAffected;
                result.BulkId = bulkId;
                result.MeasureUnitsExcluded = measureExcluded;
                // The second sentence is added only when measure units were excluded.
                result.Message = "قیمت‌های " + itemsAffected.ToString("N0") + " کالا (" + unitsAffected.ToString("N0") + " واحد) به‌روزرسانی شد."
                    + (measureExcluded > 0
                        ? " واحد اندازه‌گیری " + measureExcluded.ToString("N0") + " کالا به‌خاطر وابستگی به واحد پایه از این تغییر مستقل حذف شد."
                        : string.Empty);
                // Mark the clients' item cache dirty: the prices of many items
                // changed at once.
                RalveDor.Classes.MelroliaCacheInvalidationService.MarkItemsDirty("BulkPriceUpdate");
            }
            catch (Exception ex)
            {
                // Validation errors marked user-facing are shown without logging; anything else is
                // logged under Business before being turned into a message.
                if (!MelroliaErrorHandling.IsUserFacingValidation(ex))
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, operationName: "BulkPriceUpdate");
                result.Success = false;
                result.Message = MelroliaErrorHandling.ToUserFriendlyMessage(ex, "به‌روزرسانی قیمت ناموفق بود.", MelroliaErrorCategory.Business);
            }
            return result;
        }

        private static string BuildSetClause(BulkPriceRequest request)
        {
            List<string> parts = new List<string>();
            foreach (BulkPriceField f in request.Fields.Distinct())
            {
                string col = FieldColumn(f);
                if (request.AbsoluteSalePrice.HasValue)
                {
                    // Single-item correction only. The scope/id/measure guards
                    // in the calling condition cannot widen this update.
                    parts.Add("iu." + col + " = @ChangeValue ");
                    continue;
                }
                // Percent scales the price by (100 + value) / 100, Amount adds the value; 10% of
                // 1234 gives 1357.4.
                string raw = request.ChangeKind == BulkPriceChangeKind.Percent
                    ? "(iu." + col + " * (100 + @ChangeValue) / 100)"
                    : "(iu." + col + " + @ChangeValue)";
                // A negative result becomes 0; a positive @Step rounds down with DIV, so 1357.4
                // with step 100 becomes 13 * 100 = 1300 (never rounded up); with no step ROUND
                // gives the nearest whole number.
                string calc = "CASE WHEN " + raw + " < 0 THEN 0 WHEN @Step > 0 THEN (" + raw +
                    " DIV @Step) * @Step ELSE ROUND(" + raw + ", 0) END";
                // GREATEST keeps a price that was above zero at 1 or more, so -99% on 40 gives
                // ROUND(0.4) = 0, lifted to 1; a price of 0 may stay 0.
                parts.Add("iu." + col + " = GREATEST(CASE WHEN iu." + col + " > 0 THEN 1 ELSE 0 END, " + calc + ") ");
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// First match wins: pinned ids, then category, then item type; a request with ids and
        /// CategoryId 3 is recorded as exact rows.
        /// </summary>
        private static string DescribeScope(BulkPriceRequest request)
        {
            if (request.OnlyItemUnitIds != null && request.OnlyItemUnitIds.Count > 0)
                return "Exact Item_Unit rows";
            if (request.Scope != null && request.Scope.CategoryId > 0) return "Category";
            if (request.Scope != null && request.Scope.ItemType.HasValue) return "Item type";
            return "All items";
        }

        /// <summary>
        /// A correction lists unit id, field caption, old and new price; otherwise the sign and
        /// magnitude (-5000 becomes "-5,000"), the distinct field captions and any rounding step,
        /// capped at 250 characters.
        /// </summary>
        private static string FieldLabels(BulkPriceRequest request)
        {
            if (request.AbsoluteSalePrice.HasValue)
                return "فروش: واحد " + request.OnlyItemUnitIds[0] +
                    " از " + FieldCaption(request.Fields[0]) + " مقدار قبلی " +
                    request.ExpectedSalePrice.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
                    " به مقدار جدید " + request.AbsoluteSalePrice.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            string change;
            if (request.ChangeKind != BulkPriceChangeKind.Percent)
                change = (request.ChangeValue > 0 ? "+" : "-") +
                    Math.Abs(request.ChangeValue).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            else
                change = (request.ChangeValue > 0 ? "+" : "-") +
                    Math.Abs(request.ChangeValue).ToString("0.##") + "%";
            string labels = string.Join("، ", request.Fields.Distinct().Select(FieldCaption));
            string step = request.RoundingStep > 0m ? " | رند: " + request.RoundingStep.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            string text = change + ": " + labels + step;
            return text.Length <= 250 ? text : text.Substring(0, 250);
        }

        /// <summary>
        /// Newest run by id; any failure is logged and returned as null, the same as having no
        /// runs.
        /// </summary>
        public DataRow LoadLastRun()
        {
            try
            {
                DataTable dt = new DataTable();
                const string sql =
                    "SELECT * FROM price_update_runs ORDER BY Price_Update_RunID DESC LIMIT 1;";
                _db.GetData(sql, null, dt);
                return dt.Rows.Count == 0 ? null : dt.Rows[0];
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, operationName: "BulkPriceUpdate.LastRun");
                return null;
            }
        }

        /// <summary>
        /// Sorted by Op_Date, unlike LoadLastRun's id order; top below 1 becomes 1, and a failure
        /// leaves an empty table.
        /// </summary>
        public DataTable LoadRuns(int top = 50)
        {
            DataTable dt = new DataTable();
            try
            {
                _db.GetData(
                    "SELECT * FROM price_update_runs ORDER BY Op_Date DESC LIMIT " + Math.Max(1, top) + ";",
                    null, dt);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, operationName: "BulkPriceUpdate.LoadRuns");
            }
            return dt;
        }

        // The prices of every row the given WHERE reaches, keyed by unit id.
        // Order is the column order of the select, so callers can index values
        // positionally.
        private static Dictionary<int, string[]> LoadBeforeSnapshot(
            MySqlConnection conn, MySqlTransaction tx, string whereSql, List<MySqlParameter> pars)
        {
            Dictionary<int, string[]> snapshot = new Dictionary<int, string[]>();
            // whereSql is appended after the default-unit join, so callers pass a full clause
            // starting with WHERE.
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT iu.Item_UnitID, i.ItemID, iu.Pur_Price, iu.Sale_Price1, " +
                "iu.Sale_Price2, iu.Sale_Price3, iu.Sale_Price4 " +
                "FROM items i INNER JOIN item_units iu ON iu.ItemID = i.ItemID " +
                "AND iu.Is_Default = 1 AND iu.Is_Used = 1 " + whereSql + ";", conn, tx))
            {
                foreach (MySqlParameter p in pars) cmd.Parameters.Add(CloneParameter(p));
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Slot 0 is the item id and slots 1 to 5 the prices in select order; NULL
                        // becomes an empty string, and invariant formatting with up to seven
                        // decimals drops trailing zeros.
                        string[] row = new string[6];
                        row[0] = Convert.ToString(dr["ItemID"]);
                        for (int i = 0; i < 5; i++)
                        {
                            object v = dr.GetValue(2 + i);
                            row[i + 1] = (v == null || v == DBNull.Value) ? "" :
                                Convert.ToDecimal(v).ToString("0.#######",
                                System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // A repeated unit id overwrites the earlier entry.
                        snapshot[Convert.ToInt32(dr["Item_UnitID"])] = row;
                    }
                }
            }
            return snapshot;
        }
    }
}
