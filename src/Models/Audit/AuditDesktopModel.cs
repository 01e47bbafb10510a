/*
 * Holds descriptive strings about a desktop run (runtime and Windows versions, machine, Windows
 * user and app version) plus a session Guid.
 */
using System;

namespace LanraTec.Models.Audit
{
    public class AuditDesktopModel
    {
        public string DotNetCoreVersion { get; set; }

        public string DotNetFrameworkVersion { get; set; }

        public string MachineName { get; set; }

        public Guid Session { get; set; }

        public string Version { get; set; }

        public string WindowsUser { get; set; }

        public string WindowsVersion { get; set; }
    }
}
