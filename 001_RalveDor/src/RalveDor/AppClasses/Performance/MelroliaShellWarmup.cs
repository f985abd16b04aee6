/*
 * Runs a fixed sequence of cache-priming reads on a thread-pool task, once for each database
 * context. Start claims the _started flag. Invalidate clears it, and it is registered with
 * MelroliaDatabaseContext so a context change lets the next Start run again. Each step is
 * isolated, and failures are logged as non-critical Info entries in the Startup category.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Contracts;
using RalveDor.AppClasses.Warranty;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Performance
{
    public static class MelroliaShellWarmup
    {
        /// <summary>
        /// Set to 1 once a warm-up has been launched, and cleared by Invalidate or by a failed
        /// Start.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Makes sure the invalidation callback is registered only once per process; this flag is
        /// never cleared.
        /// </summary>
        private static int _registered;

        private static void RegisterInvalidation()
        {
            if (Interlocked.Exchange(ref _registered, 1) == 1) { return; }
            MelroliaDatabaseContext.Register(Localization2.UiStrings.KZA(), delegate
            {
                Invalidate();
            });
        }

        /// <summary>
        /// Clearing the flag does not stop a warm-up already running; it only lets the next Start
        /// launch another.
        /// </summary>
        public static void Invalidate()
        {
            Interlocked.Exchange(ref _started, 0);
        }

        public static void Start()
        {
            try
            {
                // Does nothing until a database is applied, leaving both flags untouched so a
                // later call can still start.
                if (!DatabaseAccess.IsDatabaseApplied) { return; }
                RegisterInvalidation();
                // Registration comes before the claim, so the invalidation hook exists even during
                // the first warm-up.
                if (Interlocked.Exchange(ref _started, 1) == 1) { return; }
                Task.Run(delegate
                {
                    WarmupOnce();
                });
            }
            catch (Exception ex)
            {
                // Releasing the claim lets a later Start retry after the launch failed.
                Interlocked.Exchange(ref _started, 0);
                LogWarmup(ex, Localization2.UiStrings.KZa());
            }
        }

        /// <summary>
        /// Steps run one after another, and their results are discarded; only the reads themselves
        /// matter.
        /// </summary>
        private static void WarmupOnce()
        {
            // WARM for settings cache
            WarmStep(Localization2.UiStrings.aJl(), delegate { _ = MelroliaSettingsService.GetString(Localization2.UiStrings.ayl(), null); });

            // WARM for business type
            WarmStep(Localization2.UiStrings.KZB(), delegate
            {
                _ = MelroliaBusinessTypeService.Current;
            });

            // WARM for contracts schema detection
            WarmStep(Localization2.UiStrings.KZb(), delegate
            {
                _ = ContractsModuleGate.HasSchema();
            });

            // WARM for warranty schema detection
            WarmStep(Localization2.UiStrings.KZC(), delegate
            {
                _ = WarrantyPolicyService.HasSchema();
            });

            // WARM for multi-instance document infrastructure
            WarmStep(Localization2.UiStrings.KZc(), delegate
            {
                _ = MelroliaMultiInstanceDocs.IsEnabled();
            });

            // The sector archive is checked for two different sector values in separate steps, so
            // a failure in one does not skip the other.
            WarmStep(Localization2.UiStrings.KZD(), delegate
            {
                _ = MelroliaSectorArchive.HasSectorData(Localization2.UiStrings.aQY());
            });

            WarmStep(Localization2.UiStrings.KZd(), delegate
            {
                _ = MelroliaSectorArchive.HasSectorData(Localization2.UiStrings.aMR());
            });
        }

        /// <summary>
        /// Catches and logs each step's exception so the remaining steps still run.
        /// </summary>
        private static void WarmStep(string operationName, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                LogWarmup(ex, Localization2.UiStrings.KZE() + operationName);
            }
        }

        /// <summary>
        /// Every warm-up failure is logged at Info severity, tagged with the same KZA() name used
        /// for the invalidation registration.
        /// </summary>
        private static void LogWarmup(Exception error, string firstLoad)
        {
            MelroliaErrorHandling.LogNonCritical(error, firstLoad, MelroliaErrorCategory.Startup, null, Localization2.UiStrings.KZA(), MelroliaErrorSeverity.Info);
        }
    }
}
