using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace QuickImage
{
    public static class Constants
    {
        /// <summary>
        /// The assembly's GuidAttribute value (set by the build file); it names the single-instance
        /// mutex. The assembly name stands in when the attribute is missing.
        /// </summary>
        public static readonly string AssemblyGuid =
            typeof(Constants).Assembly.GetCustomAttribute<GuidAttribute>()?.Value ??
            typeof(Constants).Assembly.GetName().Name;

        /// <summary>
        /// ApplicationData/QuickImage; under Mono ApplicationData is $XDG_CONFIG_HOME or ~/.config.
        /// Read on every access so a changed environment is picked up.
        /// </summary>
        public static string UserApplicationDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickImage");

        public static string DatabaseDirectory => UserApplicationDirectory;

        public static string DatabaseFilePath => Path.Combine(DatabaseDirectory, "QuickImage.sqlite");

        public static string ConfigurationFile => Path.Combine(UserApplicationDirectory, "QuickImage.xml");
    }
}
