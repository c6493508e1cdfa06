// Stand-in for the test executive's framework (not the maker's code): the framework's well-known folders.
using System;
using System.IO;

namespace Agilent.TMDeveloper.ComponentModel.Services.Utility
{
    public static class CommonDirectories
    {
        public const string TmDeveloperDataToken = "{TmDeveloperData}";

        private static string s_tmDeveloperData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TMDeveloper");

        /// <summary>The folder that {TmDeveloperData} stands for; the host sets it.</summary>
        public static string TmDeveloperData
        {
            get { return s_tmDeveloperData; }
            set { s_tmDeveloperData = value; }
        }

        public static string CurrentDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>Expands {TmDeveloperData} and turns '\' separators into this system's; "" is the application folder.</summary>
        public static string DecodeDirectoryName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return CurrentDirectory;
            string decoded = name.Replace(TmDeveloperDataToken, TmDeveloperData.TrimEnd('\\', '/'));
            return decoded.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>Stores a path as the host keeps it: the {TmDeveloperData} folder written as its token.</summary>
        public static string CheckPath(string path, bool mayNotBeAPath)
        {
            if (path == null)
                return string.Empty;
            string trimmed = path.Trim();
            string root = TmDeveloperData.TrimEnd('\\', '/');
            if (root.Length > 0 && trimmed.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (trimmed.Length == root.Length || trimmed[root.Length] == '\\' || trimmed[root.Length] == '/'))
                trimmed = TmDeveloperDataToken + trimmed.Substring(root.Length);
            return trimmed;
        }
    }
}
