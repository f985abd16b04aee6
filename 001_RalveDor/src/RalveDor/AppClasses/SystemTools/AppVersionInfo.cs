/*
 * Works out the application's version string once, when the class is first initialized. It prefers
 * the informational version attribute. If that is absent, it uses the file version cut to three
 * parts joined with a localized separator. If neither gives a value, or any exception occurs, it
 * uses a fixed fallback. DisplayVersion puts a localized prefix before it. FullVersion reads the
 * assembly name version again on each access and falls back to Version.
 */
using System;
using System.Reflection;

namespace RalveDor.AppClasses.SystemTools
{
    public static class AppVersionInfo
    {
        private const string FallbackVersion = "4.4.8";

        /// <summary>
        /// Read once when the class is first used; every later access returns the same stored
        /// string.
        /// </summary>
        public static readonly string Version = ResolveVersion();

        public static string DisplayVersion
        {
            get { return Localization2.UiStrings.VersionPrefix() + Version; }
        }

        public static string FullVersion
        {
            get { return ResolveFullVersion(); }
        }

        private static string ResolveVersion()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                AssemblyInformationalVersionAttribute? informationalVersion =
                    assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (informationalVersion != null && !string.IsNullOrWhiteSpace(informationalVersion.InformationalVersion))
                    return informationalVersion.InformationalVersion.Trim();

                AssemblyFileVersionAttribute? fileVersion =
                    assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                if (fileVersion != null && !string.IsNullOrWhiteSpace(fileVersion.Version))
                {
                    string[] parts = fileVersion.Version.Split('.');
                    if (parts.Length >= 3)
                        return parts[0] + Localization2.UiStrings.VersionSeparator() + parts[1] + Localization2.UiStrings.VersionSeparator() + parts[2];
                    return fileVersion.Version.Trim();
                }
            }
            catch (Exception)
            {
            }

            return FallbackVersion;
        }

        private static string ResolveFullVersion()
        {
            try
            {
                Version? version = Assembly.GetExecutingAssembly().GetName().Version;
                // If the assembly has no version, or the lookup throws, the cached Version string
                // is returned instead.
                return version?.ToString() ?? Version;
            }
            catch (Exception)
            {
                return Version;
            }
        }
    }
}
