using System;
using System.IO;
using System.Reflection;

namespace Norrevik.Dbxl.SharePoint
{
    /// <summary>
    /// Facts about this assembly, shown on the settings page.
    /// </summary>
    public static class Utilities
    {
        public static string AssemblyVersion
        {
            get { return typeof(Utilities).Assembly.GetName().Version.ToString(); }
        }

        public static DateTime AssemblyLastModified
        {
            get { return File.GetLastWriteTime(typeof(Utilities).Assembly.Location); }
        }
    }
}
