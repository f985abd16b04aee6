/*
 * Checks a user name and password and, on a full login, fills the application-wide session
 * settings. When the configuration and licence allow multi-database mode, the master directory is
 * asked first for the user list and for credentials. Otherwise, or when the master has no exact
 * match, the current tenant's User record is loaded and its BCrypt hash is verified.
 * ValidateForDatabaseSelection returns the hash it verified, so a later Login call can pass it
 * back. Outcomes go into AppSettings2.Default.ErrType and the MelroliaLoginThrottle counters,
 * which are keyed by both the typed name and the stored name.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using App;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Hybrid.Models;
using RalveDor.Models;
using BCrypt.Net;
using PermissionPersistence;

namespace RalveDor.Hybrid.Services
{
    /// <summary>
    /// Validates user credentials (BCrypt) and populates session fields.
    /// </summary>
    public sealed class HybridAuthenticationService
    {
        /// <summary>
        /// Used as the source tag in every error log written by this class.
        /// </summary>
        private const string ServiceName = "HybridAuthenticationService";
        private const string WrongPasswordMessage = "كلمة المرور غير صحيحة.";
        /// <summary>
        /// Times the slow steps of a login, such as loading the user, BCrypt and loading
        /// permissions.
        /// </summary>
        private readonly HybridPerformanceLogger _performanceLogger = new HybridPerformanceLogger();

        /// <summary>
        /// Active users for the login dropdown. Masters DB first when enabled; else current tenant fallback.
        /// </summary>
        public IReadOnlyList<HybridUserDto> GetLoginUsers()
        {
            // Three sources are tried in order, and a later one is used only when the earlier ones
            // gave no users: active master rows, then the tenant's compact lookup list, then the
            // full user table. Any exception is logged, and whatever was collected up to that
            // point is returned, so callers get a list instead of an error.
            List<HybridUserDto> items = new List<HybridUserDto>();
            try
            {
                if (IsMultiDatabaseEnabled() && MasterDirectoryService.TryEnsureMasterLazy())
                {
                    // Runs before the users table is read, so the list reflects the reconciliation
                    // done here.
                    MasterDirectoryService.ReconcileRegisteredCompanyUsers(false);
                    DataTable masterUsers = MasterDirectoryService.GetUsersTable();
                    if (masterUsers != null && masterUsers.Rows.Count > 0)
                    {
                        foreach (DataRow row in masterUsers.Rows)
                        {
                            // Rows whose IsAct column is false are skipped. A table with no IsAct
                            // column keeps every row.
                            if (HasColumn(row, "IsAct") && !ReadBool(row, "IsAct"))
                            {
                                continue;
                            }

                            // Master rows carry no tenant user id, so UserID is 0. When the
                            // RoleArray flag is true, the fixed Arabic role title is shown;
                            // otherwise the role is empty.
                            items.Add(new HybridUserDto
                            {
                                UserID = 0,
                                UserName = ReadString(row, "UserName"),
                                FullName = ReadFirstNonBlank(row, "FullNameAr", "UserName"),
                                IsActive = true,
                                RoleName = HasColumn(row, "RoleArray") && ReadBool(row, "RoleArray") ? "المدير العام" : string.Empty,
                                ImageBytes = null
                            });
                        }

                        // If every master row was inactive, the list is still empty here, and the
                        // tenant lists are tried next.
                        if (items.Count > 0)
                        {
                            return items;
                        }
                    }
                }

                User user = new User();
                // Records whether the lookup list produced at least one user. An exception inside
                // that step is swallowed, so the full list can still be tried.
                bool compactUsersLoaded = false;
                try
                {
                    user.Data_Get_Lkp();
                    if (user.Dt_Get_Lkp != null && user.Dt_Get_Lkp.Rows.Count > 0)
                    {
                        foreach (DataRow row in user.Dt_Get_Lkp.Rows)
                        {
                            items.Add(new HybridUserDto
                            {
                                UserID = ReadInt(row, "UserID"),
                                UserName = ReadString(row, "UserName"),
                                FullName = ReadFirstNonBlank(row, "FullName", "FullNameAr", "UserName"),
                                IsActive = true,
                                RoleName = ReadString(row, "RoleName"),
                                ImageBytes = null
                            });
                        }

                        compactUsersLoaded = items.Count > 0;
                    }
                }
                catch (Exception)
                {
                    // Fall back to the full user list below.
                }

                if (!compactUsersLoaded)
                {
                    // Drops any entries the lookup step added before it threw. Nothing from the
                    // master can be in the list here, because a non-empty master result has
                    // already returned.
                    items.Clear();
                    user.Data_Get();
                    if (user.Dt_Get == null)
                    {
                        // A null table returns the empty list, and an empty table also ends with
                        // no users.
                        return items;
                    }

                    foreach (DataRow row in user.Dt_Get.Rows)
                    {
                        items.Add(new HybridUserDto
                        {
                            UserID = ReadInt(row, "UserID"),
                            UserName = ReadString(row, "UserName"),
                            FullName = ReadFirstNonBlank(row, "FullNameAr", "FullName", "UserName"),
                            IsActive = !HasColumn(row, "IsAct") || ReadBool(row, "IsAct"),
                            RoleName = ReadString(row, "RoleName"),
                            ImageBytes = null
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, "Hybrid_Auth_ListUsers", null, ServiceName, "GetLoginUsers", null, null, null, MelroliaErrorSeverity.Error);
            }

            return items;
        }

        /// <summary>
        /// Checks credentials before a database is chosen. After the input and lock checks, the
        /// master decides whenever it finds the exact user name. A wrong password is counted
        /// against the typed name. A match returns a DTO with UserID 0 plus the master hash. In
        /// every other case (multi-database off, master unavailable, or user not found there),
        /// VerifyCredentialsOnly runs and repeats the input and lock checks.
        /// </summary>
        public HybridLoginResult ValidateForDatabaseSelection(string userName, string password)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return HybridLoginResult.Fail("دخول النظام تحتاج إلى اسم مستخدم.");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return HybridLoginResult.Fail("دخول النظام تحتاج إلى كلمة مرور.");
            }

            HybridLoginResult lockResult = CheckLock(userName);
            if (lockResult != null)
            {
                return lockResult;
            }

            if (IsMultiDatabaseEnabled() && MasterDirectoryService.TryEnsureMasterLazy())
            {
                string masterPasswordHash;
                string masterMessage;
                string masterFullName;
                bool exactUserFound;
                // The name is trimmed for the lookup, but the password is passed exactly as typed.
                bool passwordOk = MasterDirectoryService.TryValidateCentralLogin(userName.Trim(), password, out masterFullName, out masterMessage, out exactUserFound, out masterPasswordHash);
                if (exactUserFound)
                {
                    if (!passwordOk)
                    {
                        // The master's message becomes the error text; when it is blank,
                        // RegisterCredentialFailure substitutes the generic wrong-credentials
                        // message.
                        return RegisterCredentialFailure(userName, masterMessage, masterMessage);
                    }

                    // Resets the throttle only for the typed name, because no stored tenant name
                    // is known on this path.
                    MelroliaLoginThrottle.RegisterSuccess(userName);
                    return HybridLoginResult.Ok(new HybridUserDto
                    {
                        UserID = 0,
                        UserName = userName.Trim(),
                        FullName = string.IsNullOrWhiteSpace(masterFullName) ? userName.Trim() : masterFullName.Trim(),
                        IsActive = true,
                        RoleName = string.Empty,
                        ImageBytes = null
                    }, masterPasswordHash);
                }
            }

            return VerifyCredentialsOnly(userName, password);
        }

        /// <summary>
        /// Verifies the tenant user's BCrypt hash without touching session globals, company data or
        /// permissions. On success it returns the DTO together with the stored hash. Unlike Login,
        /// it does not require a role.
        /// </summary>
        public HybridLoginResult VerifyCredentialsOnly(string userName, string password)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return HybridLoginResult.Fail("دخول النظام تحتاج إلى اسم مستخدم.");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return HybridLoginResult.Fail("دخول النظام تحتاج إلى كلمة مرور.");
            }

            // This first lock check uses the raw input. After the user loads, a second check uses
            // the stored name, so a lock recorded under either key blocks the attempt.
            HybridLoginResult lockResult = CheckLock(userName);
            if (lockResult != null)
            {
                return lockResult;
            }

            try
            {
                User user = new User();
                using (_performanceLogger.Measure("Hybrid.Login.GetUserData"))
                {
                    user.GetUserData(userName.Trim());
                }

                if (user.Dt_Get == null || user.Dt_Get.Rows.Count == 0)
                {
                    // An unknown user is counted as a failure against the typed name and gets the
                    // same message as a wrong password.
                    return RegisterCredentialFailure(userName, null, "المستخدم أو كلمة المرور غير صحيحة.");
                }

                string throttleKey = ResolveThrottleKey(user, userName);
                HybridLoginResult keyLock = CheckLock(throttleKey);
                if (keyLock != null)
                {
                    return keyLock;
                }

                bool ok;
                using (_performanceLogger.Measure("Hybrid.Login.BCryptVerify"))
                {
                    // A blank stored hash fails without calling BCrypt. BCrypt.Verify hashes the
                    // typed password with the salt and cost held in the stored hash and compares
                    // the results.
                    ok = !string.IsNullOrWhiteSpace(user.PasswordHash) && BCrypt.Net.BCrypt.Verify(password, user.PasswordHash);
                }
                if (!ok)
                {
                    // Wrong passwords are counted under the stored name, so every input that
                    // GetUserData maps to the same account shares one counter.
                    return RegisterCredentialFailure(throttleKey, null, "المستخدم أو كلمة المرور غير صحيحة.");
                }

                // Both keys are reset, so earlier failures recorded under the typed name, such as
                // unknown-user or master failures, stop counting.
                MelroliaLoginThrottle.RegisterSuccess(throttleKey);
                MelroliaLoginThrottle.RegisterSuccess(userName);
                // Inactivity is checked only after the password is confirmed, so only someone who
                // knew the password sees the inactive message.
                if (!user.IsActive)
                {
                    AppSettings2.Default.ErrType = 4;
                    return HybridLoginResult.Fail("هــذا المســــتخدم غيـــر نشيـــط.");
                }

                AppSettings2.Default.ErrType = 0;
                return HybridLoginResult.Ok(new HybridUserDto
                {
                    UserID = user.UserID,
                    UserName = user.UserName,
                    FullName = user.FullName,
                    IsActive = user.IsActive,
                    RoleName = user.RoleName,
                    ImageBytes = null
                }, user.PasswordHash);
            }
            catch (Exception ex)
            {
                // Validation-type exceptions set ErrType 4 and return a friendly message. In
                // multi-database mode a hint about setting up the companies database is added,
                // unless the message already contains the Arabic word being checked. All other
                // exceptions are logged and reported as ErrType 2.
                if (MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    AppSettings2.Default.ErrType = 4;
                    string vm = MelroliaErrorHandling.ToUserFriendlyMessage(
                        ex,
                        "تعذر تسجيل الدخول حالياً.",
                        MelroliaErrorCategory.Validation);
                    if (IsMultiDatabaseEnabled() && vm.IndexOf("قاعدة", StringComparison.Ordinal) < 0)
                    {
                        vm += Environment.NewLine + "تأكد من إنشاء قاعدة الشركات وتشغيل GENERATE COMPANY DATABASES BALANCED.";
                    }

                    return HybridLoginResult.Fail(vm);
                }

                AppSettings2.Default.ErrType = 2;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, "Hybrid_Auth_Verify", null, ServiceName, "Login", null, null, null, MelroliaErrorSeverity.Error);
                return HybridLoginResult.Fail(MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex,
                    "حدث خطأ داخلي أثناء تسجيل الدخول.",
                    MelroliaErrorCategory.Database));
            }
        }

        /// <summary>
        /// Returns the master hash when multi-database mode is on and the master has a non-blank
        /// hash. Otherwise it returns the tenant user's hash. A blank name or any exception returns
        /// null.
        /// </summary>
        public string GetUserPasswordHash(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            try
            {
                if (IsMultiDatabaseEnabled() && MasterDirectoryService.TryEnsureMasterLazy())
                {
                    string masterHash = MasterDirectoryService.GetUserPasswordHash(userName.Trim());
                    if (!string.IsNullOrWhiteSpace(masterHash))
                    {
                        return masterHash;
                    }
                }

                User user = new User();
                user.GetUserData(userName.Trim());
                return user.PasswordHash;
            }
            catch
            {
                return null;
            }
        }

        public HybridLoginResult Login(string userName, string password)
        {
            // Passes no pre-verified hash, so the password is always checked by BCrypt against the
            // tenant hash.
            return Login(userName, password, null);
        }

        /// <summary>
        /// Login after selection. When <paramref name="preVerifiedPasswordHash"/> is set (database selection),
        /// skips a second BCrypt verify if the tenant hash matches the hash verified on the Masters.
        /// </summary>
        public HybridLoginResult Login(string userName, string password, string preVerifiedPasswordHash)
        {
            // Runs the full sign-in in this order: input and lock checks, tenant lookup, password
            // check, active and role checks, company globals, fiscal year, permissions. A success
            // result is returned only after all of these pass. Any exception clears the user
            // fields in the session.
            if (string.IsNullOrWhiteSpace(userName))
            {
                return HybridLoginResult.Fail("دخول النظام تحتاج إلى اسم مستخدم.");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return HybridLoginResult.Fail("دخول النظام تحتاج إلى كلمة مرور.");
            }

            HybridLoginResult lockResult = CheckLock(userName);
            if (lockResult != null)
            {
                return lockResult;
            }

            try
            {
                User user = new User();
                using (_performanceLogger.Measure("Hybrid.Login.GetUserData"))
                {
                    user.GetUserData(userName.Trim());
                }
                if (user.Dt_Get == null || user.Dt_Get.Rows.Count == 0)
                {
                    return RegisterCredentialFailure(userName, null, "المستخدم أو كلمة المرور غير صحيحة.");
                }

                string throttleKey = ResolveThrottleKey(user, userName);
                HybridLoginResult keyLock = CheckLock(throttleKey);
                if (keyLock != null)
                {
                    return keyLock;
                }

                bool ok;
                using (_performanceLogger.Measure("Hybrid.Login.BCryptVerify"))
                {
                    // Example: ValidateForDatabaseSelection returned master hash H. If the tenant
                    // row stores exactly H, the ordinal match short-circuits and BCrypt is
                    // skipped. If the tenant stores a different string, or no hash was passed, the
                    // typed password is verified against the tenant hash.
                    ok = !string.IsNullOrWhiteSpace(user.PasswordHash) &&
                        ((!string.IsNullOrWhiteSpace(preVerifiedPasswordHash)
                            && string.Equals(user.PasswordHash, preVerifiedPasswordHash, StringComparison.Ordinal))
                        || BCrypt.Net.BCrypt.Verify(password, user.PasswordHash));
                }

                if (!ok)
                {
                    return RegisterCredentialFailure(throttleKey, null, "المستخدم أو كلمة المرور غير صحيحة.");
                }

                MelroliaLoginThrottle.RegisterSuccess(throttleKey);
                MelroliaLoginThrottle.RegisterSuccess(userName);

                if (!user.IsActive)
                {
                    AppSettings2.Default.ErrType = 4;
                    return HybridLoginResult.Fail("هــذا المســــتخدم غيـــر نشيـــط.");
                }

                // A null or non-positive RoleID rejects the login after the throttle has already
                // been reset, because permissions are loaded by role.
                if (user.RoleID == null || user.RoleID.Value <= 0)
                {
                    AppSettings2.Default.ErrType = 4;
                    return HybridLoginResult.Fail("الحساب غير مرتبط بمجموعة صلاحيات.");
                }

                CompanyInfo company = new CompanyInfo();
                using (_performanceLogger.Measure("Hybrid.Login.LoadCompany"))
                {
                    company.Data_Get_Light();
                }

                // User and company fields are written before the fiscal year and permissions. If a
                // later step throws, the catch clears only the user id and names, and the company
                // values stay in place.
                ApplyCompanyGlobals(user, company);
                using (_performanceLogger.Measure("Hybrid.Login.ApplyFiscalYear"))
                {
                    ApplyFiscalYearFromUserDefault();
                }

                using (_performanceLogger.Measure("Hybrid.Login.LoadPermissions"))
                {
                    InitializePermissions(user);
                }

                AppSettings2.Default.ErrType = 0;
                return HybridLoginResult.Ok(new HybridUserDto
                {
                    UserID = user.UserID,
                    UserName = user.UserName,
                    FullName = user.FullName,
                    IsActive = user.IsActive,
                    RoleName = user.RoleName,
                    ImageBytes = null
                });
            }
            catch (Exception ex)
            {
                // Clears the user id and names first, so a failed login leaves no half-signed-in
                // user in the settings.
                ClearSessionGlobals();
                if (MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    AppSettings2.Default.ErrType = 4;
                    string vm = MelroliaErrorHandling.ToUserFriendlyMessage(
                        ex,
                        "تعذر تسجيل الدخول حالياً.",
                        MelroliaErrorCategory.Validation);
                    if (IsMultiDatabaseEnabled() && vm.IndexOf("قاعدة", StringComparison.Ordinal) < 0)
                    {
                        vm += Environment.NewLine + "تأكد من إنشاء قاعدة الشركات وتشغيل GENERATE COMPANY DATABASES BALANCED.";
                    }

                    return HybridLoginResult.Fail(vm);
                }

                AppSettings2.Default.ErrType = 2;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, "Hybrid_Auth_Login", null, ServiceName, "Login", null, null, null, MelroliaErrorSeverity.Error);
                return HybridLoginResult.Fail(MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex,
                    "حدث خطأ داخلي أثناء تسجيل الدخول.",
                    MelroliaErrorCategory.Database));
            }
        }

        /// <summary>
        /// Returns null when the key is not locked, which lets callers continue. Otherwise it sets
        /// ErrType 3 and returns a failure whose message comes from LockedMessage with the
        /// remaining value.
        /// </summary>
        private static HybridLoginResult CheckLock(string userName)
        {
            int remaining;
            if (!MelroliaLoginThrottle.IsLocked(userName, out remaining))
            {
                return null;
            }

            AppSettings2.Default.ErrType = 3;
            return HybridLoginResult.Fail(MelroliaLoginThrottle.LockedMessage(remaining, "كلمة المرور غير صحيحة."));
        }

        /// <summary>
        /// Adds a failure to the given key's count and writes an audit record. When this failure
        /// causes the lock, the lock-now notice is added to the message on a new line.
        /// </summary>
        private static HybridLoginResult RegisterCredentialFailure(string userName, string fullName, string credentialError)
        {
            AppSettings2.Default.ErrType = 3;
            bool locked;
            int attempts = MelroliaLoginThrottle.RegisterFailure(userName, out locked);
            LogLoginFailure((userName ?? string.Empty).Trim(), fullName, attempts, locked);
            string errorMessage = string.IsNullOrWhiteSpace(credentialError) ? "المستخدم أو كلمة المرور غير صحيحة." : credentialError;
            return HybridLoginResult.Fail(locked ? errorMessage + Environment.NewLine + MelroliaLoginThrottle.LockedNowMessage("كلمة المرور غير صحيحة.") : errorMessage);
        }

        /// <summary>
        /// Prefers the stored user name, trimmed. If no name was loaded, it falls back to the
        /// trimmed input, and a null input gives an empty key.
        /// </summary>
        private static string ResolveThrottleKey(User user, string inputUserName)
        {
            string name = user == null ? null : user.UserName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }

            return (inputUserName ?? string.Empty).Trim();
        }

        /// <summary>
        /// Caps a value at 100 characters; for example, a 130-character name keeps its first 100. A
        /// null value becomes empty.
        /// </summary>
        private static string TruncateForRecordField(string value)
        {
            string safe = value ?? string.Empty;
            if (safe.Length > 100)
            {
                return safe.Substring(0, 100);
            }

            return safe;
        }

        /// <summary>
        /// Writes a LOGIN_FAIL warning with the attempt count shown out of 5, the machine name and
        /// an optional name. When the account is locked, it also writes a LOGIN_LOCK record with
        /// the lock duration in whole seconds. Errors while writing are logged and not rethrown, so
        /// they do not change the login result.
        /// </summary>
        private static void LogLoginFailure(string userName, string fullName, int attempts, bool locked)
        {
            try
            {
                string trimmed = TruncateForRecordField(userName);
                new SystemRecord().Insert("LOGIN_FAIL", "Failed login: " + trimmed + (attempts > 0 ? " — attempts: " + attempts.ToString() + "/" + 5.ToString() : string.Empty) + " — PC: " + Environment.MachineName + (string.IsNullOrWhiteSpace(fullName) ? string.Empty : " — Name: " + fullName), SystemRecord.RecordLevel.Warning, "User", "Authentication", trimmed, null, null, null, null, null);
                if (locked)
                {
                    new SystemRecord().Insert("LOGIN_LOCK", "User locked: " + trimmed + " for " + ((int)MelroliaLoginThrottle.LockDuration.TotalSeconds).ToString() + " seconds after " + 5.ToString() + " failed attempts — PC: " + Environment.MachineName, SystemRecord.RecordLevel.Warning, "User", "Authentication", trimmed, null, null, null, null, null);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, "Hybrid_Auth_LogLoginFail", null, ServiceName, "LogLoginFailure", null, null, null, MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Configuration errors from the settings store are ignored, so clearing cannot replace the
        /// exception Login is already handling.
        /// </summary>
        private static void ClearSessionGlobals()
        {
            try
            {
                AppSettings2.Default.CurrentUserID = 0;
                AppSettings2.Default.CurrUserName = string.Empty;
                AppSettings2.Default.CurrUserFullName = string.Empty;
            }
            catch (ConfigurationErrorsException)
            {
            }
        }

        /// <summary>
        /// A null cash box or cost center id is stored as 0.
        /// </summary>
        private static void ApplyCompanyGlobals(User user, CompanyInfo company)
        {
            AppSettings2.Default.ErrType = 0;
            AppSettings2.Default.CurrentUserID = user.UserID;
            AppSettings2.Default.CurrUserName = user.UserName;
            AppSettings2.Default.CurrUserFullName = user.FullName;
            AppSettings2.Default.CompanyID = company.CompanyID;
            AppSettings2.Default.ComName = company.CompanyName;
            AppSettings2.Default.CurrName = company.CurrName;
            AppSettings2.Default.ComAddress = company.Address;
            AppSettings2.Default.ComPhone = company.Phone;
            AppSettings2.Default.ComActivity = company.Activity;
            AppSettings2.Default.AccCashBoxID = user.CashBoxID ?? 0;
            AppSettings2.Default.CurrentCostCenterID = user.DefaultCostCenterID ?? 0;
        }

        /// <summary>
        /// Copies the identity and role fields into a new User that is signed in at the end. The
        /// policy already held by PermissionService is reused when its RoleID matches; otherwise it
        /// is read from PermissionRepository. Auth.SignIn runs only if all of this succeeds.
        /// Failures are logged with the user id and rethrown to Login's catch.
        /// </summary>
        private static void InitializePermissions(User user)
        {
            User u = new User
            {
                UserID = user.UserID,
                UserName = user.UserName,
                FullName = user.FullName,
                RoleID = user.RoleID,
                RoleName = user.RoleName,
                CashBoxID = user.CashBoxID,
                DefaultCostCenterID = user.DefaultCostCenterID
            };

            int roleId = user.RoleID ?? 0;
            Permission.PermissionService.CurrentRoleId = roleId;
            try
            {
                Permission.RolePolicy pol = Permission.PermissionService.CurrentRolePolicyObj;
                // Example: a cached policy for role 3 and a user with role 5 causes role 5's
                // policy to be loaded.
                if (pol == null || pol.RoleID != roleId)
                {
                    pol = new PermissionRepository().GetRolePolicy(roleId);
                }

                // Keeps the permissions table that is already set, or uses an empty one if none is
                // set.
                DataTable permissions = Permission.PermissionService.CurrentUserPermissions ?? new DataTable();
                // SetCurrentPolicy is called only when no policy object exists yet. The two
                // properties below are assigned in either case.
                if (Permission.PermissionService.CurrentRolePolicyObj == null)
                {
                    Permission.PermissionService.SetCurrentPolicy(pol);
                }

                Permission.PermissionService.CurrentUserPermissions = permissions;
                Permission.PermissionService.CurrentRolePolicyObj = pol;

                ApplyInteractionGlobalsFromPolicy(pol, permissions);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security, "Hybrid_Auth_Perms", null, ServiceName, "InitializePermissions", null, "UserId=", user.UserID.ToString(), MelroliaErrorSeverity.Error);
                throw;
            }

            Auth.SignIn(u);
        }

        private static void ApplyInteractionGlobalsFromPolicy(Permission.RolePolicy pol, DataTable perms)
        {
            // A null policy leaves all the limits unchanged.
            if (pol == null)
            {
                return;
            }

            // Each limit the policy leaves unset is stored as 0.
            AppSettings2.Default.MaxLineDiscount = (double)pol.MaxDiscLine.GetValueOrDefault();
            AppSettings2.Default.MaxInvoiceDiscount = (double)pol.MaxDiscInv.GetValueOrDefault();
            AppSettings2.Default.MaxPriceChange = (double)pol.MaxPriceChg.GetValueOrDefault();
            AppSettings2.Default.MaxExpenses = (double)pol.MaxExp.GetValueOrDefault();
            AppSettings2.Default.MaxGift = (double)pol.MaxGift.GetValueOrDefault();
            AppSettings2.Default.BackdateDays = pol.BackDays ?? 0;
            AppSettings2.Default.EditLockMinutes = pol.EditLock ?? 0;
        }

        private static void ApplyFiscalYearFromUserDefault()
        {
            // Login calls this after the company globals are set and before permissions are
            // loaded.
            MelroliaFiscalYearContext.ApplyAtLogin();
        }

        private static bool IsMultiDatabaseEnabled()
        {
            return !IsSingleDatabaseMode();
        }

        /// <summary>
        /// Single-database mode applies when the config or its DatabaseProfiles is missing, or when
        /// LicenseManager2 rejects the AllowMultiDatabase flag. An exception returns false, which
        /// IsMultiDatabaseEnabled then reports as multi-database mode.
        /// </summary>
        private static bool IsSingleDatabaseMode()
        {
            try
            {
                AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
                return cfg?.DatabaseProfiles == null || !LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool HasColumn(DataRow row, string columnName)
        {
            // A null row or a row with no table counts as a missing column.
            return row != null && row.Table != null && row.Table.Columns.Contains(columnName);
        }

        /// <summary>
        /// Returns the first column with non-whitespace text. For example, a blank FullNameAr and a
        /// UserName of "admin" give "admin". If every column is blank, the result is empty.
        /// </summary>
        private static string ReadFirstNonBlank(DataRow row, params string[] columns)
        {
            if (columns == null)
            {
                return string.Empty;
            }

            foreach (string column in columns)
            {
                string value = ReadString(row, column);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static string ReadString(DataRow row, string columnName)
        {
            // A missing column or DBNull gives an empty string. Any other value is turned into
            // text by Convert.ToString.
            if (!HasColumn(row, columnName) || row[columnName] == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(row[columnName]);
        }

        private static int ReadInt(DataRow row, string columnName)
        {
            if (!HasColumn(row, columnName) || row[columnName] == DBNull.Value)
            {
                return 0;
            }

            // Convert throws when a value cannot become an Int32. A missing column or DBNull gives
            // 0 instead.
            return Convert.ToInt32(row[columnName]);
        }

        private static bool ReadBool(DataRow row, string columnName)
        {
            if (!HasColumn(row, columnName) || row[columnName] == DBNull.Value)
            {
                return false;
            }

            // Convert throws when a value cannot become a bool. A missing column or DBNull gives
            // false instead.
            return Convert.ToBoolean(row[columnName]);
        }
    }
}
