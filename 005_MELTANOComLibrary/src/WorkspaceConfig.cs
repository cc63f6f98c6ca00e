/*
 * Holds process-wide settings for finding and probing the desktop application, plus the parsed
 * library configuration. Default paths are worked out per operating system when the class is first
 * touched. Init then, once per process, applies an NLog.config file if one sits beside the
 * assembly, builds the configuration object and lets environment variables replace the defaults.
 * RDPSearch and TimezoneMap read LibraryConfig, and WorkspaceProcessMonitor reads the proxy file,
 * status path and executable location, so these values are only final after Init.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.ComLibrary
{
    internal static class WorkspaceConfig
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static ComLibraryConfig _configDb;

        /// <summary>
        /// Set only at the end of Init, so if a step fails partway through, Init runs again on the
        /// next call.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Relative request path added to the proxy's local address for the health check;
        /// WORKSPACE_STATUS_PATH can replace it.
        /// </summary>
        private static string _statusPath = "api/status";

        // Workspace executable details
        private static string _proxyFile = GetProxyFilename();
        /// <summary>
        /// These initialisers run when the class is first used, before Init; in a Windows process
        /// that is when the registry is read.
        /// </summary>
        private static string _executableDirectory = GetExecutablePath();
        private static string _executableName = GetExecutableName();

        /// <summary>
        /// Each constant's value is its own name, which is also the environment variable that
        /// overrides the matching setting in Init.
        /// </summary>
        private const string WORKSPACE_PROXY_FILE = nameof(WORKSPACE_PROXY_FILE);
        private const string WORKSPACE_STATUS_PATH = nameof(WORKSPACE_STATUS_PATH);
        private const string WORKSPACE_EXECUTABLE_PATH = nameof(WORKSPACE_EXECUTABLE_PATH);
        private const string WORKSPACE_EXECUTABLE_NAME = nameof(WORKSPACE_EXECUTABLE_NAME);
        private const string RegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Refinitiv Workspace";

        public static string ProxyFile => _proxyFile;
        public static string ExecutableDirectory => _executableDirectory;
        public static string ExecutableName => _executableName;
        public static string StatusPath => _statusPath;
        /// <summary>
        /// Null until Init has created the configuration object.
        /// </summary>
        public static JObject LibraryConfig => _configDb?.ConfigDb;

        /// <summary>
        /// Sets Configuration. Should only be ran once in session
        /// </summary>
        public static void Init()
        {
            if (!_initialized)
            {
                // The logging file is looked for next to the assembly that contains
                // WorkspaceSession. Without it, Init leaves NLog's configuration untouched and
                // skips the version lines.
                string configFile = Path.Combine(Path.GetDirectoryName(typeof(WorkspaceSession).Assembly.Location), "NLog.config");

                if (File.Exists(configFile))
                {
                    LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(configFile);
                    LogManager.ReconfigExistingLoggers();

                    logger.Info("Loaded library in a " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + " process");

                    Assembly assembly = Assembly.GetExecutingAssembly();
                    Version version = assembly.GetName().Version;
                    string infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

                    logger.Info($"Assembly Version: {version}");
                    logger.Info($"Informational Version: {infoVersion}");
                }

                _configDb = new ComLibraryConfig();

                // An environment variable replaces the computed default; e.g. setting
                // WORKSPACE_PROXY_FILE makes monitors created afterwards read their ports from
                // that file.
                _proxyFile = DefineConfigEnv(WORKSPACE_PROXY_FILE, _proxyFile);
                _statusPath = DefineConfigEnv(WORKSPACE_STATUS_PATH, _statusPath);

                _executableDirectory = DefineConfigEnv(WORKSPACE_EXECUTABLE_PATH, _executableDirectory);
                _executableName = DefineConfigEnv(WORKSPACE_EXECUTABLE_NAME, _executableName);

                logger.Info("Initialized Workspace configuration");

                _initialized = true;
            }
        }

        

        /// <summary>
        /// Returns the variable's value when it is set and the given default otherwise, and logs
        /// which one was used at debug level.
        /// </summary>
        private static string DefineConfigEnv(string envVal, string defaultVal)
        {
            string envValue = Environment.GetEnvironmentVariable(envVal);

            if (envValue is null)
            {
                logger.Debug(() => $"Default Env: {envVal}={defaultVal}");
            }
            else
            {
                logger.Debug(() => $"Overriding default Env: {envVal}={envValue}");
            }

            return envValue ?? defaultVal;
        }

        private static string GetProxyFilename()
        {
            // Classifies the OS by the lowercase PlatformID name; e.g. 'Win32NT' becomes
            // 'win32nt', which matches neither check and takes the Windows branch.
            var platform = Environment.OSVersion.Platform.ToString().ToLower();
            if (platform.Contains("mac") || platform.Contains("darwin"))
            {
                return Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/Application Support/Data API Proxy/.portInUse");
            }
            else if (platform.Contains("nix") || platform.Contains("nux") || platform.Contains("unix"))
            {
                return Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config/Data API Proxy/.portInUse");
            }
            else
            {
                return Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Refinitiv/Data API Proxy/.portInUse");
            }
        }

        private static string GetExecutablePath()
        {
            var platform = Environment.OSVersion.Platform.ToString().ToLower();
            if (platform.Contains("mac") || platform.Contains("darwin"))
            {
                return Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Applications");
            }
            else if (platform.Contains("nix") || platform.Contains("nux") || platform.Contains("unix"))
            {
                return @"/usr/local/bin";
            }
            else
            {
                // Windows
                return WindowsExePath();
            }
        }

        private static string WindowsExePath()
        {
            // The per-user install entry wins over the machine-wide one. If neither holds an
            // InstallLocation string, a folder under LOCALAPPDATA is assumed.
            string exePath = GetRegistryValue(Registry.CurrentUser, RegistryPath, "InstallLocation");

            if (exePath != null)
            {
                logger.Debug(() => $"Found Workspace details within the [{Registry.CurrentUser}\\{RegistryPath}] registry");

                return exePath;
            }
            else
            {
                exePath = GetRegistryValue(Registry.LocalMachine, RegistryPath, "InstallLocation");

                if (exePath != null)
                {
                    logger.Debug(() => $"Found Workspace details within the [{Registry.LocalMachine}\\{RegistryPath}] registry");

                    return exePath;
                }
            }

            return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "Refinitiv/Refinitiv Workspace");
        }



        /// <summary>
        /// Returns null when the subkey is missing or the value is absent or not a string; the key
        /// is disposed either way.
        /// </summary>
        private static string GetRegistryValue(RegistryKey root, string subKey, string valueName)
        {
            using (var key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// Names the file that WorkspaceSession joins to ExecutableDirectory to launch;
        /// WORKSPACE_EXECUTABLE_NAME can replace it in Init.
        /// </summary>
        private static string GetExecutableName()
        {
            var platform = Environment.OSVersion.Platform.ToString().ToLower();
            if (platform.Contains("mac") || platform.Contains("darwin"))
            {
                return "MELTANO Workspace.app";
            }
            else if (platform.Contains("nix") || platform.Contains("nux") || platform.Contains("unix"))
            {
                return "meltano-workspace";
            }
            else
            {
                return "RefinitivWorkspace.exe";
            }
        }
    }
}
