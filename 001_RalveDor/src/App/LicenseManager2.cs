/*
 * Decides whether the application may run on this machine, and under which database and client
 * limits, from a licence record. The record comes from license.json under common application data,
 * or from two shadow copies: a registry value under the current user and a hidden file under local
 * application data. A record is accepted only when its signature checks out and its machine id
 * matches the SHA-256 hash of WMI hardware values. OEM and vendor trials use RSA-SHA256 against
 * the embedded public key; locally created trials use an HMAC keyed on the machine id. Trial start
 * and last run are kept in registry values and an HMAC-signed anchor file, where the start only
 * moves earlier and the last run only later, so expiry and clock-rollback checks survive file
 * deletion. Writes to license.json also refresh both shadows, and failures surface as
 * AccessDeniedException carrying a LicenseFailureReason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using RalveDor.Models;
using Microsoft.Win32;

namespace App
{
    /// <summary>
    /// License validation helper.
    /// Supports:
    /// - TRIAL : 15-day trial bound to machine, signed locally (LOCAL_TRIAL_V2) or RSA-SHA256 signed by the vendor
    /// - OEM   : machine-bound, RSA-SHA256 signed
    ///
    /// License file:
    /// C:\ProgramData\Melrolia Software Solution\Melrolia Accounting & Inventory\license.json
    ///
    /// A copy of the license is kept in the registry and in a hidden local file, and the trial
    /// start and last run are recorded in the registry and in a signed anchor file, so deleting
    /// license.json or setting the clock back does not restart the trial.
    /// </summary>
    internal static class LicenseManager2
    {
        #region Constants

        // Vendor public key used to verify RSA-SHA256 signed licences.
        // Expected format:
        // <RSAKeyValue><Modulus>BASE64_MODULUS</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>p9Il4yiAkmtsvr4AjTneWVgoUVCQu46qpG90O8nZ+c2yJZOYSwaEjC/ZwVvSJwIecCE/BU1X03Y1FMSG/degQnoa/YHatb2WdJgQeFsTbwSHnNZmuQTr0fb0LhM7b4h0F2xYD1A+bAewvsH7H8xsJXGlC95TRe6etta0ml5JEisbutcv+jsfGXayFNB7JZVifhGtXymU54ImsZGxVv9njoj0phvXOFwiJn4KJNjob0QEesbrxGYcDcofhetKUtWWqdGizR5hXXT80lUhDhgnzcnMl6/7eZbzey+B1TwW04VYt/5dYNErpflFTYRLSHvTE0ikmS6XrKqjyjD6n91mqQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Relative folder shared by two roots: CommonApplicationData holds license.json, and
        /// LocalApplicationData (per user) holds the shadow copy and the anchor file.
        /// </summary>
        private const string ProductFolder = "Melrolia Software Solution\\Melrolia Accounting & Inventory";
        private const string LicenseFileName = "license.json";

        // Registry: shadow copy of the licence and the trial start / last run / expired markers.
        private const string RegistryKeyPath = "Software\\Melrolia\\Lic";
        /// <summary>
        /// Registry value holding the complete serialized licence JSON, identical to license.json
        /// after each WriteAtomic; its presence alone also counts as a trial footprint.
        /// </summary>
        private const string RegistryValueName = "Shadow";
        /// <summary>
        /// Registry value holding the trial start as invariant decimal DateTime ticks;
        /// ReadTrialStart compares it with the anchor file and keeps the earlier one.
        /// </summary>
        private const string RegistryTrialStartedName = "TrialStarted";
        /// <summary>
        /// Only the presence of a non-blank value matters; it is written with the current UTC ticks
        /// and blocks every later validation of a locally signed trial.
        /// </summary>
        private const string RegistryTrialExpiredName = "TrialExpired";
        /// <summary>
        /// Ticks of the latest observed run; WriteLastRunShadow only ever replaces it with a later
        /// value, and CheckClockTamper compares the clock against it.
        /// </summary>
        private const string RegistryLastRunName = "LastRun";

        // Local shadow copy of the licence (second copy in a different folder).
        private const string LocalTrialFolder = "Melrolia Software Solution\\Melrolia Accounting & Inventory";
        /// <summary>
        /// Hidden per-user file holding a copy of the licence JSON, whatever the licence type,
        /// written through the same hidden-file helper as the anchor.
        /// </summary>
        private const string LocalTrialMarkerFileName = "license_shadow.dat";

        // Signed anchor file holding the trial start and the last observed run.
        private const string LocalTrialAnchorFileName = "license_anchor.dat";

        // Stable branding inside the anchor file to recognise its own payload.
        private const string AnchorTag = "ANCHOR-V1";

        /// <summary>
        /// Field separator for the signed canonical strings, the anchor file fields and the joined
        /// WMI values that feed the machine id hash.
        /// </summary>
        private const string ClaimFieldSeparator = "|";

        // Maximum lifetime of a trial in days.
        private const int TrialCapDays = 15;

        // How far backward the system clock may appear to move before it is treated as tampering.
        private const int ClockSkewToleranceHours = 12;

        // Local trial signature prefix.
        private const string LocalTrialSigPrefix = "LOCAL_TRIAL_V2:";

        // Legacy exact-match marker from v1 (machine-bound only).
        private const string LegacyTrialSig = "LOCAL_TRIAL";

        private const string LocalTrialSecret = "LOCAL_TRIAL_SECRET_PLACEHOLDER";

        /// <summary>
        /// Filled by the first GetMachineId call and returned unchanged for the rest of the
        /// process, so WMI is queried at most once per successful hash.
        /// </summary>
        private static string _cachedMachineId;
        #endregion

        #region Public API

        /// <summary>
        /// Gets the ProgramData directory for the product licensing files.
        /// </summary>
        public static string CommonDataFolder()
        {
            // Pure path composition; the folder is not created here, which EnsureLicenseFilePath
            // and ProbeStorageWrite do before writing.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                ProductFolder);
        }

        /// <summary>
        /// Gets license.json full path.
        /// </summary>
        public static string LicenseFilePath()
        {
            // Returns the path whether or not the file exists; reading code checks existence
            // separately.
            return Path.Combine(CommonDataFolder(), LicenseFileName);
        }

        /// <summary>
        /// Verifies that the licence folder is writable, then loads the licence or starts a trial.
        /// </summary>
        public static void ProbeStorageWrite()
        {
            string dir = CommonDataFolder();
            // Creating the folder first lets the canary write fail only on permissions or storage
            // problems, not on a missing directory.
            Directory.CreateDirectory(dir);

            // Throwaway file written and removed to prove write access before any licence state is
            // written.
            string canary = Path.Combine(dir, ".write_canary");

            try
            {
                // Any failure to write or delete the canary, for example access denied or a
                // read-only volume, is wrapped below as StorageUnavailable with the folder in the
                // message and the original exception kept as inner.
                File.WriteAllText(canary, "canary", Encoding.UTF8);

                if (File.Exists(canary))
                    File.Delete(canary);
            }
            catch (Exception ex)
            {
                throw new AccessDeniedException(
                    LicenseFailureReason.StorageUnavailable,
                    "Storage unavailable: " + dir,
                    ex);
            }

            // Called for its side effects: it can rebuild license.json from a shadow, refresh
            // shadows, or create and persist a first trial; it can also throw TrialFootprint or
            // TrialAnchorFailed.
            ResolveLicense(GetMachineId());
        }

        /// <summary>
        /// Validates license (TRIAL/OEM). Throws AccessDeniedException on failure.
        /// </summary>
        public static void ValidateStoredLicense()
        {
            // Cached after the first call, so the repeated lookups across the public methods do
            // not re-run WMI queries.
            string expectedMachineId = GetMachineId();

            // ResolveLicense may rewrite files or create a trial before returning; the checks
            // below repeat on its result in a fixed order so the first failing condition picks the
            // reason: Unknown, then FileCorrupt, then WrongMachine.
            LicenseRecord actual = ResolveLicense(expectedMachineId);
            if (actual == null)
                ThrowLicenseException(LicenseFailureReason.Unknown, "Invalid license");
            if (!IsSignatureValid(actual))
                ThrowLicenseException(LicenseFailureReason.FileCorrupt, "Invalid signature");
            if (!MachineMatches(actual, expectedMachineId))
                ThrowLicenseException(LicenseFailureReason.WrongMachine, "Machine mismatch");

            // One timestamp for the whole call so the tamper check, the expiry comparison and the
            // stored LastRun all agree.
            DateTime nowUtc = DateTime.UtcNow;

            // OEM licences are handled first and do not consult the expired sentinel, so a machine
            // that once expired a trial can still run with a valid OEM licence.
            if (IsOemLicense(actual))
            {
                ValidateOemLicense(actual, nowUtc);
                return;
            }

            if (IsTrialLicense(actual))
            {
                // Vendor-signed trial: the signed expiry is authoritative.
                if (IsVendorSignedTrial(actual))
                {
                    // Vendor-signed trials are never re-signed here: a new signature from
                    // ComputeSignature would carry the local prefix and reclassify the record as a
                    // local trial.
                    CheckClockTamper(actual, nowUtc);

                    // A vendor trial without an expiry is treated as corrupt rather than
                    // open-ended.
                    if (!actual.ExpiresAt.HasValue)
                        ThrowLicenseException(LicenseFailureReason.FileCorrupt, "Corrupt");

                    if (nowUtc > actual.ExpiresAt.Value)
                    {
                        // The sentinel and refreshed shadows are written before throwing so the
                        // expired state survives deletion of license.json.
                        WriteLastExpiredSentinel();
                        WriteShadows(SerializeLicense(actual));

                        ThrowLicenseException(LicenseFailureReason.Expired, "Expired");
                    }

                    // Clearing the sentinel lets a valid vendor trial run even after a local trial
                    // expired on this machine.
                    DeleteLastExpiredSentinel();
                    WriteShadows(SerializeLicense(actual));
                    // Advances the recorded last run so a later clock rollback beyond the
                    // tolerance is detected.
                    WriteLastRunShadow(nowUtc);
                    return;
                }

                // For local trials the sentinel is final: any recorded value rejects before dates
                // are looked at, so restoring an older license.json cannot revive the trial.
                if (HasLastExpiredSentinel())
                {
                    ThrowLicenseException(LicenseFailureReason.Expired, "Expired");
                }

                CheckClockTamper(actual, nowUtc);
                // May shorten ExpiresAt to the earliest recorded trial start plus TrialCapDays and
                // re-sign. Example: issued on day 10 but a recorded start on day 0 gives an expiry
                // of day 15, not day 25.
                ApplyTrialAnchor(actual, nowUtc);

                if (!actual.ExpiresAt.HasValue)
                    ThrowLicenseException(LicenseFailureReason.FileCorrupt, "Corrupt");

                if (nowUtc > actual.ExpiresAt.Value)
                {
                    // Same persistence of the expired state as for vendor trials, so the next run
                    // fails at the sentinel check even if the file is restored.
                    WriteLastExpiredSentinel();
                    WriteShadows(SerializeLicense(actual));

                    ThrowLicenseException(LicenseFailureReason.Expired, "Expired");
                }

                // LastRun is part of the HMAC canonical string, so it must be re-signed right
                // after changing; WriteAtomic then writes license.json and both shadows from one
                // JSON string.
                actual.LastRun = nowUtc;
                actual.Sig = ComputeSignature(actual);
                WriteAtomic(actual);
                WriteLastRunShadow(nowUtc);
                return;
            }

            // Reached for any Type other than the OEM type string and TRIAL after trimming,
            // compared case-insensitively, including an empty Type.
            ThrowLicenseException(LicenseFailureReason.UnknownLicenseType,
                "Unknown license type");
        }

        /// <summary>
        /// OEM licences without ExpiresAt do not expire, and the clock check runs only when there
        /// is an expiry. The comparison is strict, so a run at exactly ExpiresAt still passes. On
        /// success the expired sentinel is cleared, shadows are refreshed and the last run moves
        /// forward.
        /// </summary>
        private static void ValidateOemLicense(LicenseRecord license, DateTime nowUtc)
        {
            if (license.ExpiresAt.HasValue)
            {
                CheckClockTamper(license, nowUtc);

                if (nowUtc > license.ExpiresAt.Value)
                    ThrowLicenseException(LicenseFailureReason.Expired, "Expired");
            }

            DeleteLastExpiredSentinel();
            WriteShadows(SerializeLicense(license));
            WriteLastRunShadow(nowUtc);
        }

        /// <summary>
        /// Validates an OEM licence directly; any other licence goes through the full validation.
        /// </summary>
        public static void ValidateLicenseQuick()
        {
            string expectedMachineId = GetMachineId();

            LicenseRecord actual = ResolveLicense(expectedMachineId);
            if (actual == null)
                ThrowLicenseException(LicenseFailureReason.Unknown, "Invalid license");
            if (!IsSignatureValid(actual))
                ThrowLicenseException(LicenseFailureReason.FileCorrupt, "Invalid signature");
            if (!MachineMatches(actual, expectedMachineId))
                ThrowLicenseException(LicenseFailureReason.WrongMachine, "Machine mismatch");

            // Only OEM licences take the short path; any other type falls through to
            // ValidateStoredLicense, which resolves the licence again and repeats every check from
            // the start.
            if (IsOemLicense(actual))
            {
                ValidateOemLicense(actual, DateTime.UtcNow);
                return;
            }

            ValidateStoredLicense();
        }

        /// <summary>
        /// Validates the supplied licence JSON for this machine and stores it.
        /// </summary>
        public static void ActivateLicense(string signedLicenseJson)
        {
            // Null, empty and whitespace-only input is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(signedLicenseJson))
                ThrowLicenseException(LicenseFailureReason.FileCorrupt, "Empty license");

            // Parse failures here, such as non-object JSON or a missing issued_at, propagate as
            // FormatException or the serializer's own exception rather than as
            // AccessDeniedException.
            LicenseRecord incoming = DeserializeLicense(signedLicenseJson);
            string expectedMachineId = GetMachineId();

            if (incoming == null)
                ThrowLicenseException(LicenseFailureReason.FileCorrupt, "Corrupt");

            // A record still marked LOCAL_TRIAL is re-signed in place when a trial start is
            // recorded and the derived expiry has not passed; otherwise it keeps the marker and
            // the signature check below rejects it.
            RestoreLegacyTrial(incoming, expectedMachineId);

            if (!IsSignatureValid(incoming))
                ThrowLicenseException(LicenseFailureReason.FileCorrupt, "Invalid signature");
            if (!MachineMatches(incoming, expectedMachineId))
                ThrowLicenseException(LicenseFailureReason.WrongMachine, "Machine mismatch");

            if (IsTrialLicense(incoming))
            {
                DateTime nowUtc = DateTime.UtcNow;

                if (IsVendorSignedTrial(incoming))
                {
                    // At activation a vendor trial missing an expiry is reported as Expired,
                    // whereas ValidateStoredLicense reports the same case as FileCorrupt.
                    if (!incoming.ExpiresAt.HasValue || nowUtc > incoming.ExpiresAt.Value)
                        ThrowLicenseException(LicenseFailureReason.Expired, "Expired");

                    DeleteLastExpiredSentinel();
                    WriteAtomic(incoming);
                    WriteLastRunShadow(nowUtc);
                    return;
                }

                // A local trial is capped by the recorded trial start and then re-signed whether
                // or not ApplyTrialAnchor changed it, so the stored signature matches the stored
                // fields.
                ApplyTrialAnchor(incoming, nowUtc);
                incoming.Sig = ComputeSignature(incoming);
                WriteAtomic(incoming);
                // PersistTrialStart keeps an earlier recorded start, so this records the current
                // time only when no start exists yet.
                PersistTrialStart(nowUtc);

                // An already-expired local trial is still stored, but marked, so the next
                // validation fails with Expired at the sentinel check.
                if (incoming.ExpiresAt.HasValue && nowUtc > incoming.ExpiresAt.Value)
                    WriteLastExpiredSentinel();

                return;
            }

            if (IsOemLicense(incoming))
            {
                // OEM activation checks expiry against the wall clock only; no clock-tamper check
                // runs at this point.
                if (incoming.ExpiresAt.HasValue && DateTime.UtcNow > incoming.ExpiresAt.Value)
                    ThrowLicenseException(LicenseFailureReason.Expired, "Expired");

                DeleteLastExpiredSentinel();
                WriteAtomic(incoming);
                WriteLastRunShadow(DateTime.UtcNow);
                return;
            }

            ThrowLicenseException(LicenseFailureReason.UnknownLicenseType,
                "Unknown license type");
        }

        /// <summary>
        /// Returns null when no licence resolves validly or DbMode is neither single nor multi.
        /// Expiry is not checked here, and the ResolveLicense call can start a trial or throw.
        /// </summary>
        public static DatabaseLimits GetDatabaseLimits()
        {
            string expectedMachineId = GetMachineId();
            LicenseRecord license = ResolveLicense(expectedMachineId);
            if (license == null) return null;
            if (!IsSignatureValid(license)) return null;
            if (!MachineMatches(license, expectedMachineId)) return null;

            // DbMode is matched after trimming and without regard to case, so " Multi " selects
            // the multi branch.
            string mode = (license.DbMode ?? string.Empty).Trim();

            if (mode.Equals("single", StringComparison.OrdinalIgnoreCase))
            {
                // Single mode always reports one database, whatever MaxDatabases the licence
                // carries.
                return new DatabaseLimits
                {
                    AllowMulti = false,
                    SingleDbName = (license.SingleDatabaseName ?? string.Empty).Trim(),
                    MaxDatabases = 1
                };
            }

            if (mode.Equals("multi", StringComparison.OrdinalIgnoreCase))
            {
                return new DatabaseLimits
                {
                    AllowMulti = true,
                    SingleDbName = string.Empty,
                    // 0 = no limit given by the licence.
                    MaxDatabases = license.MaxDatabases > 0 ? license.MaxDatabases : 0
                };
            }

            // Any other mode, including the empty DbMode given to newly created trials, yields no
            // policy.
            return null;
        }

        /// <summary>
        /// True when multi-database mode is requested and the licence allows it.
        /// </summary>
        public static bool IsMultiDatabaseAllowed(bool requestedMulti)
        {
            // Returns before touching the licence, so no trial is created or file written when
            // multi mode is not requested.
            if (!requestedMulti) return false;

            try
            {
                // Exceptions such as TrialFootprint from ResolveLicense end up as false; with log
                // set to false the logger returns without recording anything.
                DatabaseLimits policy = GetDatabaseLimits();
                return policy != null && policy.AllowMulti;
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "License multi-database check failed.", "License.AllowsMultiDatabase", false);
                return false;
            }
        }

        /// <summary>
        /// Maximum number of databases. 0 = no limit given by the licence.
        /// </summary>
        public static int GetMaxDatabases()
        {
            try
            {
                DatabaseLimits policy = GetDatabaseLimits();
                // No policy gives 1, so unlicensed or mode-less installs get one database; multi
                // mode without a positive licence value gives 0, the no-limit case.
                return policy == null ? 1 : policy.MaxDatabases;
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "License max-databases check failed.", "License.GetMaxDatabases", false);
                return 1;
            }
        }

        /// <summary>
        /// Reads only license.json, with no shadow fallback, resolution or trial creation. It
        /// returns 0 when the file is missing, invalid for this machine, expired or unreadable, and
        /// -1 when the licence sets no usable ceiling.
        /// </summary>
        public static int GetMaxClients()
        {
            try
            {
                string expectedMachineId = GetMachineId();
                LicenseRecord license = ReadPrimaryLicense();
                if (license == null) return 0;
                if (!IsSignatureValid(license) || !MachineMatches(license, expectedMachineId)) return 0;

                // Expiry is compared with the current clock only; no clock-tamper check runs here.
                if (license.ExpiresAt.HasValue && DateTime.UtcNow > license.ExpiresAt.Value)
                    return 0;

                // -1 = unlimited (no ceiling in the licence).
                if (!license.MaxClients.HasValue || license.MaxClients.Value < 0)
                    return -1;

                return license.MaxClients.Value;
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "License max-clients check failed.", "License.GetMaxClients", false);
                return 0;
            }
        }

        /// <summary>
        /// Reads the licence file without validating or changing anything.
        /// </summary>
        internal static LicenseInfo GetLicenseInfo()
        {
            // No signature or machine check: the returned values are whatever license.json holds,
            // and IsVendorSignedTrial reflects only the shape of Sig, not a verified signature.
            LicenseRecord license = ReadPrimaryLicense();
            if (license == null) return null;

            return new LicenseInfo
            {
                Type = license.Type,
                ExpiresAt = license.ExpiresAt,
                DbMode = license.DbMode,
                SingleDatabaseName = license.SingleDatabaseName,
                MaxDatabases = license.MaxDatabases,
                MaxClients = license.MaxClients,
                CustomerName = license.CustomerName,
                IsVendorSignedTrial = IsVendorSignedTrial(license)
            };
        }
        #endregion

        #region License resolution

        /// <summary>
        /// Picks the valid licence from the primary file or its shadow copies; starts a new
        /// trial only when no trial footprint exists on this machine.
        /// </summary>
        private static LicenseRecord ResolveLicense(string machineId)
        {
            // Either read may yield null; ReadPrimaryLicense logs and swallows parse errors, and
            // ReadShadowLicense has already picked the best of its two copies.
            LicenseRecord primary = ReadPrimaryLicense();
            LicenseRecord shadow = ReadShadowLicense();

            // Legacy records are upgraded in memory before the validity checks so they can pass
            // IsValidFor; null or non-legacy records are left untouched.
            RestoreLegacyTrial(primary, machineId);
            RestoreLegacyTrial(shadow, machineId);

            // Priority: OEM primary, OEM shadow, vendor trial primary, vendor trial shadow, local
            // trial primary merged with the shadow, then local trial shadow. A valid OEM shadow
            // therefore beats a trial in license.json.
            if (IsOemLicense(primary) && IsValidFor(primary, machineId))
            {
                WriteShadows(SerializeLicense(primary));
                return primary;
            }

            if (IsOemLicense(shadow) && IsValidFor(shadow, machineId))
            {
                // When the shadow wins, license.json is rebuilt from it; WriteAtomic also rewrites
                // both shadows so the three copies match again.
                WriteAtomic(shadow);
                return shadow;
            }

            if (IsVendorSignedTrial(primary) && IsValidFor(primary, machineId))
            {
                WriteShadows(SerializeLicense(primary));
                return primary;
            }

            if (IsVendorSignedTrial(shadow) && IsValidFor(shadow, machineId))
            {
                WriteAtomic(shadow);
                return shadow;
            }

            if (IsTrialLicense(primary) && IsValidFor(primary, machineId))
            {
                // Merging keeps the earliest issue date and expiry from either copy, so an older
                // license.json cannot extend a trial that the shadow shows as shorter.
                MergeTrialRecords(ref primary, shadow);
                ApplyTrialAnchor(primary, DateTime.UtcNow);

                // An expired local trial is still returned; the caller enforces expiry, but the
                // sentinel is recorded first so the state persists.
                if (primary.ExpiresAt.HasValue && DateTime.UtcNow > primary.ExpiresAt.Value)
                    WriteLastExpiredSentinel();

                WriteAtomic(primary);
                return primary;
            }

            if (IsTrialLicense(shadow) && IsValidFor(shadow, machineId))
            {
                ApplyTrialAnchor(shadow, DateTime.UtcNow);

                if (shadow.ExpiresAt.HasValue && DateTime.UtcNow > shadow.ExpiresAt.Value)
                    WriteLastExpiredSentinel();

                WriteAtomic(shadow);
                return shadow;
            }

            // No valid record but traces of earlier use, for example after license.json and a
            // shadow were deleted, counts as a reused trial rather than a first run.
            if (HasTrialFootprint())
            {
                WriteLastExpiredSentinel();
                ThrowLicenseException(LicenseFailureReason.TrialFootprint, Localization2.UiStrings.TrialFootprintMessage());
            }

            // First-time creation: start the trial clock NOW.
            DateTime now = DateTime.UtcNow;

            // A first trial needs its start recorded in the registry or the anchor file; if both
            // writes fail, no trial is created.
            if (!PersistTrialStart(now))
                ThrowLicenseException(LicenseFailureReason.TrialAnchorFailed, Localization2.UiStrings.TrialAnchorFailedMessage());

            // New records get an empty DbMode, so GetDatabaseLimits returns null for them and
            // GetMaxDatabases reports 1.
            LicenseRecord license = new LicenseRecord
            {
                Type = "TRIAL",
                MachineId = machineId,
                IssuedAt = now,
                ExpiresAt = now.AddDays(TrialCapDays),
                LastRun = now,
                DbMode = string.Empty,
                SingleDatabaseName = string.Empty
            };

            // Signed before writing because the HMAC covers Type, MachineId, the three dates and
            // the database fields.
            license.Sig = ComputeSignature(license);
            WriteAtomic(license);
            WriteLastRunShadow(now);

            return license;
        }

        /// <summary>
        /// Merges two locally signed trial records: keeps the newer record, the earliest issue
        /// date and the earliest expiry.
        /// </summary>
        private static void MergeTrialRecords(ref LicenseRecord target, LicenseRecord other)
        {
            // Only two local trials for the same machine are merged; any other pairing, including
            // a null shadow, leaves target unchanged and unsigned again.
            if (!IsTrialLicense(target) || !IsTrialLicense(other))
                return;

            if (IsVendorSignedTrial(target) || IsVendorSignedTrial(other))
                return;

            if (!string.Equals(target.MachineId, other.MachineId, StringComparison.OrdinalIgnoreCase))
                return;

            // The reference is swapped, so the changes below modify the other record's object, not
            // the one that was passed in.
            if (other.LastRun > target.LastRun)
                target = other;

            // Example: target issued day 2, LastRun day 7, expires day 17; other issued day 0,
            // expires day 15. The result keeps target's LastRun but takes day 0 and day 15.
            if (other.IssuedAt < target.IssuedAt)
                target.IssuedAt = other.IssuedAt;

            if (other.ExpiresAt.HasValue &&
                (!target.ExpiresAt.HasValue || other.ExpiresAt.Value < target.ExpiresAt.Value))
                target.ExpiresAt = other.ExpiresAt;

            // Re-signed even when nothing changed, so the returned record's signature always
            // matches its current fields.
            target.Sig = ComputeSignature(target);
        }

        #endregion

        #region File IO

        private static LicenseRecord ReadPrimaryLicense()
        {
            try
            {
                // EnsureLicenseFilePath creates the folder, so even this read can create the
                // folder.
                string primaryPath = EnsureLicenseFilePath();

                if (!File.Exists(primaryPath))
                    return null;

                return DeserializeLicense(File.ReadAllText(primaryPath, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                // This is the only call site that passes true, so primary parse failures are the
                // only failures sent to the error handler.
                LogLicenseException(ex, "Primary license parse failed; trying readable trial-state evidence.", "License.ReadLicense.Primary", true);
                return null;
            }
        }

        private static LicenseRecord ReadShadowLicense()
        {
            List<LicenseRecord> registryCandidates = new List<LicenseRecord>();

            // The registry copy is added before the file copy, so on a tie of kind the registry
            // copy wins the FirstOrDefault picks below.
            string registryByName = ReadRegistryValue(RegistryValueName);
            if (!string.IsNullOrWhiteSpace(registryByName))
            {
                LicenseRecord parsedByName = TryDeserializeRegistryLicense(registryByName);
                if (parsedByName != null)
                    registryCandidates.Add(parsedByName);
            }

            string localAppDataCopy = ReadLocalAppDataLicenseShadow();
            if (!string.IsNullOrWhiteSpace(localAppDataCopy))
            {
                LicenseRecord parsedLocal = TryDeserializeRegistryLicense(localAppDataCopy);
                if (parsedLocal != null)
                    registryCandidates.Add(parsedLocal);
            }

            if (registryCandidates.Count == 0)
                return null;

            // Selection order is any OEM record, then any vendor trial, then the local trial with
            // the latest LastRun; records of any other Type are dropped and may leave null.
            LicenseRecord oemCandidate = registryCandidates.FirstOrDefault(IsOemLicense);
            if (oemCandidate != null)
                return oemCandidate;

            LicenseRecord signedTrialCandidate = registryCandidates.FirstOrDefault(IsVendorSignedTrial);
            if (signedTrialCandidate != null)
                return signedTrialCandidate;

            return registryCandidates
                .Where(IsTrialLicense)
                .OrderByDescending(c => c.LastRun)
                .FirstOrDefault();
        }

        /// <summary>
        /// Used for both the registry text and the file text; bad JSON in either yields null
        /// instead of stopping the resolution.
        /// </summary>
        private static LicenseRecord TryDeserializeRegistryLicense(string json)
        {
            try
            {
                return DeserializeLicense(json);
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Registry license JSON parse failed.", "License.ReadLicense.RegistrySidecar", false);
                return null;
            }
        }

        /// <summary>
        /// Two stages: a typed deserialization into LicenseRecord, then a dictionary parser reading
        /// snake_case keys such as machine_id and issued_at when the first stage fails or finds
        /// neither Type nor MachineId.
        /// </summary>
        private static LicenseRecord DeserializeLicense(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            try
            {
                LicenseRecord strictLicense = serializer.Deserialize<LicenseRecord>(json);
                // A typed result with both Type and MachineId blank is treated as a miss, since
                // unmatched property names leave all fields at defaults.
                if (strictLicense != null && (
                    !string.IsNullOrWhiteSpace(strictLicense.Type) ||
                    !string.IsNullOrWhiteSpace(strictLicense.MachineId)))
                {
                    return NormalizeLicense(strictLicense);
                }
            }
            catch (Exception ex)
            {
                // Fall through to the tolerant dictionary parser below.
                LogLicenseException(ex, "Strict license deserialization failed; trying tolerant parser.", "License.DeserializeLicense.Strict", false);
            }

            // Invalid JSON throws from DeserializeObject here, and valid non-object JSON such as
            // an array is rejected with the FormatException below.
            Dictionary<string, object> values =
                serializer.DeserializeObject(json) as Dictionary<string, object>;

            if (values == null)
                throw new FormatException("License file is not a JSON object.");
            // issued_at and last_run are required, because ParseDateTime throws when they are
            // missing, while expires_at may be absent and becomes null.
            LicenseRecord loaded = new LicenseRecord
            {
                Type = ReadString(values, "type"),
                MachineId = ReadString(values, "machine_id"),
                Sig = ReadString(values, "sig"),
                IssuedAt = ParseDateTime(ReadValue(values, "issued_at")),
                LastRun = ParseDateTime(ReadValue(values, "last_run")),
                ExpiresAt = ParseNullableDateTime(ReadValue(values, "expires_at")),
                DbMode = ReadString(values, "db_mode") ?? string.Empty,
                SingleDatabaseName = ReadString(values, "single_database_name") ?? string.Empty,
                CustomerName = ReadString(values, "customer") ?? string.Empty
            };

            object maxDatabasesValue = ReadValue(values, "max_databases");
            if (maxDatabasesValue != null)
            {
                int parsedMax;
                // Example: "3" or 3 gives 3; "0", "-2" or "x" leave MaxDatabases at 0, which the
                // canonical strings omit and GetDatabaseLimits reads as no limit.
                if (int.TryParse(Convert.ToString(maxDatabasesValue), out parsedMax)
                    && parsedMax > 0)
                {
                    loaded.MaxDatabases = parsedMax;
                }
            }

            object maxClientsValue = ReadValue(values, "max_clients");
            if (maxClientsValue != null)
            {
                int parsedMaxClients;
                // -1 is kept as an explicit unlimited value; -5 or text is ignored and leaves
                // MaxClients null, which GetMaxClients also reads as unlimited.
                if (int.TryParse(Convert.ToString(maxClientsValue), out parsedMaxClients)
                    && parsedMaxClients >= -1)
                {
                    loaded.MaxClients = parsedMaxClients;
                }
            }

            return NormalizeLicense(loaded);
        }

        /// <summary>
        /// Both parser paths end here, so signature checks see the same trimmed strings and UTC
        /// dates however the record was read.
        /// </summary>
        private static LicenseRecord NormalizeLicense(LicenseRecord license)
        {
            if (license == null) return null;

            // Trim text fields and guarantee Utc DateTimeKind regardless of the parser used.
            license.Type = (license.Type ?? string.Empty).Trim();
            license.MachineId = (license.MachineId ?? string.Empty).Trim();
            license.Sig = (license.Sig ?? string.Empty).Trim();
            license.DbMode = (license.DbMode ?? string.Empty).Trim();
            license.SingleDatabaseName = (license.SingleDatabaseName ?? string.Empty).Trim();
            license.CustomerName = (license.CustomerName ?? string.Empty).Trim();

            // ToUniversalTime treats an Unspecified kind as local time, so an Unspecified date is
            // shifted by the local offset; the Unix milliseconds in the signed string depend on
            // this.
            if (license.IssuedAt.Kind != DateTimeKind.Utc)
                license.IssuedAt = license.IssuedAt.ToUniversalTime();

            if (license.LastRun.Kind != DateTimeKind.Utc)
                license.LastRun = license.LastRun.ToUniversalTime();

            if (license.ExpiresAt.HasValue && license.ExpiresAt.Value.Kind != DateTimeKind.Utc)
                license.ExpiresAt = license.ExpiresAt.Value.ToUniversalTime();

            return license;
        }

        /// <summary>
        /// A null dictionary and a missing key both give null, which callers treat as an absent
        /// field.
        /// </summary>
        private static object ReadValue(Dictionary<string, object> values, string key)
        {
            object value;

            if (values == null || !values.TryGetValue(key, out value))
                return null;

            return value;
        }

        private static string ReadString(Dictionary<string, object> values, string key)
        {
            object value = ReadValue(values, key);

            if (value == null)
                return null;

            // Non-string JSON values are converted with ToString, so a numeric type field would
            // become its digits.
            return value.ToString();
        }

        /// <summary>
        /// Missing or blank values throw, which makes the whole parse fail for required dates.
        /// </summary>
        private static DateTime ParseDateTime(object value)
        {
            DateTime? parsed = ParseNullableDateTime(value);

            if (!parsed.HasValue)
                throw new FormatException("Missing date value.");

            return parsed.Value;
        }

        /// <summary>
        /// Formats are tried in order: DateTime objects, the "/Date(ms)/" form, a bare integer,
        /// then text parsed with the invariant culture and finally with the current culture.
        /// </summary>
        private static DateTime? ParseNullableDateTime(object value)
        {
            if (value == null)
                return null;

            if (value is DateTime)
                return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);

            string text = value.ToString();

            if (string.IsNullOrWhiteSpace(text))
                return null;

            text = text.Trim();
            // Unescapes the JSON "\/" sequence so that "\/Date(1000)\/" matches the "/Date(" check
            // below.
            text = text.Replace("\\/", "/");

            long dotNetTicks;

            if (text.StartsWith("/Date(", StringComparison.OrdinalIgnoreCase) &&
                text.EndsWith(")/", StringComparison.Ordinal))
            {
                // Strips the six-character "/Date(" and two-character ")/". Example:
                // "/Date(1000+0200)/" gives "1000+0200", the digit filter keeps "1000", and the
                // result is one second after the Unix epoch; the offset suffix is ignored.
                string rawMilliseconds = text.Substring(6, text.Length - 8);

                string numberPart =
                    new string(rawMilliseconds.TakeWhile(ch => char.IsDigit(ch) || ch == '-').ToArray());

                long milliseconds;

                if (long.TryParse(numberPart, out milliseconds))
                {
                    return DateTimeOffset
                        .FromUnixTimeMilliseconds(milliseconds)
                        .UtcDateTime;
                }
            }

            if (long.TryParse(text, out dotNetTicks))
            {
                // The threshold is the tick count of the Unix epoch. Larger integers are read as
                // .NET ticks and smaller ones as Unix milliseconds, so "5000" means five seconds
                // after the epoch.
                if (dotNetTicks > 621355968000000000L)
                    return new DateTime(dotNetTicks, DateTimeKind.Utc);

                return DateTimeOffset
                    .FromUnixTimeMilliseconds(dotNetTicks)
                    .UtcDateTime;
            }

            DateTime utc;

            // AssumeUniversal means text without an offset is read as UTC; with an offset it is
            // converted to UTC.
            if (DateTime.TryParse(
                    text,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out utc))
            {
                return utc.ToUniversalTime();
            }

            DateTime local;

            if (DateTime.TryParse(
                    text,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out local))
            {
                return local.ToUniversalTime();
            }

            // Reached only when every format fails; the text is included in the message.
            throw new FormatException("Invalid date value: " + text);
        }

        /// <summary>
        /// Used by every read and write of license.json, so the ProgramData folder is created on
        /// demand.
        /// </summary>
        private static string EnsureLicenseFilePath()
        {
            string dir = CommonDataFolder();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, LicenseFileName);
        }

        /// <summary>
        /// The directory is created on each call, which also happens during read-only probes such
        /// as HasTrialFootprint.
        /// </summary>
        private static string GetLocalTrialMarkerFilePath()
        {
            string appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductFolder);

            Directory.CreateDirectory(appData);

            return Path.Combine(appData, LocalTrialMarkerFileName);
        }

        private static void WriteAtomic(LicenseRecord license)
        {
            // One JSON string feeds the primary file and both shadows, so the three copies are
            // byte-identical after a successful call.
            string json = SerializeLicense(license);
            WriteFileAtomic(EnsureLicenseFilePath(), json);
            WriteShadows(json);
        }

        private static void WriteFileAtomic(string path, string payload)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // A fresh Guid in the temp name keeps concurrent writers from sharing a temp file; the
            // format string comes from Localization2.UiStrings.
            string temp = path + ".new" + Guid.NewGuid().ToString(Localization2.UiStrings.TempNameGuidFormat());
            string backup = path + ".bak";

            try
            {
                // UTF-8 without a byte-order mark.
                File.WriteAllText(
                    temp,
                    payload,
                    new UTF8Encoding(false));

                using (FileStream fs = new FileStream(
                    temp,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    // Flush(true) forces the temp content to disk before it replaces the live
                    // file, so a crash does not leave a replaced but empty license.json.
                    fs.Flush(true);
                }

                if (File.Exists(path))
                {
                    // Replace swaps the temp file in and keeps the previous license.json as .bak;
                    // true ignores metadata merge errors.
                    File.Replace(
                        temp,
                        path,
                        backup,
                        true);
                }
                else
                {
                    // On a first write there is nothing to replace, so a plain move is used.
                    File.Move(temp, path);
                }
            }
            finally
            {
                // Removes the temp file if the write, replace or move failed; the exception still
                // propagates to the caller.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }

        private static string SerializeLicense(LicenseRecord license)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // JavaScriptSerializer writes the property names as declared and dates in its
            // "/Date(ms)/" form, which DeserializeLicense reads back.
            return serializer.Serialize(license);
        }

        private static void WriteShadows(string json)
        {
            // Both shadow writes catch their own exceptions, so a failing registry or local file
            // write does not stop the primary write or the other shadow.
            WriteRegistryShadow(json);
            WriteLocalAppDataLicenseShadow(json);
        }

        #endregion

        #region Registry

        private static void WriteRegistryShadow(string json)
        {
            try
            {
                // CreateSubKey opens the key or creates it under the current user, so shadows are
                // per Windows user.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key != null)
                        key.SetValue(RegistryValueName, json, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Registry shadow write failed.", "License.WriteRegistryValue", false);
            }
        }

        private static string ReadRegistryValue(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    // Missing keys, missing values and non-string values all give null.
                    return key != null ? key.GetValue(valueName) as string : null;
                }
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Registry shadow read failed.", "License.ReadRegistryValue", false);

                return null;
            }
        }

        private static void WriteLocalAppDataLicenseShadow(string fileValue)
        {
            try
            {
                // Reuses the hidden-file writer, so the shadow copy is hidden like the anchor.
                WriteLocalTrialAnchorFile(GetLocalTrialMarkerFilePath(), fileValue);
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Local trial shadow write failed.", "License.WriteLocalAppDataLicenseShadow", false);
            }
        }

        private static string ReadLocalAppDataLicenseShadow()
        {
            try
            {
                string path = GetLocalTrialMarkerFilePath();

                if (!File.Exists(path))
                    return null;

                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Local trial shadow read failed.", "License.ReadLocalAppDataLicenseShadow", false);
                return null;
            }
        }

        /// <summary>
        /// Records the trial start, never moving an earlier recorded start forward.
        /// </summary>
        private static bool PersistTrialStart(DateTime nowUtc)
        {
            // The earlier of the registry and anchor starts, or null when neither has a readable
            // value.
            DateTime? prev = ReadTrialStart();

            // Example: recorded start day 0, now day 4 gives day 0; recorded start day 6 (clock
            // set back), now day 4 gives day 4. The stored start only moves earlier.
            DateTime floor =
                prev.HasValue && prev.Value < nowUtc
                    ? prev.Value
                    : nowUtc;

            bool okValue =
                WriteRegistryLong(
                    RegistryTrialStartedName,
                    floor);

            // The anchor file stores both values, so the current last run is read and written back
            // alongside the new start.
            bool okAnchor =
                WriteLocalTrialAnchor(
                    floor,
                    ReadLastRun());

            // Success if either store took the value; the other may still hold an older or missing
            // start.
            return okValue || okAnchor;
        }

        private static bool WriteRegistryLong(string valueName, DateTime value)
        {
            try
            {
                using (RegistryKey key =
                    Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key == null) return false;
                    // Stored as a decimal string of ticks rather than a QWORD, matching what
                    // ParseLocalTrialTicks reads.
                    key.SetValue(valueName, value.Ticks.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Registry long write failed: " + valueName, "License.WriteRegistryLong", false);
                return false;
            }
        }

        private static void WriteLastExpiredSentinel()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    // The value written is only a timestamp; readers look at whether it is
                    // present, not at what it holds.
                    if (key != null)
                        key.SetValue(
                            RegistryTrialExpiredName,
                            DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
                            RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Last-expired sentinel write failed.", "License.WriteLastExpiredSentinel", false);
            }
        }

        private static void DeleteLastExpiredSentinel()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key != null)
                        key.DeleteValue(RegistryTrialExpiredName, false);
                }
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Last-expired sentinel delete failed.", "License.DeleteLastExpiredSentinel", false);
            }
        }

        /// <summary>
        /// True when any registry value or local file shows that a trial was already used here.
        /// </summary>
        private static bool HasTrialFootprint()
        {
            // Any of the four registry values or either per-user file counts as evidence,
            // including the licence shadow of an OEM install.
            if (!string.IsNullOrWhiteSpace(ReadRegistryValue(RegistryTrialStartedName)))
                return true;

            if (!string.IsNullOrWhiteSpace(ReadRegistryValue(RegistryTrialExpiredName)))
                return true;

            if (!string.IsNullOrWhiteSpace(ReadRegistryValue(RegistryValueName)))
                return true;

            if (!string.IsNullOrWhiteSpace(ReadRegistryValue(RegistryLastRunName)))
                return true;

            try
            {
                if (File.Exists(GetLocalTrialMarkerFilePath()))
                    return true;

                if (File.Exists(GetLocalTrialAnchorFilePath()))
                    return true;
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "License state evidence file probe failed.", "License.HasAnyLicenseStateEvidence", false);
            }

            return false;
        }

        private static bool HasLastExpiredSentinel()
        {
            return !string.IsNullOrWhiteSpace(ReadRegistryValue(RegistryTrialExpiredName));
        }

        #endregion

        #region Local Trial Anchor

        private static string GetLocalTrialAnchorFilePath()
        {
            string appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductFolder);

            Directory.CreateDirectory(appData);

            return Path.Combine(appData, LocalTrialAnchorFileName);
        }

        private static string ComputeTrialAnchorSignature(string data)
        {
            // The HMAC key joins the anchor tag and this machine's id, so an anchor file copied
            // from another machine fails verification and is ignored.
            string payload = AnchorTag + "|" + GetMachineId();

            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(payload)))
            {
                byte[] bytes = hmac.ComputeHash(
                    Encoding.UTF8.GetBytes(data ?? string.Empty));

                return Convert.ToBase64String(bytes);
            }
        }

        private static TrialRecord ReadLocalTrialAnchor()
        {
            try
            {
                string path = GetLocalTrialAnchorFilePath();
                if (!File.Exists(path))
                    return null;

                // Expected layout: tag|startTicks|lastRunTicks|signature. Base64 never contains
                // '|', so exactly four fields are expected.
                string[] parts = (File.ReadAllText(path, Encoding.UTF8) ?? string.Empty).Trim().Split('|');

                if (parts.Length != 4 || !string.Equals(parts[0], AnchorTag, StringComparison.Ordinal))
                    return null;

                // The signed payload is rebuilt from the stored fields exactly as
                // WriteLocalTrialAnchor built it.
                string payload =
                    parts[0] + ClaimFieldSeparator +
                    parts[1] + ClaimFieldSeparator +
                    parts[2];

                // A tampered or foreign anchor is treated as absent rather than as an error.
                if (!ConstantTimeEqualsString(parts[3], ComputeTrialAnchorSignature(payload)))
                    return null;

                return new TrialRecord
                {
                    TrialStartUtc = ParseLocalTrialTicks(parts[1]),
                    LastRunUtc = ParseLocalTrialTicks(parts[2])
                };
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Local trial anchor read failed.", "License.ReadLocalTrialAnchor", false);
                return null;
            }
        }

        private static bool WriteLocalTrialAnchor(DateTime? trialStartedUtc, DateTime? lastRunUtc)
        {
            try
            {
                // Missing values are written as 0 ticks, which ParseLocalTrialTicks reads back as
                // null.
                long startTicks = trialStartedUtc.HasValue ? trialStartedUtc.Value.Ticks : 0L;
                long lastRunTicks = lastRunUtc.HasValue ? lastRunUtc.Value.Ticks : 0L;

                string payloadText =
                    AnchorTag + ClaimFieldSeparator +
                    startTicks.ToString(CultureInfo.InvariantCulture) + ClaimFieldSeparator +
                    lastRunTicks.ToString(CultureInfo.InvariantCulture);

                string full =
                    payloadText + ClaimFieldSeparator +
                    ComputeTrialAnchorSignature(payloadText);

                WriteLocalTrialAnchorFile(GetLocalTrialAnchorFilePath(), full);
                return true;
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Local trial anchor write failed.", "License.WriteLocalTrialAnchor", false);
                return false;
            }
        }

        /// <summary>
        /// Writes a hidden file, clearing the Hidden attribute first so the existing file can be overwritten.
        /// </summary>
        private static void WriteLocalTrialAnchorFile(string path, string value)
        {
            if (File.Exists(path))
            {
                try
                {
                    File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
                }
                catch (Exception ex)
                {
                    LogLicenseException(ex, "Local trial anchor attribute clear failed.", "License.WriteLocalTrialAnchorFile.ClearAttributes", false);
                }
            }

            // Write failures are not caught here; the callers catch and log them.
            File.WriteAllText(path, value, Encoding.UTF8);

            try
            {
                // Re-hides the file after writing; a failure only leaves the file visible.
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "Local trial anchor attribute set failed.", "License.WriteLocalTrialAnchorFile.SetAttributes", false);
            }
        }

        private static DateTime? ParseLocalTrialTicks(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            long parsedTicks;

            if (!long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedTicks))
                return null;

            // Non-positive values are rejected so the 0 written for a missing value reads back as
            // null; the upper bound keeps the DateTime constructor in range.
            if (parsedTicks <= 0L || parsedTicks > DateTime.MaxValue.Ticks)
                return null;

            try
            {
                return new DateTime(parsedTicks, DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "DateTime conversion failed.", "License.ParseLocalTrialTicks", false);
                return null;
            }
        }

        /// <summary>
        /// Earliest trial start recorded in the registry or the anchor file.
        /// </summary>
        private static DateTime? ReadTrialStart()
        {
            // Each call reads and verifies the anchor file anew; a missing or invalid anchor
            // simply leaves the registry value.
            DateTime? registryStart = ParseLocalTrialTicks(ReadRegistryValue(RegistryTrialStartedName));
            TrialRecord anchor = ReadLocalTrialAnchor();
            DateTime? anchorStart = anchor != null ? anchor.TrialStartUtc : null;

            if (registryStart.HasValue && anchorStart.HasValue)
                return registryStart.Value <= anchorStart.Value ? registryStart : anchorStart;

            return registryStart ?? anchorStart;
        }

        /// <summary>
        /// Latest run recorded in the registry or the anchor file.
        /// </summary>
        private static DateTime? ReadLastRun()
        {
            DateTime? registryLastRun = ParseLocalTrialTicks(ReadRegistryValue(RegistryLastRunName));
            TrialRecord anchor = ReadLocalTrialAnchor();
            DateTime? anchorLastRun = anchor != null ? anchor.LastRunUtc : null;

            if (registryLastRun.HasValue && anchorLastRun.HasValue)
                return registryLastRun.Value >= anchorLastRun.Value ? registryLastRun : anchorLastRun;

            return registryLastRun ?? anchorLastRun;
        }

        /// <summary>
        /// Records the last run, never moving it backward.
        /// </summary>
        private static void WriteLastRunShadow(DateTime nowUtc)
        {
            DateTime? previous = ReadLastRun();
            // Example: recorded last run day 9, now day 8 keeps day 9; now day 10 writes day 10.
            // The stored value never moves backward.
            DateTime lastRun = previous.HasValue && previous.Value > nowUtc ? previous.Value : nowUtc;

            WriteRegistryLong(RegistryLastRunName, lastRun);
            // The anchor is rewritten with the current earliest start so the start is not lost
            // when only the last run changes.
            WriteLocalTrialAnchor(ReadTrialStart(), lastRun);
        }

        /// <summary>
        /// Fails when the clock is more than the tolerance behind the last observed run.
        /// </summary>
        private static void CheckClockTamper(LicenseRecord license, DateTime nowUtc)
        {
            // The later of the record's LastRun and the stored last run is used, so editing either
            // alone does not lower the reference point.
            DateTime lastSeen = license == null ? default(DateTime) : license.LastRun;

            DateTime? recorded = ReadLastRun();
            if (recorded.HasValue && recorded.Value > lastSeen)
                lastSeen = recorded.Value;

            // With no reference point at all, for example on a first run, there is nothing to
            // compare against.
            if (lastSeen == default(DateTime))
                return;

            // Example: last seen day 10 at 12:00; now day 10 at 01:00 is 11 hours back and passes,
            // while day 9 at 23:00 is 13 hours back and throws ClockTampered.
            if (nowUtc < lastSeen.AddHours(-ClockSkewToleranceHours))
                ThrowLicenseException(LicenseFailureReason.ClockTampered, Localization2.UiStrings.ClockTamperedMessage());
        }

        private static DateTime ComputeTrialEnd(LicenseRecord license, DateTime trialStartUtc, DateTime issuedAtUtc)
        {
            // The earliest of three candidates wins. Example: start day 0, issued day 2, stored
            // expiry day 20 gives day 15; a stored expiry of day 10 gives day 10.
            DateTime end = trialStartUtc.AddDays(TrialCapDays);
            DateTime issuedEnd = issuedAtUtc.AddDays(TrialCapDays);

            if (issuedEnd < end)
                end = issuedEnd;

            if (license.ExpiresAt.HasValue && license.ExpiresAt.Value < end)
                end = license.ExpiresAt.Value;

            return end;
        }

        /// <summary>
        /// Caps the expiry of a locally signed trial at the recorded trial start plus the trial length.
        /// </summary>
        private static void ApplyTrialAnchor(LicenseRecord license, DateTime nowUtc)
        {
            // Vendor-signed trials keep their signed expiry; re-signing them would replace the RSA
            // signature with a local one.
            if (!IsTrialLicense(license) || IsVendorSignedTrial(license))
                return;

            // An IssuedAt more than a day in the future is replaced by now, so a forward-dated
            // record cannot push the trial end out.
            DateTime issuedAt = license.IssuedAt > nowUtc.AddDays(1) ? nowUtc : license.IssuedAt;

            DateTime? recordedStart = ReadTrialStart();
            DateTime trialStart = recordedStart.HasValue ? recordedStart.Value : issuedAt;

            // A recorded start more than a day ahead is ignored in favour of the issue date.
            if (trialStart > nowUtc.AddDays(1))
                trialStart = issuedAt;

            // Example: recorded start day 3, issued day 1 gives a start of day 1, which
            // PersistTrialStart then records because it is earlier.
            if (issuedAt < trialStart)
                trialStart = issuedAt;

            PersistTrialStart(trialStart);

            DateTime trialEnd = ComputeTrialEnd(license, trialStart, issuedAt);

            // The expiry is only filled in or shortened, never extended, and the record is
            // re-signed because ExpiresAt is part of the signed string.
            if (!license.ExpiresAt.HasValue || license.ExpiresAt.Value > trialEnd)
            {
                license.ExpiresAt = trialEnd;
                license.Sig = ComputeSignature(license);
            }
        }

        /// <summary>
        /// Re-signs a legacy (LOCAL_TRIAL) trial with an expiry derived from the recorded trial start.
        /// </summary>
        private static bool RestoreLegacyTrial(LicenseRecord license, string machineId)
        {
            // Only TRIAL records whose Sig is exactly LOCAL_TRIAL for this machine are considered;
            // anything else returns false unchanged.
            if (!IsTrialLicense(license) || !IsLegacyTrialSignature(license))
                return false;

            if (!MachineMatches(license, machineId))
                return false;

            DateTime? recordedStart = ReadTrialStart();
            // Without a recorded start the legacy record is left with its marker, which
            // IsSignatureValid rejects.
            if (!recordedStart.HasValue)
                return false;

            DateTime nowUtc = DateTime.UtcNow;
            DateTime issuedAt = license.IssuedAt > nowUtc.AddDays(1) ? nowUtc : license.IssuedAt;
            // Same future-date guards as ApplyTrialAnchor, with the earlier of the issue date and
            // the recorded start chosen as the trial start.
            DateTime trialStart = recordedStart.Value > nowUtc.AddDays(1) ? issuedAt : recordedStart.Value;

            if (issuedAt < trialStart)
                trialStart = issuedAt;

            DateTime trialEnd = ComputeTrialEnd(license, trialStart, issuedAt);

            // An already-expired legacy trial is not upgraded; the sentinel makes later validation
            // fail with Expired.
            if (nowUtc > trialEnd)
            {
                WriteLastExpiredSentinel();
                return false;
            }

            license.ExpiresAt = trialEnd;
            // The HMAC signature replaces the marker, so the record then passes IsSignatureValid
            // as a local trial.
            license.Sig = ComputeSignature(license);
            return true;
        }

        #endregion

        #region Signatures

        private static bool IsValidFor(LicenseRecord license, string machineId)
        {
            return license != null && IsSignatureValid(license) && MachineMatches(license, machineId);
        }

        private static bool MachineMatches(LicenseRecord license, string machineId)
        {
            // A null licence is compared as an empty id; both sides are trimmed and compared
            // without regard to case.
            return string.Equals(
                ((license != null ? license.MachineId : null) ?? string.Empty).Trim(),
                (machineId ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOemLicense(LicenseRecord license)
        {
            // The OEM type string is supplied by Localization2.UiStrings and matched without
            // regard to case.
            return license != null &&
                   string.Equals(license.Type, Localization2.UiStrings.OemLicenseType(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTrialLicense(LicenseRecord license)
        {
            return license != null &&
                   string.Equals(license.Type, "TRIAL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A TRIAL whose signature is neither the legacy marker nor a local HMAC signature.
        /// </summary>
        private static bool IsVendorSignedTrial(LicenseRecord license)
        {
            // Classification looks only at the shape of Sig and does not verify it;
            // IsSignatureValid does that.
            if (!IsTrialLicense(license) || string.IsNullOrWhiteSpace(license.Sig))
                return false;

            if (IsLegacyTrialSignature(license))
                return false;

            // The prefix test ignores case, so a Sig starting with the prefix in any casing is
            // treated as a local signature.
            if (license.Sig.StartsWith(LocalTrialSigPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        private static bool IsLegacyTrialSignature(LicenseRecord license)
        {
            // Exact, case-sensitive match on the marker.
            return license != null && string.Equals(license.Sig, LegacyTrialSig, StringComparison.Ordinal);
        }

        private static string CanonicalPayload(LicenseRecord l, bool includeMaxClients = true)
        {
            // Example: Type TRIAL, MachineId M1, IssuedAt 1000 ms, no expiry, LastRun 2000 ms,
            // single, db1, MaxDatabases 3, MaxClients 5 gives
            // "TRIAL|M1|1000|0|2000|single|db1|MAXDB=3|MAXCLIENTS=5". CustomerName is not signed.
            string canonical = string.Format(
                "{0}|{1}|{2}|{3}|{4}",
                l.Type,
                l.MachineId,
                ToUnixMilliseconds(l.IssuedAt),
                ToUnixMilliseconds(l.ExpiresAt),
                ToUnixMilliseconds(l.LastRun)) +
                ClaimFieldSeparator + l.DbMode +
                ClaimFieldSeparator + l.SingleDatabaseName +
                (l.MaxDatabases > 0 ? string.Format("|MAXDB={0}", l.MaxDatabases) : string.Empty);

            // A null or negative MaxClients is left out, so -1 (unlimited) is not covered by the
            // signature.
            if (includeMaxClients && l.MaxClients.HasValue && l.MaxClients.Value >= 0)
                canonical += string.Format("|MAXCLIENTS={0}", l.MaxClients.Value);

            return canonical;
        }

        private static long ToUnixMilliseconds(DateTime? value)
        {
            // A missing expiry is written as 0, so a record gaining or losing ExpiresAt changes
            // its signature.
            if (!value.HasValue)
                return 0;

            DateTime utcValue = value.Value.ToUniversalTime();
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The cast truncates sub-millisecond ticks, so dates differing by less than a
            // millisecond sign identically.
            return (long)(utcValue - epoch).TotalMilliseconds;
        }

        private static bool IsSignatureValid(LicenseRecord license)
        {
            try
            {
                if (license == null || string.IsNullOrWhiteSpace(license.Sig))
                    return false;

                // Locally signed trial: HMAC check; the legacy marker alone is never valid.
                if (IsTrialLicense(license) && !IsVendorSignedTrial(license))
                {
                    // A record still holding the LOCAL_TRIAL marker is rejected until
                    // RestoreLegacyTrial re-signs it.
                    if (IsLegacyTrialSignature(license)) return false;
                    string expected = ComputeSignature(license);
                    // The expected value includes the LOCAL_TRIAL_V2 prefix, so Sig must match it
                    // including the prefix.
                    return ConstantTimeEqualsString(license.Sig, expected);
                }

                // A Sig that is not Base64 throws here and is caught below, giving false.
                byte[] sigBytes = Convert.FromBase64String(license.Sig);

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being stored in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);

                    string canonical = CanonicalPayload(license, true);
                    byte[] canonicalBytes = Encoding.UTF8.GetBytes(canonical);

                    // VerifyData needs the hash algorithm; the OID form selects SHA-256 with
                    // PKCS#1 v1.5 padding.
                    object sha256Oid = CryptoConfig.MapNameToOID("SHA256");

                    if (rsa.VerifyData(canonicalBytes, sha256Oid, sigBytes))
                        return true;

                    // Licences signed before MaxClients was part of the signed string.
                    if (license.MaxClients.HasValue)
                    {
                        string legacyCanonical = CanonicalPayload(license, false);

                        if (rsa.VerifyData(
                            Encoding.UTF8.GetBytes(legacyCanonical),
                            sha256Oid,
                            sigBytes))
                            return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, "License signature verification failed.", "License.IsSignatureValid", false);
                return false;
            }
        }

        /// <summary>
        /// Local trial signature: HMAC-SHA256 over the canonical string, keyed per machine.
        /// </summary>
        private static string ComputeSignature(LicenseRecord license)
        {
            string canonical = CreateShortIssueCanonical(license);
            // The key prefix comes from Localization2.UiStrings and is joined with the record's
            // own MachineId, so a record for another machine yields a different signature.
            string key = Localization2.UiStrings.LocalTrialKeyPrefix() + license.MachineId;

            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                byte[] hash = h.ComputeHash(
                    Encoding.UTF8.GetBytes(canonical));

                // The prefix makes IsVendorSignedTrial classify the result as a local signature.
                return LocalTrialSigPrefix + Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Same fields as CanonicalPayload without MAXCLIENTS, so MaxClients on a local trial is
        /// not signed.
        /// </summary>
        private static string CreateShortIssueCanonical(LicenseRecord l)
        {
            return string.Format(
                "{0}|{1}|{2}|{3}|{4}",
                l.Type,
                l.MachineId,
                ToUnixMilliseconds(l.IssuedAt),
                ToUnixMilliseconds(l.ExpiresAt),
                ToUnixMilliseconds(l.LastRun)) +
                ClaimFieldSeparator + l.DbMode +
                ClaimFieldSeparator + l.SingleDatabaseName +
                (l.MaxDatabases > 0 ? string.Format("|MAXDB={0}", l.MaxDatabases) : string.Empty);
        }

        private static bool ConstantTimeEqualsString(string left, string right)
        {
            if (left == null || right == null)
                return false;

            byte[] leftBytes = Encoding.UTF8.GetBytes(left);
            byte[] rightBytes = Encoding.UTF8.GetBytes(right);

            // A length mismatch is folded into diff and the loop still runs over the longer input.
            // Example: "ab" against "abc" gives 2 ^ 3 = 1, so the result is false.
            int diff = leftBytes.Length ^ rightBytes.Length;
            int length = Math.Max(leftBytes.Length, rightBytes.Length);

            for (int i = 0; i < length; i++)
            {
                byte l = i < leftBytes.Length ? leftBytes[i] : (byte)0;
                byte r = i < rightBytes.Length ? rightBytes[i] : (byte)0;
                diff |= l ^ r;
            }

            return diff == 0;
        }

        /// <summary>
        /// Always throws; callers still place code after it because the compiler does not know it
        /// never returns.
        /// </summary>
        private static void ThrowLicenseException(LicenseFailureReason reason, string message)
        {
            throw new AccessDeniedException(reason, message);
        }

        #endregion

        #region Machine Id

        private static string GetMachineId()
        {
            if (!string.IsNullOrEmpty(_cachedMachineId))
                return _cachedMachineId;

            // Four WMI lookups whose class and property names come from Localization2.UiStrings;
            // the second reuses property A. A failed or empty lookup contributes an empty string.
            string first = QueryWmiValue(Localization2.UiStrings.MachineIdClassA(), Localization2.UiStrings.MachineIdPropertyA());
            string second = QueryWmiValue(Localization2.UiStrings.MachineIdClassB(), Localization2.UiStrings.MachineIdPropertyA());
            string third = QueryWmiValue(Localization2.UiStrings.MachineIdClassC(), Localization2.UiStrings.MachineIdPropertyC());
            string fourth = QueryWmiValue(Localization2.UiStrings.MachineIdClassD(), Localization2.UiStrings.MachineIdPropertyD());

            string raw = first + ClaimFieldSeparator + second + ClaimFieldSeparator + third + ClaimFieldSeparator + fourth;

            // Example: all four lookups empty gives "|||", which is blank once the separators are
            // removed, so the machine name and domain are hashed instead.
            if (string.IsNullOrWhiteSpace(raw.Replace(ClaimFieldSeparator, string.Empty)))
                raw = Environment.MachineName + ClaimFieldSeparator + Environment.UserDomainName;

            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte hash is rendered by BitConverter as hex pairs, and the marker string
                // from UiStrings is removed from that text before caching.
                _cachedMachineId = BitConverter
                    .ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                    .Replace(Localization2.UiStrings.EmptyMarker(), string.Empty);

                return _cachedMachineId;
            }
        }

        /// <summary>
        /// Same value as GetMachineId but null instead of an exception, for callers that must not
        /// fail.
        /// </summary>
        internal static string GetMachineIdSafe()
        {
            try
            {
                return GetMachineId();
            }
            catch (Exception ex)
            {
                LogLicenseException(ex, Localization2.UiStrings.MachineIdFailedMessage(), Localization2.UiStrings.MachineIdLogSource(), false);
                return null;
            }
        }

        private static string QueryWmiValue(string className, string propertyName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    Localization2.UiStrings.WmiQueryPrefix() + propertyName + Localization2.UiStrings.WmiQueryFromPart() + className))
                {
                    // Only the first returned object is read; a null property value becomes an
                    // empty string.
                    foreach (ManagementObject item in searcher.Get())
                    {
                        object value = item[propertyName];
                        return ((value != null ? value.ToString() : null) ?? string.Empty).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                LogLicenseException(
                    ex,
                    Localization2.UiStrings.WmiQueryFailedMessage() + className + Localization2.UiStrings.WmiQueryFailedSeparator() + propertyName,
                    Localization2.UiStrings.WmiQueryLogSource(),
                    false);
            }

            // Reached when the query fails or returns nothing.
            return string.Empty;
        }

        #endregion

        #region Logging

        /// <summary>
        /// log defaults to false and returns immediately, so only callers passing true reach the
        /// error handler, and an exception from the handler itself is swallowed.
        /// </summary>
        private static void LogLicenseException(Exception ex, string message, string source, bool log = false)
        {
            if (!log)
                return;

            try
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Security,
                    message,
                    null,
                    Localization2.UiStrings.LicenseLogModule(),
                    source,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// Decoded contents of a verified anchor file; either value is null when stored as 0 or
        /// unreadable.
        /// </summary>
        private class TrialRecord
        {
            public DateTime? TrialStartUtc { get; set; }
            public DateTime? LastRunUtc { get; set; }
        }

        /// <summary>
        /// Property names double as the JSON names written by SerializeLicense. MaxDatabases 0
        /// means no limit, and a null MaxClients reads as unlimited in GetMaxClients.
        /// </summary>
        private class LicenseRecord
        {
            public string Type { get; set; }
            public string MachineId { get; set; }
            public DateTime IssuedAt { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public DateTime LastRun { get; set; }
            public string Sig { get; set; }
            public int MaxDatabases { get; set; }
            public int? MaxClients { get; set; }
            public string DbMode { get; set; } = string.Empty;
            public string SingleDatabaseName { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Policy returned by GetDatabaseLimits; MaxDatabases 0 in multi mode means the licence
        /// sets no limit.
        /// </summary>
        public class DatabaseLimits
        {
            public bool AllowMulti { get; set; }
            public string SingleDbName { get; set; }
            public int MaxDatabases { get; set; }
        }

        /// <summary>
        /// Unverified copy of the stored licence fields for display; it is built without signature
        /// or machine checks.
        /// </summary>
        internal sealed class LicenseInfo
        {
            public string Type { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public string DbMode { get; set; }
            public string SingleDatabaseName { get; set; }
            public int MaxDatabases { get; set; }
            public int? MaxClients { get; set; }
            public string CustomerName { get; set; }
            public bool IsVendorSignedTrial { get; set; }
        }

        #endregion
    }
}
