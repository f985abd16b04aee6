/*
 * Nested helper classes for the print-centre surface, each holding captured values plus a method
 * that is passed on as a callback or task continuation. Printer loading ends in a continuation
 * that stores the installed printers and rebuilds the rows. Profile saves read the current config,
 * fill a missing report size, apply a mutation and write back only that key. For one key they also
 * copy the printer and margins into connection storage. Default creation, test-page printing and
 * the POS general handlers follow the same capture-then-invoke pattern, and most saves go through
 * SaveWithToast.
 */
using ItemEditor;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using App;
using PrintConfig = RalveDor.Models.SettingsService.Printing.PrintConfig;
using PrintProfiles = RalveDor.Models.SettingsService.Printing.PrintProfiles;
using PrinterConnectionConfig = RalveDor.Models.SettingsService.Printing.PrinterConnectionConfig;
using PrinterConnectionStorage = RalveDor.Models.SettingsService.Printing.PrinterConnectionStorage;

namespace RalveDor.AppForms.Settings
{
    public sealed partial class PrintCenterWpfSurface : UserControl
    {
        private sealed class CleanPrinterState
        {
            public string cleanP;

            /// <summary>
            /// True for items whose Tag text differs from cleanP; a null Tag becomes an empty
            /// string through Convert.ToString before comparing.
            /// </summary>
            internal bool IsOtherProfile(ComboBoxItem item)
            {
                return !PrintCenterWpfSurface.IsSameText(Convert.ToString(item.Tag), cleanP);
            }
        }

        /// <summary>
        /// Holds one printer name so MatchesPrinter can serve as a predicate over name lists.
        /// </summary>
        private sealed class PrinterNameFilter
        {
            public string printer;

            internal bool MatchesPrinter(string name)
            {
                return PrintCenterWpfSurface.IsSameText(name, printer);
            }
        }

        private sealed class PrinterLoader
        {
            public PrintCenterWpfSurface owner;

            public bool showToast;

            /// <summary>
            /// Continuation for the printer-enumeration task. On a fault it only reports the base
            /// exception, leaving the stored list and the rows unchanged. Otherwise it stores the
            /// names, rebuilds the rows, and may show a toast with the count, e.g. 3 printers gives
            /// the first text, "3", then the closing text.
            /// </summary>
            internal void OnPrintersLoaded(Task<string[]> task)
            {
                if (task.IsFaulted)
                {
                    MelroliaUiGuard.Report(task.Exception.GetBaseException(), Messages.MessageTexts.aal(), Localization2.UiStrings.IAJ(), Messages.MessageTexts.aaM(), MelroliaErrorCategory.Printing, MelroliaErrorSeverity.Error);
                }
                else
                {
                    owner._installedPrinters = task.Result;
                    owner.InitializeRows();
                    if (showToast)
                    {
                        owner._toast.Show(Messages.MessageTexts.aam() + owner._installedPrinters.Length + Messages.MessageTexts.aaN(), true);
                    }
                }
            }
        }

        private sealed class ProfileMutation
        {
            public string key;

            public Action<PrintConfig> mutate;

            public bool clearScopePreviewOverride;

            public Func<PrintProfile, bool> ProfileMatch;

            /// <summary>
            /// Read-modify-write of one profile: the current config for key is built, mutate runs
            /// on it, and a dictionary holding just that key is written back.
            /// </summary>
            internal void SaveProfile()
            {
                PrintConfig cfg = PrintCenterWpfSurface.BuildPrintConfig(key);
                PrintProfile found;
                // ProfileMatch is filled with MatchesProfileKey on first use and reused after
                // that. When no existing profile has the key, a fresh one is created with the
                // default report size for that key.
                if ((found = PrintCenterWpfSurface.BuildProfiles().FirstOrDefault(ProfileMatch ?? (ProfileMatch = MatchesProfileKey))) == null)
                {
                    found = new PrintProfile
                    {
                        Key = key,
                        DefaultSize = PrintProfiles.DefaultReportSizeForProfile(key)
                    };
                }
                PrintProfile entry = found;
                // A blank or whitespace report size is filled from the profile default before
                // mutate runs, so the mutation sees a usable size and can still override it.
                if (string.IsNullOrWhiteSpace(cfg.ReportSize))
                {
                    cfg.ReportSize = entry.DefaultSize;
                }
                mutate(cfg);
                PrintProfiles.SetProfiles(new Dictionary<string, PrintConfig>(StringComparer.OrdinalIgnoreCase)
                {
                    [key] = cfg
                });
                // Preview overrides are cleared only when the caller asked for it.
                if (clearScopePreviewOverride)
                {
                    MelroliaDocumentPrintSettings.ClearPreviewOverridesForProfile(key);
                }
                // For this one key the printer choice is mirrored into connection storage. A null
                // printer name becomes empty, and the connection mode and LAN host are derived
                // from the name. The four margins are copied, and other loaded fields are saved
                // back unchanged.
                if (PrintCenterWpfSurface.IsSameText(key, Localization2.UiStrings.BlJ()))
                {
                    PrinterConnectionConfig pCfg = PrinterConnectionStorage.Load();
                    pCfg.PrinterName = (cfg.PrinterName ?? string.Empty);
                    pCfg.ConnectionMode = SystemPrintSettingsWpfSurface.ConnectionModeFor(pCfg.PrinterName);
                    pCfg.LanHost = SystemPrintSettingsWpfSurface.ExtractHost(pCfg.PrinterName);
                    pCfg.MarginLeftMm = cfg.MarginLeftMm;
                    pCfg.MarginRightMm = cfg.MarginRightMm;
                    pCfg.MarginTopMm = cfg.MarginTopMm;
                    pCfg.MarginBottomMm = cfg.MarginBottomMm;
                    PrinterConnectionStorage.Save(pCfg);
                }
            }

            internal bool MatchesProfileKey(PrintProfile profile)
            {
                return PrintCenterWpfSurface.IsSameText(profile.Key, key);
            }
        }

        /// <summary>
        /// Binds a fixed int to a two-argument setter so it fits the Action&lt;PrintConfig&gt;
        /// shape of mutate. For example, a setter that assigns copies, with value 2, sets Copies to
        /// 2.
        /// </summary>
        private sealed class ConfigValueSetter
        {
            public Action<PrintConfig, int> set;

            public int value;

            internal void ApplySetting(PrintConfig cfg)
            {
                set(cfg, value);
            }
        }

        private sealed class DefaultProfileCreator
        {
            public PrintProfile info;

            internal void CreateDefaultProfile()
            {
                string printerName;
                // Reading the system default printer can throw Win32Exception; that case is
                // treated the same as having no default printer.
                try
                {
                    printerName = (new PrinterSettings().PrinterName ?? string.Empty);
                }
                catch (Win32Exception)
                {
                    printerName = string.Empty;
                }
                // The default printer is dropped when it is non-empty, the profile key is neither
                // a roll key nor a label key, and DescribeRollPrinter recognises it. A roll
                // printer is therefore not assigned to other profiles by default.
                if (printerName.Length > 0 && !MelroliaPrintTargetResolver.IsRollProfileKey(info.Key) && !MelroliaPrintTargetResolver.IsLabelProfileKey(info.Key) && MelroliaPrintTargetResolver.DescribeRollPrinter(printerName, null) != null)
                {
                    printerName = string.Empty;
                }
                // One copy and 5 mm on every side; preview, orientation and report size come from
                // the profile's own defaults.
                PrintConfig cfg = new PrintConfig
                {
                    PrinterName = printerName,
                    Copies = 1,
                    ShowPreview = PrintProfiles.GetDefaultShowPreviewForProfile(info.Key),
                    Landscape = info.DefaultLandscape,
                    ReportSize = info.DefaultSize,
                    MarginLeftMm = 5,
                    MarginRightMm = 5,
                    MarginTopMm = 5,
                    MarginBottomMm = 5
                };
                PrintProfiles.SetProfiles(new Dictionary<string, PrintConfig>(StringComparer.OrdinalIgnoreCase)
                {
                    [info.Key] = cfg
                });
                // Unlike SaveProfile, creating a default always clears that profile's preview
                // overrides.
                MelroliaDocumentPrintSettings.ClearPreviewOverridesForProfile(info.Key);
            }
        }

        private sealed class PrinterCheck
        {
            public string target;

            public PrintConfig cfg;

            public PrintCenterWpfSurface owner;

            internal void PrintTestPage()
            {
                // Copies, preview flag and all four margins come from the captured cfg; only the
                // target is passed separately.
                SystemPrintSettingsWpfSurface.PrintTestPage(target, cfg.Copies, cfg.ShowPreview, cfg.MarginLeftMm, cfg.MarginRightMm, cfg.MarginTopMm, cfg.MarginBottomMm);
            }

            /// <summary>
            /// A faulted task is reported with the target in the message and no success toast;
            /// otherwise the toast names the target.
            /// </summary>
            internal void OnTestPageCompleted(Task task)
            {
                if (task.IsFaulted)
                {
                    MelroliaUiGuard.Report(task.Exception.GetBaseException(), Messages.MessageTexts.aan(), Localization2.UiStrings.IAJ(), Messages.MessageTexts.aaO() + target + Localization2.UiStrings.Mu(), MelroliaErrorCategory.Printing, MelroliaErrorSeverity.Error);
                    return;
                }
                owner._toast.Show(Messages.MessageTexts.aao() + target, true);
            }
        }

        private sealed class PosGeneralHandlers
        {
            public PrintCenterWpfSurface Surface;

            public ToggleButton tglAutoPos;

            public ToggleButton tglAutoPro;

            internal void OnPosTemplateChanged(object sender, SelectionChangedEventArgs e)
            {
                // Selection changes raised while _loading is set are ignored, so filling the combo
                // box does not trigger a save.
                if (Surface._loading)
                {
                    return;
                }
                string code = ControlFactory.GetComboBoxValue(Surface._cboPosGeneralTab2);
                // Both template stores get the same code within one SaveWithToast call, and the
                // rows are rebuilt afterwards.
                Surface.SaveWithToast(Messages.MessageTexts.aaP(), delegate
                {
                    MelroliaPrintCenterService.SetPosGeneralTemplateCode(code);
                    InvoiceTemplateSettingsService.SavePosReceipt(code);
                });
                Surface.InitializeRows();
            }

            internal void OnAutoPosChanged(bool on)
            {
                // The toast text is chosen by the new on/off state; the flag itself is written
                // inside the save callback.
                Surface.SaveWithToast(on ? Messages.MessageTexts.aaQ() : Messages.MessageTexts.aap(), delegate
                {
                    SettingsStore.SetPrimaryFlagEnabled(on);
                });
            }

            internal void OnAutoProChanged(bool on)
            {
                Surface.SaveWithToast(on ? Messages.MessageTexts.aaR() : Messages.MessageTexts.aaq(), delegate
                {
                    InvoiceUserPreferenceService.RunWithBaseline(delegate(AppSettings2 stAndPrint)
                    {
                        stAndPrint.InvPrintChecked = on;
                    });
                });
            }

            internal void OnSettingChanged(bool on)
            {
                Surface.SaveWithToast(on ? Messages.MessageTexts.aaS() : Messages.MessageTexts.aar(), delegate
                {
                    // The stored value is one of two fixed strings picked by on, saved under the
                    // current user's ID.
                    MelroliaSettingsService.Set(Localization2.UiStrings.hfL(), on ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP(), AppSettings2.Default.CurrentUserID, Messages.MessageTexts.Zs());
                });
            }

            internal void OnPosGeneralTemplateClick(object sender, RoutedEventArgs e)
            {
                string code = MelroliaPrintCenterService.GetPosGeneralTemplateCode();
                // The profile key is resolved from the current template code, so the print uses
                // that template's invoice profile.
                Surface.PrintTemplate(code, MelroliaPrintCenterService.ResolveInvoiceProfileKeyFromTemplate(code), false);
            }

            internal void OnRestaurantTabClick(object sender, RoutedEventArgs e)
            {
                Surface.SelectRestaurantTab();
            }

            internal void ResetPosSettings()
            {
                // The templates are saved first, then the controls are reset through
                // RunWithoutEvents, and the rows are rebuilt last.
                Surface.SaveWithToast(Messages.MessageTexts.aas(), DelegateCache.ProfileCallbacks.SaveReceiptTemplates);
                Surface.RunWithoutEvents(ResetPosControls);
                Surface.InitializeRows();
            }

            internal void ResetPosControls()
            {
                ControlFactory.SelectComboBoxValue(Surface._cboPosGeneralTab2, Localization2.UiStrings.adC());
                // tglAutoPos may be absent, so it is only cleared when present.
                if ((object)tglAutoPos != null)
                {
                    tglAutoPos.IsChecked = false;
                }
                tglAutoPro.IsChecked = false;
            }
        }
    }
}
