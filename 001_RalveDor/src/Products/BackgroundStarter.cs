/*
 * Starts at most one low-priority background thread per process and runs three warm-up steps on
 * it. The steps look up the machine id, resolve glyph typefaces for four font families, and touch
 * the type handles of WPF, WinForms hosting, DevExpress and MySQL types, including building one
 * MySQL connection-string builder. Each step runs inside WarmStep, which swallows any exception,
 * so a failing step never stops the ones after it.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Forms.Integration;
using App;

namespace Products
{
    internal static class BackgroundStarter
    {
        private static int _started;

        public static void StartWarmupThread()
        {
            // Interlocked.Exchange stores 1 and returns the previous value, so only the first
            // caller on any thread gets past this line. The flag is never reset, so a thread that
            // failed to start is not tried again.
            if (Interlocked.Exchange(ref _started, 1) != 0) { return; }
            try
            {
                Thread worker = new Thread(delegate() { RunWarmup(); });
                // As a background thread it does not keep the process alive at shutdown if warm-up
                // is still running.
                worker.IsBackground = true;
                worker.Name = Localization2.UiStrings.KZe();
                worker.Priority = ThreadPriority.BelowNormal;
                worker.Start();
            }
            catch (Exception ex) when (ex is OutOfMemoryException || ex is ThreadStateException)
            {
            }
        }

        private static void RunWarmup()
        {
            WarmStep(Localization2.UiStrings.KZF(), delegate
            {
                LicenseManager2.GetMachineIdSafe();
            });

            WarmStep(Localization2.UiStrings.IPE(), delegate
            {
                string[] familyNames = new string[]
                {
                    Localization2.UiStrings.DefaultFontFamily(),
                    Localization2.UiStrings.bFy(),
                    Localization2.UiStrings.Ju(),
                    Messages.MessageTexts.avA()
                };
                foreach (string familyName in familyNames)
                {
                    Typeface typeface = new Typeface(new FontFamily(familyName), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    GlyphTypeface glyphTypeface;
                    // The bool result is discarded; a family that cannot be resolved simply yields
                    // false and the loop moves on.
                    typeface.TryGetGlyphTypeface(out glyphTypeface);
                }
            });

            WarmStep(Localization2.UiStrings.KZf(), delegate
            {
                GC.KeepAlive(typeof(Window).TypeHandle);
                GC.KeepAlive(typeof(ElementHost).TypeHandle);
                GC.KeepAlive(typeof(DevExpress.XtraEditors.XtraForm).TypeHandle);
                GC.KeepAlive(typeof(DevExpress.XtraGrid.GridControl).TypeHandle);
                GC.KeepAlive(typeof(MySql.Data.MySqlClient.MySqlConnection).TypeHandle);
                GC.KeepAlive(new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(Messages.MessageTexts.ava(), false));
            });
        }

        /// <summary>
        /// Runs the action and discards every exception, so warm-up failures stay invisible to the
        /// caller.
        /// </summary>
        private static void WarmStep(string marker, Action action)
        {
            try { action(); }
            catch (Exception)
            {
            }
        }
    }
}
