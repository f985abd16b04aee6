/*
 * Builds and styles the elements of the form's DevExpress accordion navigation panel, and finds
 * them again by name. Factory methods create collapsed group elements and leaf items, each with
 * one bold font and near text alignment pinned across all four visual states; a group silently
 * drops null children and logs how many it dropped. Setup applies control-wide fonts first, then
 * puts a localized placeholder into every search box inside the accordion, repeating that once the
 * window handle exists. Lookups walk the element tree depth-first so nested items are reachable by
 * name.
 */
using DevExpress.XtraBars.Navigation;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Xml.Schema;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : DevExpress.XtraEditors.XtraForm, IDaqiqMainWindow, ItemEditor.IMainNavigationHost
    {
        /// <summary>
        /// Sets the control-wide defaults for group headers (11pt) and items (9.5pt) in the normal
        /// and hovered states; per-element appearances set by the factories below override these.
        /// Does nothing if the accordion field is not yet assigned.
        /// </summary>
        private void ApplyAccordionFonts()
        {
            if (accordionControl1 == null) return;

            // GroupElement — "العمليات والتحليل" و "المستخدمون والوصول" و إلخ
            accordionControl1.Appearance.Group.Normal.Font = GetAccordionFont(11f, System.Drawing.FontStyle.Bold);
            // DevExpress ignores an appearance's Font unless Options.UseFont is true, so each font
            // assignment is paired with this flag.
            accordionControl1.Appearance.Group.Normal.Options.UseFont = true;
            accordionControl1.Appearance.Group.Hovered.Font = GetAccordionFont(11f, System.Drawing.FontStyle.Bold);
            accordionControl1.Appearance.Group.Hovered.Options.UseFont = true;

            // ElementButton العادي
            accordionControl1.Appearance.Item.Normal.Font = GetAccordionFont(9.5f, System.Drawing.FontStyle.Bold);
            accordionControl1.Appearance.Item.Normal.Options.UseFont = true;
            accordionControl1.Appearance.Item.Hovered.Font = GetAccordionFont(9.5f, System.Drawing.FontStyle.Bold);
            accordionControl1.Appearance.Item.Hovered.Options.UseFont = true;
        }

        /// <summary>
        /// Creates a leaf item with no handler or image attached. The same font is set on Normal,
        /// Hovered, Pressed and Disabled so the text does not change size or weight as the user
        /// interacts with it.
        /// </summary>
        private AccordionControlElement CreateLeafElement(string name, string text)
        {
            var item = new AccordionControlElement
            {
                Name = name,
                Text = text,
                Style = ElementStyle.Item
            };
            item.Appearance.Normal.Font = GetAccordionFont(9.5f, System.Drawing.FontStyle.Bold);
            item.Appearance.Normal.Options.UseFont = true;
            // UseTextOptions must be on for the HAlignment below to take effect, the same way
            // UseFont gates the font.
            item.Appearance.Normal.Options.UseTextOptions = true;
            item.Appearance.Normal.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            item.Appearance.Hovered.Font = GetAccordionFont(9.5f, System.Drawing.FontStyle.Bold);
            item.Appearance.Hovered.Options.UseFont = true;
            item.Appearance.Hovered.Options.UseTextOptions = true;
            item.Appearance.Hovered.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            item.Appearance.Pressed.Font = GetAccordionFont(9.5f, System.Drawing.FontStyle.Bold);
            item.Appearance.Pressed.Options.UseFont = true;
            item.Appearance.Pressed.Options.UseTextOptions = true;
            item.Appearance.Pressed.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            item.Appearance.Disabled.Font = GetAccordionFont(9.5f, System.Drawing.FontStyle.Bold);
            item.Appearance.Disabled.Options.UseFont = true;
            item.Appearance.Disabled.Options.UseTextOptions = true;
            item.Appearance.Disabled.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            return item;
        }

        /// <summary>
        /// Creates a group header that starts collapsed, optionally with an SVG icon, and nests the
        /// given items in the order passed. A null or empty items array yields a group with no
        /// children.
        /// </summary>
        private AccordionControlElement CreateGroupElement(
            string name,
            string text,
            DevExpress.Utils.Svg.SvgImage image,
            params AccordionControlElement[] items)
        {
            var group = new AccordionControlElement
            {
                Name = name,
                Text = text,
                Style = ElementStyle.Group,
                Expanded = false
            };
            // With a null image the group keeps whatever image options the element has by default.
            if (image != null)
            {
                group.ImageOptions.SvgImage = image;
            }
            group.Appearance.Normal.Font = GetAccordionFont(11f, System.Drawing.FontStyle.Bold);
            group.Appearance.Normal.Options.UseFont = true;
            group.Appearance.Normal.Options.UseTextOptions = true;
            group.Appearance.Normal.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            group.Appearance.Hovered.Font = GetAccordionFont(11f, System.Drawing.FontStyle.Bold);
            group.Appearance.Hovered.Options.UseFont = true;
            group.Appearance.Hovered.Options.UseTextOptions = true;
            group.Appearance.Hovered.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            group.Appearance.Pressed.Font = GetAccordionFont(11f, System.Drawing.FontStyle.Bold);
            group.Appearance.Pressed.Options.UseFont = true;
            group.Appearance.Pressed.Options.UseTextOptions = true;
            group.Appearance.Pressed.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            group.Appearance.Disabled.Font = GetAccordionFont(11f, System.Drawing.FontStyle.Bold);
            group.Appearance.Disabled.Options.UseFont = true;
            group.Appearance.Disabled.Options.UseTextOptions = true;
            group.Appearance.Disabled.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;

            if (items != null && items.Length > 0)
            {
                // Null entries are filtered out rather than added; for example five items with two
                // nulls produces a group of three and a logged count of two, together with the
                // group name.
                AccordionControlElement[] validItems = items.Where(item => item != null).ToArray();
                if (validItems.Length != items.Length)
                {
                    DaqiqErrorHandling.TryLogException(
                        new InvalidOperationException(string.Format(
                            RalveDor.LanguageManager.T("AppForms.Home.FrmMainNew.Msg.T_35e6f9"), items.Length - validItems.Length, name)),
                        DaqiqErrorCategory.Ui,
                        RalveDor.LanguageManager.T("Common.Title.T_7d473b"),
                        RalveDor.LanguageManager.T("AppForms.Home.FrmMainNew.Log.T_e51108"),
                        null,
                        RalveDor.LanguageManager.T("AppForms.Home.FrmMainNew.Msg.T_51c9b7"),
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                }
                // When every item was null, nothing is added, and the empty group is still
                // returned.
                if (validItems.Length > 0)
                {
                    group.Elements.AddRange(validItems);
                }
            }
            return group;
        }
        /// <summary>
        /// Fonts are applied before search prompts; both only touch the accordion's appearance and
        /// child controls, not its elements.
        /// </summary>
        private void ConfigureAccordion()
        {
            accordionControl1.ScrollBarMode = DevExpress.XtraBars.Navigation.ScrollBarMode.Default;
            accordionControl1.AllowItemSelection = true;
            ApplyAccordionFonts();
            InitializeSearchPrompts();
        }

        /// <summary>
        /// Applies the prompts immediately, and if the native handle does not exist yet, subscribes
        /// to reapply them when it is created. Any exception is swallowed so a styling failure
        /// cannot stop form setup.
        /// </summary>
        private void InitializeSearchPrompts()
        {
            try
            {
                if (accordionControl1 == null || accordionControl1.IsDisposed)
                {
                    return;
                }

                ApplySearchPrompts(accordionControl1);
                if (!accordionControl1.IsHandleCreated)
                {
                    // Removing the handler before adding it keeps exactly one subscription even if
                    // this method runs more than once.
                    accordionControl1.HandleCreated -= OnAccordionHandleCreated;
                    accordionControl1.HandleCreated += OnAccordionHandleCreated;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stays subscribed after running, so the prompts are reapplied each time the accordion's
        /// handle is created again; errors are swallowed here too.
        /// </summary>
        private void OnAccordionHandleCreated(object sender, EventArgs e)
        {
            try
            {
                ApplySearchPrompts(accordionControl1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recursively visits the whole child control tree under root, setting the same localized
        /// placeholder on every SearchControl found and showing it while the box is empty.
        /// Recursion continues into each SearchControl's own children as well.
        /// </summary>
        private static void ApplySearchPrompts(Control root)
        {
            if (root == null)
            {
                return;
            }
            foreach (Control child in root.Controls)
            {
                if (child is DevExpress.XtraEditors.SearchControl sc && sc.Properties != null)
                {
                    sc.Properties.NullValuePrompt = RalveDor.LanguageManager.T("Controls.SearchControl.T_4dbc77");
                    sc.Properties.NullValuePromptShowForEmptyValue = true;
                }

                ApplySearchPrompts(child);
            }
        }

        /// <summary>
        /// Lazily yields every element in pre-order: a root element, then all of its descendants,
        /// before moving to the next root. Null entries at any level are skipped, and an accordion
        /// with no collection yields nothing.
        /// </summary>
        private IEnumerable<AccordionControlElement> EnumerateElements()
        {
            if (accordionControl1?.Elements == null)
            {
                yield break;
            }
            foreach (AccordionControlElement root in accordionControl1.Elements)
            {
                if (root == null)
                {
                    continue;
                }
                yield return root;
                foreach (AccordionControlElement nested in EnumerateChildElements(root))
                {
                    if (nested != null)
                    {
                        yield return nested;
                    }
                }
            }
        }

        /// <summary>
        /// Recursive helper yielding each child followed by its own descendants; each nesting level
        /// adds another iterator layer, so cost grows with tree depth.
        /// </summary>
        private IEnumerable<AccordionControlElement> EnumerateChildElements(AccordionControlElement parent)
        {
            if (parent?.Elements == null)
            {
                yield break;
            }
            foreach (AccordionControlElement child in parent.Elements)
            {
                if (child == null)
                {
                    continue;
                }
                yield return child;
                foreach (AccordionControlElement descendant in EnumerateChildElements(child))
                {
                    if (descendant != null)
                    {
                        yield return descendant;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first element in pre-order whose Name matches, ignoring case, so "Reports"
        /// finds "reports"; with duplicate names the one earlier in traversal wins. Returns null
        /// when nothing matches, and a null name matches the first element whose Name is null.
        /// </summary>
        private AccordionControlElement FindElementByName(string name)
        {
            return EnumerateElements()
                .FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
