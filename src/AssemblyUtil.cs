using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace home_file_manager
{
    public static class AssemblyUtil
    {
        public static Version GetVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version!;
        }

        public static string GetShortVersionString()
        {
            var version = GetVersion();
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        public static string GetTitle()
        {
            var attribute = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyTitleAttribute), false).FirstOrDefault();
            return ((AssemblyTitleAttribute?)attribute)?.Title
                ?? Properties.Resources.AppTitle;
        }

        public static string GetCopyright()
        {
            var attribute = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false).FirstOrDefault();
            return ((AssemblyCopyrightAttribute?)attribute)?.Copyright
                ?? "Copyright ©";
        }

        public static string GetCompany()
        {
            var attribute = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).FirstOrDefault();
            return ((AssemblyCompanyAttribute?)attribute)?.Company
                ?? "Example Systems Inc.";
        }

        public static string GetCompanyAsFolderName()
        {
            // Whitespace runs become underscores first, then anything other than ASCII letters,
            // digits and underscore is removed; for example "A  B.C" becomes "A_B.C" and then
            // "A_BC".
            return Regex.Replace(
                Regex.Replace(GetCompany(), @"\s+", "_"),
                @"[^0-9A-Za-z_]", "");
        }

        public static string GetAppDataFolderPath()
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                GetCompanyAsFolderName(),
                (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name!
                );
            // A failure to create the folder is ignored, so the path is returned whether or not it
            // exists.
            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
            }
            return path;
        }
    }
}
