/*
 * Manages contract templates and clauses in the CONTRACT_TEMPLATES and CONTRACT_CLAUSES tables,
 * with reads delegated to a ContractRepository and inserts, updates, activation toggles and
 * deletes issued directly through a DatabaseAccess. Each write method first checks the caller's
 * permission on the contract-templates form, then validates, then runs its SQL inside
 * InTransaction, and turns failures into a ContractTextResult instead of throwing. The duplicate
 * methods build a fresh copy with ID 0 and route it through the matching save method, so copies
 * get the same permission and validation checks as new records. Validation rejects merge-field
 * tokens in the body that are neither catalog fields nor, for templates, keys declared in the
 * template's custom-field schema.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Permission;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// مخزن قوالب العقود والبنود (عن طريق ContractRepository).
    /// </summary>
    public sealed class ContractTemplateStore
    {
        /// <summary>
        /// Used for all writes and for the usage count in DeleteTemplate; it is the same instance
        /// the repository reads through, whichever constructor ran.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Source of every read (template lists, single templates, clause lists) and of
        /// IsAvailable.
        /// </summary>
        private readonly ContractRepository _repo;

        /// <summary>
        /// Parameterless form builds its own DatabaseAccess and hands it to the next constructor,
        /// which also creates the repository.
        /// </summary>
        public ContractTemplateStore() : this(new DatabaseAccess()) { }

        public ContractTemplateStore(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _repo = new ContractRepository(_db);
        }

        /// <summary>
        /// Takes the database object from the given repository so reads and writes share one
        /// DatabaseAccess rather than opening a second one.
        /// </summary>
        public ContractTemplateStore(ContractRepository repository)
        {
            _repo = repository ?? throw new ArgumentNullException(nameof(repository));
            _db = repository.Db;
        }

        public ContractRepository Repository { get { return _repo; } }
        /// <summary>
        /// When false, the list methods return empty lists and both save methods fail before
        /// touching the database.
        /// </summary>
        public bool IsAvailable { get { return _repo.IsAvailable; } }

        // -------------------- قراءة --------------------

        public List<ContractTemplate> Templates(byte? docKind = null, string activityCode = null, bool activeOnly = false)
        {
            // Returned empty when the store is unavailable; otherwise filled only in the all-kinds
            // branch below.
            var list = new List<ContractTemplate>();
            if (!IsAvailable) return list;
            // With a kind given, the repository's list is returned as is and the local list is
            // discarded; the third repository argument is always passed as null here.
            if (docKind.HasValue) return _repo.GetTemplates(docKind.Value, activityCode, null, activeOnly);
            // Without a kind, queries kinds 1 through 5 one by one, the same range
            // ValidateTemplate accepts, so results come grouped by kind in ascending order, e.g.
            // five queries for an unfiltered call.
            for (byte k = 1; k <= 5; k++) list.AddRange(_repo.GetTemplates(k, activityCode, null, activeOnly));
            return list;
        }

        public List<ContractClause> Clauses(string category = null, string activityCode = null, bool activeOnly = false)
        {
            // Any filter left null is passed through unchanged to the repository.
            if (!IsAvailable) return new List<ContractClause>();
            return _repo.GetClauses(category, activityCode, activeOnly);
        }

        public ContractTemplate GetTemplate(int templateId) { return _repo.GetTemplate(templateId); }

        // -------------------- الحفظ / التفعيل / التعطيل --------------------

        /// <summary>
        /// إضافة قالب جديد أو تحديث قالب قائم. التحقق من صحة النص (الحقول/الروابط) يتم قبل الكتابة
        /// عن طريق <see cref="ValidateTemplate"/>. ما يُضاف من هنا دائماً غير نظامي.
        /// </summary>
        public ContractTextResult SaveTemplate(ContractTemplate t)
        {
            // The availability check comes before the null check, so a null template on an
            // unavailable store gets the availability message.
            if (!IsAvailable) return ContractTextResult.Fail("نظام قوالب العقود غير جاهز (تأكد من ترقية قاعدة البيانات إلى 3.0.1).");
            if (t == null) return ContractTextResult.Fail("لا يوجد قالب لحفظه.");

            // An ID of zero or below means insert; any positive ID means update of that row, and
            // it also decides whether Add or Edit permission is required.
            bool isNew = t.TemplateID <= 0;
            if (!PermissionService.Has(PermForm.Frm_ContractTemplates, isNew ? PermAction.Add : PermAction.Edit))
                return ContractTextResult.Fail("ليست لديك صلاحية " + (isNew ? "الإضافة" : "التعديل") + " على قوالب العقود.");

            // A blank code is replaced on the caller's object before validation, so
            // ValidateTemplate never rejects a template for a missing code, and the generated code
            // stays on the object even if a later step fails.
            if (string.IsNullOrWhiteSpace(t.TemplateCode)) t.TemplateCode = MakeCode("TPL");

            // ValidateTemplate returns null when the template passes, otherwise the first error
            // message found.
            string v = ValidateTemplate(t);
            if (v != null) return ContractTextResult.Fail(v);

            try
            {
                _db.InTransaction(() =>
                {
                    // One parameter set serves both statements; text values are trimmed, blank
                    // optional texts become DBNull through DbValue, a blank language falls back to
                    // "ar", a null body is stored as an empty string and the body format is
                    // normalized before storing.
                    var p = new[]
                    {
                        new MySqlParameter("@c",  MySqlDbType.VarChar)  { Value = t.TemplateCode.Trim() },
                        new MySqlParameter("@n",  MySqlDbType.VarChar)  { Value = t.Name.Trim() },
                        new MySqlParameter("@dk", MySqlDbType.Byte)     { Value = t.DocKind },
                        new MySqlParameter("@act",MySqlDbType.VarChar)  { Value = DbValue(t.ActivityCode) },
                        new MySqlParameter("@dir",MySqlDbType.Byte)     { Value = t.Direction.HasValue ? (object)(byte)t.Direction.Value : DBNull.Value },
                        new MySqlParameter("@lang", MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(t.Language) ? "ar" : t.Language.Trim() },
                        new MySqlParameter("@body", MySqlDbType.Text)   { Value = t.Body ?? string.Empty },
                        new MySqlParameter("@bf", MySqlDbType.VarChar) { Value = ContractTextFormats.Normalize(t.BodyFormat) },
                        new MySqlParameter("@defs", MySqlDbType.Text)   { Value = DbValue(t.DefaultsJson) },
                        new MySqlParameter("@schema", MySqlDbType.Text) { Value = DbValue(t.FieldsSchemaJson) },
                        new MySqlParameter("@number", MySqlDbType.VarChar){ Value = DbValue(t.NumberActivityCode) },
                        new MySqlParameter("@act0", MySqlDbType.Bit)    { Value = t.IsActive },
                        new MySqlParameter("@so", MySqlDbType.Int32)    { Value = t.SortOrder },
                        new MySqlParameter("@id", MySqlDbType.Int32)    { Value = t.TemplateID },
                    };

                    // IS_SYSTEM is written as the literal 0 on insert and left out of the update,
                    // so this method can never mark a row as system nor clear the flag on an
                    // existing one.
                    if (isNew)
                    {
                        // The insert text has no @id placeholder, so @id is dropped from the set;
                        // the generated key is read back and narrowed to int.
                        long newId = _db.ExecuteInsertGetId(
                            "INSERT INTO CONTRACT_TEMPLATES (TEMPLATE_CODE, NAME, DOC_KIND, ACTIVITY_CODE, DIRECTION, " +
                            "LANGUAGE_CODE, BODY_TEXT, BODY_FORMAT, DEFAULTS_JSON, FIELDS_SCHEMA_JSON, NUMBER_ACTIVITY_CODE, " +
                            "IS_SYSTEM, IS_ACTIVE, SORT_ORDER) " +
                            "VALUES (@c, @n, @dk, @act, @dir, @lang, @body, @bf, @defs, @schema, @number, 0, @act0, @so);",
                            ExcludeParameters(p, "@id"));
                        // The new key and system flag are written back to the caller's object so
                        // it can be saved again as an update.
                        t.TemplateID = (int)newId;
                        t.IsSystem = false;
                    }
                    else
                    {
                        // Updates every editable column by TEMPLATE_ID; IS_SYSTEM and TEMPLATE_ID
                        // themselves are not changed.
                        _db.RunSql(
                            "UPDATE CONTRACT_TEMPLATES SET TEMPLATE_CODE=@c, NAME=@n, DOC_KIND=@dk, ACTIVITY_CODE=@act, DIRECTION=@dir, " +
                            "LANGUAGE_CODE=@lang, BODY_TEXT=@body, BODY_FORMAT=@bf, DEFAULTS_JSON=@defs, FIELDS_SCHEMA_JSON=@schema, NUMBER_ACTIVITY_CODE=@number, " +
                            "IS_ACTIVE=@act0, SORT_ORDER=@so WHERE TEMPLATE_ID=@id;", p);
                    }
                });
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                // Error 1062 is MySQL's duplicate-key error, reported here as a duplicate template
                // code; other database errors fall to the general handler below.
                return ContractTextResult.Fail("كود قالب مكرر (موجود مسبقاً).");
            }
            catch (MySqlException ex) { return ContractTextResult.Fail(ContractTextService.BuildDbErrorMessage(ex, "تعذر حفظ القالب")); }

            // Reached only when the transaction completed; TextID carries the template's ID, the
            // newly generated one for inserts.
            var ok = ContractTextResult.Ok("تم حفظ القالب «" + t.Name + "».");
            ok.TextID = t.TemplateID;
            // IsSystem is whatever the caller's object held on update (it is forced false on
            // insert), so only edits of objects loaded as system templates get this warning.
            if (t.IsSystem) ok.Warnings.Add("قالب نظامي: ستُستعاد النسخة النظامية عند تحديث ملف قاعدة البيانات.");
            return ok;
        }

        /// <summary>
        /// Needs Edit permission only; it does not check IsAvailable or whether the template exists
        /// before running the update.
        /// </summary>
        public ContractTextResult SetTemplateActive(int templateId, bool active)
        {
            if (!PermissionService.Has(PermForm.Frm_ContractTemplates, PermAction.Edit))
                return ContractTextResult.Fail("ليست لديك صلاحية تعديل على قوالب العقود.");

            try
            {
                _db.InTransaction(() =>
                    _db.RunSql("UPDATE CONTRACT_TEMPLATES SET IS_ACTIVE=@a WHERE TEMPLATE_ID=@id;",
                        new MySqlParameter[]
                        {
                            new MySqlParameter("@a", MySqlDbType.Bit)  { Value = active },
                            new MySqlParameter("@id",MySqlDbType.Int32){ Value = templateId },
                        }));
            }
            catch (MySqlException ex) { return ContractTextResult.Fail(ContractTextService.BuildDbErrorMessage(ex, "تعذر تغيير الحالة")); }
            // The message reflects the requested state.
            return ContractTextResult.Ok(active ? "تم تفعيل القالب." : "تم تعطيل القالب.");
        }

        /// <summary>
        /// استنساخ عقد/قالب إلى قالب جديد غير نظامي.
        /// </summary>
        public ContractTextResult DuplicateTemplate(int templateId, string newCode = null, string newName = null)
        {
            // Reads the source directly from the repository; SaveTemplate later repeats the
            // availability check and requires Add permission, since the copy has ID 0.
            var src = _repo.GetTemplate(templateId);
            if (src == null) return ContractTextResult.Fail("القالب غير موجود.");
            // Copies every content field but forces a non-system, active record placed one sort
            // position after its source.
            var t = new ContractTemplate
            {
                TemplateID = 0,
                TemplateCode = string.IsNullOrWhiteSpace(newCode) ? MakeCopyCode(src.TemplateCode) : newCode.Trim(),
                Name = string.IsNullOrWhiteSpace(newName) ? src.Name + " (نسخة)" : newName.Trim(),
                DocKind = src.DocKind,
                ActivityCode = src.ActivityCode,
                Direction = src.Direction,
                Language = src.Language,
                Body = src.Body,
                BodyFormat = src.BodyFormat,
                DefaultsJson = src.DefaultsJson,
                FieldsSchemaJson = src.FieldsSchemaJson,
                NumberActivityCode = src.NumberActivityCode,
                IsSystem = false,
                IsActive = true,
                SortOrder = src.SortOrder + 1,
            };
            // Result, messages and the new TextID all come from SaveTemplate; a code collision
            // comes back as its duplicate-code failure.
            return SaveTemplate(t);
        }

        /// <summary>
        /// حذف قالب. القوالب النظامية لا تُحذف.
        /// </summary>
        public ContractTextResult DeleteTemplate(int templateId)
        {
            if (!PermissionService.Has(PermForm.Frm_ContractTemplates, PermAction.Delete))
                return ContractTextResult.Fail("ليست لديك صلاحية الحذف على قوالب العقود.");

            // Loaded to reject system templates and to name the template in the success message.
            var t = _repo.GetTemplate(templateId);
            if (t == null) return ContractTextResult.Fail("القالب غير موجود.");
            if (t.IsSystem) return ContractTextResult.Fail("لا يمكن حذف قالب نظامي.");

            try
            {
                // Counts awareness-plan documents that still point at this template; any count
                // above zero blocks the delete and points the user to deactivation instead.
                var used = _db.ExecuteScalar("SELECT COUNT(*) FROM AWARENESS_PLAN_DOCUMENTS WHERE TEMPLATE_ID=@id;",
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = templateId });
                // A null or DBNull scalar counts as zero; conversion uses the invariant culture.
                int count = used == null || used == DBNull.Value ? 0 : Convert.ToInt32(used, System.Globalization.CultureInfo.InvariantCulture);
                if (count > 0)
                    return ContractTextResult.Fail("هذا القالب مستخدم في " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " مستنداً لخطط التوعية؛ لا يمكن حذفه. قم بتعطيله بدلاً من ذلك.");

                // Only the delete runs in a transaction; the usage count above runs before it,
                // outside the transaction.
                _db.InTransaction(() =>
                    _db.RunSql("DELETE FROM CONTRACT_TEMPLATES WHERE TEMPLATE_ID=@id;",
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = templateId }));
            }
            catch (MySqlException ex) when (ex.Number == 1451)
            {
                // Error 1451 is MySQL's foreign-key refusal when deleting a referenced row, so
                // references the count did not catch still produce the same deactivate-instead
                // advice.
                return ContractTextResult.Fail("هذا القالب مستخدم في مستندات خطط التوعية الحالية؛ لا يمكن حذفه. قم بتعطيله بدلاً من ذلك.");
            }
            catch (MySqlException ex) { return ContractTextResult.Fail(ContractTextService.BuildDbErrorMessage(ex, "تعذر حذف القالب")); }
            return ContractTextResult.Ok("تم حذف القالب «" + t.Name + "».");
        }

        // -------------------- البنود --------------------

        /// <summary>
        /// إضافة بند جديد أو تحديث بند قائم. البند الجديد يُحفظ دائماً غير نظامي.
        /// </summary>
        public ContractTextResult SaveClause(ContractClause c)
        {
            // Same entry checks as SaveTemplate: availability first, then null, then Add or Edit
            // permission chosen by whether ClauseID is above zero.
            if (!IsAvailable) return ContractTextResult.Fail("نظام قوالب العقود غير جاهز (تأكد من ترقية قاعدة البيانات إلى 3.0.1).");
            if (c == null) return ContractTextResult.Fail("لا يوجد بند لحفظه.");

            bool isNew = c.ClauseID <= 0;
            if (!PermissionService.Has(PermForm.Frm_ContractTemplates, isNew ? PermAction.Add : PermAction.Edit))
                return ContractTextResult.Fail("ليست لديك صلاحية " + (isNew ? "الإضافة" : "التعديل") + " على بنود العقود.");

            // A blank code gets a generated "CL-" code written onto the caller's object, before
            // the title and body checks, which return on the first missing value.
            if (string.IsNullOrWhiteSpace(c.ClauseCode)) c.ClauseCode = MakeCode("CL");
            if (string.IsNullOrWhiteSpace(c.Title)) return ContractTextResult.Fail("عنوان البند مطلوب.");
            if (string.IsNullOrWhiteSpace(c.Body)) return ContractTextResult.Fail("نص البند مطلوب.");

            // RTF bodies are converted to plain text before scanning; no custom-field keys are
            // passed, so only catalog fields count as known tokens in clauses.
            string unknown = ContractMergeFieldCatalog.DescribeUnknownTokens(
                ContractTextFormats.IsRtf(c.BodyFormat) ? ContractTextService.RtfToPlain(c.Body) : c.Body, null);
            if (unknown != null) return ContractTextResult.Fail(unknown);

            try
            {
                _db.InTransaction(() =>
                {
                    // The title, code and category are trimmed and a blank category falls back to
                    // a default category name; the body is stored as given, without trimming.
                    var p = new[]
                    {
                        new MySqlParameter("@c",  MySqlDbType.VarChar) { Value = c.ClauseCode.Trim() },
                        new MySqlParameter("@t",  MySqlDbType.VarChar) { Value = c.Title.Trim() },
                        new MySqlParameter("@cat",MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(c.Category) ? "عام" : c.Category.Trim() },
                        new MySqlParameter("@act",MySqlDbType.VarChar) { Value = DbValue(c.ActivityCode) },
                        new MySqlParameter("@body", MySqlDbType.Text)   { Value = c.Body },
                        new MySqlParameter("@bf", MySqlDbType.VarChar) { Value = ContractTextFormats.Normalize(c.BodyFormat) },
                        new MySqlParameter("@act0", MySqlDbType.Bit)    { Value = c.IsActive },
                        new MySqlParameter("@so", MySqlDbType.Int32)    { Value = c.SortOrder },
                        new MySqlParameter("@id", MySqlDbType.Int32)    { Value = c.ClauseID },
                    };

                    // As with templates, inserts write IS_SYSTEM as 0 and leave out @id, while
                    // updates never touch IS_SYSTEM.
                    if (isNew)
                    {
                        long newId = _db.ExecuteInsertGetId(
                            "INSERT INTO CONTRACT_CLAUSES (CLAUSE_CODE, TITLE, CATEGORY, ACTIVITY_CODE, BODY_TEXT, BODY_FORMAT, " +
                            "IS_SYSTEM, IS_ACTIVE, SORT_ORDER) VALUES (@c, @t, @cat, @act, @body, @bf, 0, @act0, @so);",
                            ExcludeParameters(p, "@id"));
                        c.ClauseID = (int)newId;
                        c.IsSystem = false;
                    }
                    else
                    {
                        _db.RunSql(
                            "UPDATE CONTRACT_CLAUSES SET CLAUSE_CODE=@c, TITLE=@t, CATEGORY=@cat, ACTIVITY_CODE=@act, BODY_TEXT=@body, " +
                            "BODY_FORMAT=@bf, IS_ACTIVE=@act0, SORT_ORDER=@so WHERE CLAUSE_ID=@id;", p);
                    }
                });
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                // Error 1062 here means the clause code already exists.
                return ContractTextResult.Fail("كود بند مكرر (موجود مسبقاً).");
            }
            catch (MySqlException ex) { return ContractTextResult.Fail(ContractTextService.BuildDbErrorMessage(ex, "تعذر حفظ البند")); }

            // TextID returns the clause ID, set from the generated key for new clauses.
            var ok = ContractTextResult.Ok("تم حفظ البند «" + c.Title + "».");
            ok.TextID = c.ClauseID;
            return ok;
        }

        /// <summary>
        /// Like SetTemplateActive: Edit permission only, no availability or existence check before
        /// the update.
        /// </summary>
        public ContractTextResult SetClauseActive(int clauseId, bool active)
        {
            if (!PermissionService.Has(PermForm.Frm_ContractTemplates, PermAction.Edit))
                return ContractTextResult.Fail("ليست لديك صلاحية تعديل على بنود العقود.");

            try
            {
                _db.InTransaction(() =>
                    _db.RunSql("UPDATE CONTRACT_CLAUSES SET IS_ACTIVE=@a WHERE CLAUSE_ID=@id;",
                        new MySqlParameter[]
                        {
                            new MySqlParameter("@a", MySqlDbType.Bit)  { Value = active },
                            new MySqlParameter("@id",MySqlDbType.Int32){ Value = clauseId },
                        }));
            }
            catch (MySqlException ex) { return ContractTextResult.Fail(ContractTextService.BuildDbErrorMessage(ex, "تعذر تغيير الحالة")); }
            return ContractTextResult.Ok(active ? "تم تفعيل البند." : "تم تعطيل البند.");
        }

        /// <summary>استنساخ بند إلى بند جديد غير نظامي.</summary>
        public ContractTextResult DuplicateClause(int clauseId, string newCode = null, string newTitle = null)
        {
            // The source is found by fetching every clause, inactive ones included, and scanning
            // for a matching ID.
            ContractClause src = null;
            foreach (var c in _repo.GetClauses(null, null, false))
            {
                if (c.ClauseID == clauseId) { src = c; break; }
            }
            if (src == null) return ContractTextResult.Fail("البند غير موجود.");

            // Copies content fields into a non-system, active clause one sort position after the
            // source; a blank code or title is derived from the source as with templates.
            var n = new ContractClause
            {
                ClauseID = 0,
                ClauseCode = string.IsNullOrWhiteSpace(newCode) ? MakeCopyCode(src.ClauseCode) : newCode.Trim(),
                Title = string.IsNullOrWhiteSpace(newTitle) ? src.Title + " (نسخة)" : newTitle.Trim(),
                Category = src.Category,
                ActivityCode = src.ActivityCode,
                Body = src.Body,
                BodyFormat = src.BodyFormat,
                IsSystem = false,
                IsActive = true,
                SortOrder = src.SortOrder + 1,
            };
            // SaveClause applies Add permission, code generation checks and token validation to
            // the copy.
            return SaveClause(n);
        }

        public ContractTextResult DeleteClause(int clauseId)
        {
            if (!PermissionService.Has(PermForm.Frm_ContractTemplates, PermAction.Delete))
                return ContractTextResult.Fail("ليست لديك صلاحية الحذف على بنود العقود.");

            // Looked up by a full scan of all clauses, both to confirm it exists and to refuse
            // system clauses.
            ContractClause c = null;
            foreach (var x in _repo.GetClauses(null, null, false))
            {
                if (x.ClauseID == clauseId) { c = x; break; }
            }
            if (c == null) return ContractTextResult.Fail("البند غير موجود.");
            if (c.IsSystem) return ContractTextResult.Fail("لا يمكن حذف بند نظامي.");

            // Unlike DeleteTemplate there is no usage count or 1451 handler; any database refusal
            // is reported through the general error message.
            try
            {
                _db.InTransaction(() =>
                    _db.RunSql("DELETE FROM CONTRACT_CLAUSES WHERE CLAUSE_ID=@id;",
                        new MySqlParameter("@id", MySqlDbType.Int32) { Value = clauseId }));
            }
            catch (MySqlException ex) { return ContractTextResult.Fail(ContractTextService.BuildDbErrorMessage(ex, "تعذر حذف البند")); }
            return ContractTextResult.Ok("تم حذف البند «" + c.Title + "».");
        }

        // -------------------- التحقق --------------------

        /// <summary>يعيد وصف خطأ الحفظ، أو null إذا كان القالب صالحاً.</summary>
        public static string ValidateTemplate(ContractTemplate t)
        {
            // Checks run in a fixed order and stop at the first failure: required code, name and
            // body, document kind 1 to 5, then custom-field schema, then defaults, then body
            // tokens.
            if (t == null) return "لا يوجد قالب لحفظه.";
            if (string.IsNullOrWhiteSpace(t.TemplateCode)) return "كود القالب مطلوب.";
            if (string.IsNullOrWhiteSpace(t.Name)) return "اسم القالب مطلوب.";
            if (string.IsNullOrWhiteSpace(t.Body)) return "نص القالب مطلوب.";
            if (t.DocKind < 1 || t.DocKind > 5) return "نوع المستند غير صالح.";

            string err;
            // A parse error in the schema JSON is returned with an added line asking the user to
            // fix the custom field.
            var schema = ContractCustomFieldSpec.ParseSchema(t.FieldsSchemaJson, out err);
            if (err != null) return err + Environment.NewLine + "صحح الحقل المخصص ثم أعد الحفظ.";
            // Defaults are parsed only for their error; the parsed value is not used here.
            ContractTemplateDefaults.Parse(t.DefaultsJson, out err);
            if (err != null) return err + Environment.NewLine + "صحح القيم الافتراضية ثم أعد الحفظ.";

            // Keys from the custom-field schema are added as allowed tokens, so a body may
            // reference fields the template itself declares.
            var known = new List<string>();
            foreach (var spec in schema) known.Add(spec.Key);
            // The token description is returned as the result, so the template is valid only when
            // it reports no unknown tokens.
            return ContractMergeFieldCatalog.DescribeUnknownTokens(
                ContractTextFormats.IsRtf(t.BodyFormat) ? ContractTextService.RtfToPlain(t.Body) : t.Body, known);
        }

        // -------------------- مساعدات داخلية --------------------

        private static string MakeCopyCode(string nameOrCode)
        {
            // A null source becomes "TPL"; the base is cut to 24 characters, e.g. a 30-character
            // code keeps its first 24, giving at most 33 characters with the dash and suffix.
            string basePart = (nameOrCode ?? "TPL").Trim();
            if (basePart.Length > 24) basePart = basePart.Substring(0, 24);
            // First eight hex digits of a new GUID in upper case, so repeated copies of one source
            // get distinct codes.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            return basePart + "-" + suffix;
        }

        /// <summary>
        /// Produces prefix, dash, local time as yyyyMMdd HHmmss, dash and eight upper-case GUID hex
        /// digits, e.g. 28 characters for "TPL".
        /// </summary>
        private static string MakeCode(string prefix)
        {
            return prefix + "-" + DateTime.Now.ToString("yyyyMMdd HHmmss", System.Globalization.CultureInfo.InvariantCulture) +
                   "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        // قيمة SQL: null->DBNull لنص فارغ.
        private static object DbValue(string s) => string.IsNullOrWhiteSpace(s) ? (object)DBNull.Value : s.Trim();

        /// <summary>
        /// Returns a new array of the parameters whose names match none of the given names,
        /// compared case-insensitively, keeping the original order; the source array is left
        /// unchanged.
        /// </summary>
        private static MySqlParameter[] ExcludeParameters(MySqlParameter[] src, params string[] names)
        {
            var list = new List<MySqlParameter>(src.Length);
            foreach (var p in src)
            {
                bool skip = false;
                foreach (var n in names)
                {
                    if (string.Equals(p.ParameterName, n, StringComparison.OrdinalIgnoreCase)) { skip = true; break; }
                }
                if (!skip) list.Add(p);
            }
            return list.ToArray();
        }
    }
}
