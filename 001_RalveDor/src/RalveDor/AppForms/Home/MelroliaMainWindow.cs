/*
 * Finds and creates the application's main window. Current returns the first open
 * IMelroliaMainWindow whose MainForm exists and is not disposed, and CurrentMdiParent narrows that
 * to an MDI container. CreateForSession tries the modern window first and, if that fails, logs the
 * error, shows it, and falls back to FrmMainNew.
 */
global using DaqiqMainWindow = RalveDor.AppForms.Home.MelroliaMainWindow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RalveDor.AppForms.Home.Modern;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Home
{
    public static class MelroliaMainWindow
    {
        public static IMelroliaMainWindow Current
        {
            get
            {
                // Returns null when no open form qualifies, or when enumerating
                // Application.OpenForms throws InvalidOperationException, as it can if forms open
                // or close during the scan.
                try
                {
                    return Application.OpenForms
                                      .OfType<IMelroliaMainWindow>()
                                      .FirstOrDefault(f => f.MainForm != null && !f.MainForm.IsDisposed);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Null unless Current exists and its MainForm is a Form with IsMdiContainer set.
        /// </summary>
        public static Form CurrentMdiParent =>
            Current?.MainForm is Form f && f.IsMdiContainer ? f : null;

        public static Form CreateForSession(string source)
        {
            try
            {
                return CreateModern();
            }
            catch (Exception ex)
            {
                // The token returned by LogException is passed to PresentToUser, which links the
                // logged entry to what the user is shown.
                string errorToken = MelroliaErrorHandling.LogException(
                    ex, MelroliaErrorCategory.Ui, source + Localization2.UiStrings.GfL(), null,
                    Localization2.UiStrings.Gfl(), Localization2.UiStrings.GfM(), null, null, null, MelroliaErrorSeverity.Error);
                MelroliaErrorHandling.PresentToUser(ClsMain.Instance, Localization2.UiStrings.Gfm(), errorToken, MelroliaErrorSeverity.Error, true);
            }
            // Reached only after a failure, because a successful CreateModern returns from inside
            // the try.
            return new FrmMainNew();
        }

        /// <summary>
        /// The modern window hosts WPF. Where WPF cannot load (Mono), a method that names it fails
        /// as a whole before its own try runs, so it is created here and the failure reaches the
        /// catch of CreateForSession, which falls back to FrmMainNew.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Form CreateModern()
        {
            return new FrmDaqiqModernMain();
        }

        /// <summary>
        /// Unlike Current, this includes windows whose MainForm is null or disposed, and it returns
        /// an empty list rather than null if enumeration throws.
        /// </summary>
        public static List<IMelroliaMainWindow> All()
        {
            try
            {
                return Application.OpenForms.OfType<IMelroliaMainWindow>().ToList();
            }
            catch (InvalidOperationException)
            {
                return new List<IMelroliaMainWindow>();
            }
        }
    }
}
