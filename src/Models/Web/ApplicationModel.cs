/*
 * Holds an application name, its url and a System.Version value.
 */
using System;

namespace LanraTec.Models.Web
{
    public class ApplicationModel
    {
        public string Application { get; set; }

        public string Url { get; set; }

        public Version Version { get; set; }
    }
}
