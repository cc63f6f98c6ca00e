/*
 * Manages the library's NLog configuration. When the class is first used, it installs an
 * async-wrapped file target for Info through Fatal, unless some configuration already exists.
 * Setting Level changes the minimum level on every rule of the current configuration and refreshes
 * existing loggers. Setting Output replaces the whole configuration with a single method-call
 * target. That target uses the current Level, or Info when Level was never set. Level can be set
 * before or after Output: either way the rule that is active ends up at that level.
 */
using System;
using NLog;
using NLog.Targets;
using NLog.Layouts;
using NLog.Targets.Wrappers;
using NLog.Config;

namespace MELTANO.Data
{
    public static class Log
    {
        //https://github.com/NLog/NLog/wiki/Getting-started
        private static readonly Logger logger = DefineDefaultLogTarget();
        /// <summary>
        /// The body only logs, but calling it forces the static logger field above to be
        /// initialized, which runs DefineDefaultLogTarget.
        /// </summary>
        internal static void Register() { logger.Info("Registering log system"); }

        /// <summary>
        /// Off means the caller has not chosen a level; it is shown as "&lt;default&gt;" and Output
        /// then falls back to Info.
        /// </summary>
        private static LogLevel _level = LogLevel.Off;
        public static LogLevel Level
        {
            get => _level;
            set
            {
                // Setting the same level again does nothing and logs nothing.
                if (_level != value)
                {
                    foreach (var rule in LogManager.Configuration.LoggingRules)
                    {
                        logger.Info($"Changed min log level from: {(_level == LogLevel.Off ? "<default>" : _level.ToString())} to {value} for rule:{System.Environment.NewLine}\t{rule}");
                        // Each rule now passes everything from the chosen level up to Fatal,
                        // whichever configuration is current.
                        rule.SetLoggingLevels(value, LogLevel.Fatal);
                    }
                    _level = value;
                    // Loggers that were already created keep their old rules until this call.
                    LogManager.ReconfigExistingLoggers();
                }
            }
        }

        internal static MethodCallTarget MethodTarget { get; set; }
        private static Action<LogEventInfo, object[]> Method { get; set; }
        public static Action<LogEventInfo, object[]> Output
        {
            get => Method;
            set
            {
                // A null value is ignored, so the previous target and configuration stay in place.
                if (value != null)
                {
                    Method = value;
                    MethodTarget = new MethodCallTarget("RDPTarget", value);
                    LoggingConfiguration newConfig = new LoggingConfiguration();
                    // For example, if Level was never set the rule is Info..Fatal; after Level =
                    // Debug it is Debug..Fatal.
                    LogLevel minLogLevel = (Level == LogLevel.Off) ? LogLevel.Info : Level; 
                    newConfig.AddRule(minLogLevel, LogLevel.Fatal, MethodTarget, "*");
                    // The new configuration replaces the default file target entirely, so log
                    // output goes only to the supplied method.
                    LogManager.Configuration = newConfig;
                }
            }
        }

        // https://github.com/NLog/NLog/wiki/Using-AsyncTargetWrapper
        static internal Logger DefineDefaultLogTarget()
        {
            // A configuration that NLog already loaded or that was set before this point is left
            // untouched.
            if (LogManager.Configuration == null) // Not defined by users
            {
                // NLog expands ${processId} when writing, so each process writes to its own file.
                var f = new FileTarget("logfile") { FileName = "RDPLog_" + "${processId}" + ".log" };
                f.Layout = "${longdate}|${level}|${logger}|${threadid}|${message}" + "${onexception:${newline}${exception:format=tostring}}";
                // File writes happen on a background queue, so logging calls don't wait on disk
                // I/O.
                var asyncFile = new AsyncTargetWrapper { WrappedTarget = f };
                var config = new LoggingConfiguration();
                config.AddRule(LogLevel.Info, LogLevel.Fatal, asyncFile, "*");
                LogManager.Configuration = config;
            }
                // A logger is returned whether or not the default configuration was installed.
                return LogManager.GetCurrentClassLogger();
        }
    }
}
