/*
 * Gives the assembly one log4net logger, configures log4net from a file next to the assembly, and
 * lets the root logging level be changed at run time from an integer setting.
 */
using System;
using log4net;
using log4net.Repository.Hierarchy;
using log4net.Core;
using System.IO;
using System.Reflection;

namespace DataLayer
{
    public static class Logging
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Logging));

        private static string configPath;

        /// <summary>
        /// Built once on first use from the assembly location plus ".config", e.g.
        /// C:\app\DataLayer.dll gives C:\app\DataLayer.dll.config.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                if (string.IsNullOrEmpty(configPath))
                {
                    configPath = Assembly.GetExecutingAssembly().Location + ".config";
                }
                return configPath;
            }
        }

        public static ILog Log
        {
            get { return log; }
        }

        public static void InitLogger()
        {
            InitLogger(new FileInfo(ConfigPath));
        }

        private static void InitLogger(FileInfo file)
        {
            // ConfigureAndWatch also reapplies the file whenever it changes on disk.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(file);
        }

        /// <summary>
        /// Only the root level of the default repository changes. If that repository is not a
        /// Hierarchy nothing happens, and any exception is only logged at Debug.
        /// </summary>
        public static void UpdateLevel(int level)
        {
            try
            {
                Hierarchy h = LogManager.GetRepository() as Hierarchy;
                if (h != null)
                {
                    h.Root.Level = GetLoggingLevel(level);
                }
            }
            catch (Exception e)
            {
                Log.Debug("Error occured during changing logging level." + e.Message);
            }
        }

        /// <summary>
        /// An integer that matches no LogLevel case keeps the initial Off, which silences logging;
        /// Debugs maps to All rather than Debug.
        /// </summary>
        private static log4net.Core.Level GetLoggingLevel(int level)
        {
            Level newLevel = log4net.Core.Level.Off;
            switch (level)
            {
                case (int)LogLevel.Off:
                    newLevel = log4net.Core.Level.Off;
                    break;
                case (int)LogLevel.Errors:
                    newLevel = log4net.Core.Level.Error;
                    break;
                case (int)LogLevel.Warnings:
                    newLevel = log4net.Core.Level.Warn;
                    break;
                case (int)LogLevel.Informationals:
                    newLevel = log4net.Core.Level.Info;
                    break;
                case (int)LogLevel.Debugs:
                    newLevel = log4net.Core.Level.All;
                    break;
            }

            return newLevel;
        }
    }
}
