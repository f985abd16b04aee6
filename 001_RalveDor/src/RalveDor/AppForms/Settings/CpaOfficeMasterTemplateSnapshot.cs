/*
 * Defines plain data holders for a CPA office master template and a client engagement: a cost
 * center option with its display text, the office defaults and settings, and the engagement
 * inputs. Only the cost center option and the template's database check derive values; the rest
 * are settable properties.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.AppForms.Settings
{
    public sealed class OfficeCostCenterOption
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        public string DisplayText
        {
            get
            {
                // An Id of zero or less marks a non-selectable entry, which shows only its name
                // even if a code is set.
                if (Id <= 0)
                {
                    return Name ?? string.Empty;
                }

                // For example, Id 3, Code "A1" and Name "Audit" give "A1" plus the separator plus
                // "Audit"; a blank code falls through to the name alone.
                if (!string.IsNullOrWhiteSpace(Code))
                {
                    return Code + Localization2.UiStrings.PayTypeSeparator() + (Name ?? string.Empty);
                }

                return Name ?? string.Empty;
            }
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }

    public sealed class CpaOfficeMasterTemplateSnapshot
    {
        /// <summary>
        /// True only when OfficeDbName holds at least one non-whitespace character.
        /// </summary>
        public bool HasOfficeDatabase
        {
            get { return !string.IsNullOrWhiteSpace(OfficeDbName); }
        }

        public string OfficeDbName { get; set; } = string.Empty;
        public string OfficeCompanyName { get; set; } = string.Empty;
        /// <summary>
        /// Keys are compared ordinally, so they match only with exact case.
        /// </summary>
        public Dictionary<string, string> TemplateSettingsRaw { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public List<OfficeCostCenterOption> OfficeCostCenters { get; } =
            new List<OfficeCostCenterOption>();
        public string DefaultAccountantName { get; set; } = string.Empty;
        public string DefaultManagerName { get; set; } = string.Empty;
        public string DefaultAuditorName { get; set; } = string.Empty;
        public string SuggestedNextFileCode { get; set; } = string.Empty;
    }

    public sealed class ClientEngagementSnapshot
    {
        public string ContactPerson { get; set; } = string.Empty;
        public string ContactPhone { get; set; } = string.Empty;
        public string ClientFileCode { get; set; } = string.Empty;
        public string EngagementType { get; set; } = string.Empty;
        public string PartnerCostCenterName { get; set; } = string.Empty;
        public bool CreateReceivableAccount { get; set; }
        public decimal FirstYearFee { get; set; }
        public int PartnerCostCenterId { get; set; }
    }
}
