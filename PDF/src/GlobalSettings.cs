/*
 * Supplies the app version from the INSTALLER_APP_VERSION environment variable, falling back to
 * 1.0.0, plus fixed name constants.
 */
using System;

namespace PDF
{
    public static class App
    {
        public static string Version { get; set; } = Environment.GetEnvironmentVariable("INSTALLER_APP_VERSION") ?? "1.0.0";
        public const string AppName = "PDFizer";
        public const string AssemblyFileVersion = "1.0.0.0";
    }

    public static class GlobalSettings
    {
        /// <summary>
        /// Copied once at type initialization, so later assignments to App.Version do not change
        /// this field.
        /// </summary>
        public static string currentAppVersion = App.Version;
    }
}
