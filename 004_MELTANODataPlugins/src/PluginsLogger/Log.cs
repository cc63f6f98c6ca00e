/*
 * Sets up and adjusts NLog for the library. The first use of Log installs a default asynchronous
 * file target when no NLog configuration exists. Level rewrites the level range of every rule in
 * the current configuration. Output replaces the whole configuration with one that sends log
 * events to a caller-supplied callback.
 */
using System;
using NLog;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog.Config;

namespace MELTANO.Data.Plugins.PluginsLogger
{
    public static class Log
    {
        private static readonly NLog.Logger logger = DefineDefaultLogTarget();
        /// <summary>
        /// Off means the level was never set; in that case Output uses Info, and the log text shows
        /// &lt;default&gt;.
        /// </summary>
        private static LogLevel _level = LogLevel.Off;

        internal static MethodCallTarget MethodTarget { get; set; }
        private static Action<LogEventInfo, object[]> Method { get; set; }

        internal static void Register()
        {
            logger.Info("Registering log system");
        }
        public static LogLevel Level
        {
            get
            {
                return _level;

            }
            set
            {
                // Each rule's range becomes value through Fatal, and ReconfigExistingLoggers makes
                // loggers that already exist pick up the change. Setting Level after Output
                // therefore also changes the callback rule.
                if (_level != value)
                {
                    foreach (var rule in LogManager.Configuration.LoggingRules)
                    {
                        logger.Info($"Changed min log level from: {(_level != LogLevel.Off ? _level.ToString() : "<default>")} to {value} for rule:{Environment.NewLine}\t{rule}");
                        rule.SetLoggingLevels(value, LogLevel.Fatal);
                    }
                    _level = value;

                    LogManager.ReconfigExistingLoggers();
                }
            }
        }

        public static Action<LogEventInfo, object[]> Output
        {
            get
            {
                return Method;
            }
            set
            {
                // A null callback is ignored, and the current configuration stays in place.
                if (value != null)
                {
                    Method = value;
                    MethodTarget = new MethodCallTarget("RDPTarget", value);

                    var config = new LoggingConfiguration();
                    // if the log level is Off, we default to Info for the callback. Else it stays the same.
                    var callBackMinLvl = (Level == LogLevel.Off) ? LogLevel.Info : Level;
                    config.AddRule(callBackMinLvl, LogLevel.Fatal, MethodTarget);

                    // Replacing the configuration drops every earlier target, including the
                    // default file target, so only the callback receives events.
                    LogManager.Configuration = config;
                }
            }
        }

        internal static NLog.Logger DefineDefaultLogTarget()
        {
            if (LogManager.Configuration == null)
            {
                // One file per process, named with the process id, written through an async
                // wrapper from Info upward.
                FileTarget target = new FileTarget("logfile")
                {
                    FileName = "RDPLog_${processId}.log",
                    Layout = "${longdate}|${level}|${logger}|${threadid}|${message}${onexception:${newline}${exception:format=tostring}}"
                };
                var wrapper = new AsyncTargetWrapper { WrappedTarget = target };
                var config = new LoggingConfiguration();
                config.AddRule(LogLevel.Info, LogLevel.Fatal, wrapper);

                LogManager.Configuration = config;
            }
            return LogManager.GetCurrentClassLogger();
        }
    }
}
