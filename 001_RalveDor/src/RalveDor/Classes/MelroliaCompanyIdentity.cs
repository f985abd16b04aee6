/*
 * Caches the company record and the logo for the whole process, loading each on first read;
 * Invalidate drops both, and Refresh drops the record and reloads it at once. The global using
 * line lets every file in the project name this class DaqiqCompanyIdentity.
 */
global using DaqiqCompanyIdentity = RalveDor.Classes.MelroliaCompanyIdentity;
using System.Drawing;

namespace RalveDor.Classes
{
    /// <summary>
    /// The company's name, contact lines and logo for prints and screens: read from the company
    /// table on first use and kept until Refresh or Invalidate.
    /// </summary>
    public static class MelroliaCompanyIdentity
    {
        /// <summary>
        /// One lock covers both cache fields, so Invalidate clears the record and the logo together
        /// as far as readers are concerned.
        /// </summary>
        private static readonly object Gate = new object();
        private static CompanyInfo _company;
        private static Image _logo;

        private static CompanyInfo Company
        {
            get
            {
                lock (Gate)
                {
                    if (_company == null)
                    {
                        // The record is stored only after Data_Get_Light returns. If that call
                        // throws, _company stays null and the next read tries again.
                        var company = new CompanyInfo();
                        company.Data_Get_Light();
                        _company = company;
                    }
                    return _company;
                }
            }
        }

        /// <summary>The company name, or the ComName setting, or the program name: never blank.</summary>
        public static string Name
        {
            get
            {
                // A defined name is trimmed, so "  North Shop " gives "North Shop". Otherwise a
                // non-blank ComName setting is used, and failing that the application name.
                if (IsDefined) return Company.CompanyName.Trim();
                string setting = global::App.AppSettings2.Default.ComName;
                return string.IsNullOrWhiteSpace(setting) ? ApplicationDefaults.AppName : setting.Trim();
            }
        }

        public static string NameOrEmpty => IsDefined ? Company.CompanyName.Trim() : string.Empty;
        public static bool IsDefined => !string.IsNullOrWhiteSpace(Company.CompanyName);
        public static string Address => Company.Address;
        public static string Phone => Company.Phone;
        public static string Activity => Company.Activity;
        public static string Email => Company.Email;
        public static string SystemFooter => nameof(SystemFooter);

        public static Image Logo()
        {
            lock (Gate)
            {
                // A null result from GetCompanyLogo is not remembered, so the next call reads the
                // logo again.
                if (_logo == null)
                    _logo = new CompanyInfo().GetCompanyLogo();
                return _logo;
            }
        }

        /// <summary>Reads the name from the database now, past the cache.</summary>
        public static bool TryGetLiveName(out string name)
        {
            name = null;
            try
            {
                var company = new CompanyInfo();
                company.Data_Get_Light();
                // Works on a fresh record and leaves the cache untouched. Only MySqlException is
                // turned into false; any other exception reaches the caller.
                name = string.IsNullOrWhiteSpace(company.CompanyName) ? null : company.CompanyName.Trim();
            }
            catch (MySql.Data.MySqlClient.MySqlException)
            {
                name = null;
            }
            return name != null;
        }

        public static void Refresh()
        {
            Invalidate();
            _ = Company;
        }

        public static void Invalidate()
        {
            lock (Gate)
            {
                _company = null;
                _logo = null;
            }
        }
    }
}
