/*
 * Gathers facts about the running program and machine once, at construction, into read-only
 * properties. Most values come from attributes of the entry assembly; the rest come from
 * Environment, Windows Forms system information and the registry. Nothing is refreshed afterwards,
 * Session is a new Guid for each instance, and ToString returns the combined Build text.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using LanraTec.Common.Enumerations;

namespace LanraTec.Common.Services
{
    public class ApplicationInformation
    {
        public ApplicationInformation(Applications application)
        {
            Application = application;

            var entryAssembly = Assembly.GetEntryAssembly();
            // GetCustomAttribute returns null when the assembly lacks that attribute, so each of
            // these lines throws NullReferenceException unless the attribute is present.
            Configuration = entryAssembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            Title = entryAssembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
            Version = entryAssembly.GetName().Version;
            Release = entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            Build = $"{Title} [{Release}, v{Version}{(!string.IsNullOrEmpty(Configuration) ? "-" : "")}{Configuration}]";
            Company = entryAssembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;
            Copyright = entryAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            // Always null here; only the .NET Framework version is detected.
            DotNetCoreVersion = null;
            DotNetFrameworkVersion = GetDotNetFrameworkVersion();
            Executable = entryAssembly.Location;
            ExecutableLocation = Path.GetDirectoryName(entryAssembly.Location);
            MachineName = Environment.MachineName;
            Product = entryAssembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            Session = Guid.NewGuid();
            // True when the process runs inside a Remote Desktop session.
            TerminalServer = SystemInformation.TerminalServerSession;
            Trademark = entryAssembly.GetCustomAttribute<AssemblyTrademarkAttribute>().Trademark;
            // Entry assembly name with the dots removed, so A.B.C becomes ABC.
            UserAgent = entryAssembly.GetName().Name.Replace(".", string.Empty);
            // Formatted as domain, backslash, user name.
            WindowsUser = $"{Environment.UserDomainName}\\{Environment.UserName}";
            WindowsVersion = Environment.OSVersion;
        }

        public Applications Application { get; }

        public string Build { get; }

        public string Company { get; }

        public string Configuration { get; }

        public string Copyright { get; }

        public Version DotNetCoreVersion { get; }

        public Version DotNetFrameworkVersion { get; }

        public string Executable { get; }

        public string ExecutableLocation { get; }

        public string MachineName { get; }

        public string Product { get; }

        public string Release { get; }

        public Guid Session { get; }

        public bool TerminalServer { get; }

        public string Title { get; }

        public string Trademark { get; }

        public string UserAgent { get; }

        public Version Version { get; }

        public string WindowsUser { get; }

        public OperatingSystem WindowsVersion { get; }
        
        /// <summary>
        /// Maps the Release value under the v4 Full setup key, read from the 32-bit registry view,
        /// to a .NET Framework version. Thresholds are tested from the highest down, so the first
        /// match wins: 461814 passes 461808 and gives 4.7.2. A missing key or value, non-numeric
        /// text, a value below 378389 or any exception all give 0.0.
        /// </summary>
        private static Version GetDotNetFrameworkVersion()
        {
            try
            {
                using (var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var frameworkKey = registryKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                    if (frameworkKey != null && frameworkKey.GetValue("Release") != null && int.TryParse(frameworkKey.GetValue("Release").ToString(), out var release))
                    {
                        if (release >= 528040)
                            return new Version(4, 8);

                        if (release >= 461808)
                            return new Version(4, 7, 2);

                        if (release >= 461308)
                            return new Version(4, 7, 1);

                        if (release >= 460798)
                            return new Version(4, 7);

                        if (release >= 394802)
                            return new Version(4, 6, 2);

                        if (release >= 394254)
                            return new Version(4, 6, 1);

                        if (release >= 393295)
                            return new Version(4, 6);

                        if (release >= 379893)
                            return new Version(4, 5, 2);

                        if (release >= 378675)
                            return new Version(4, 5, 1);

                        if (release >= 378389)
                            return new Version(4, 5);
                    }
            }
            catch
            {
                // ignored
            }

            return new Version(0, 0);
        }

        public override string ToString()
        {
            return Build;
        }
    }
}
