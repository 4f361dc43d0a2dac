using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DataLayer.BinaryLogic;
using DataLayer.Data;
using static DataLayer.Logging;

namespace EventLogConsolidator
{
    /// <summary>
    /// Reads and writes the user data file (servers, alerts, custom filters, log types, sources)
    /// and the predefined alerts file. Passwords are stored only DPAPI-encrypted.
    /// </summary>
    public static class DataSaveHelper
    {
        /// <summary>
        /// The alerts of the file, or null when there is none or it cannot be read.
        /// </summary>
        public static List<AlertDescriptor> LoadPredefinedAlerts(string path)
        {
            XElement root = Load(path);
            try
            {
                return root == null ? null : ReadAlerts(root);
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Can not read predefined alerts {0}", path), e);
                return null;
            }
        }

        public static void LoadUsersData(string path, out List<ServerInformation> servers, out List<AlertDescriptor> alerts,
                                         out List<CustomFilter> filters, out List<string> logTypes, out List<string> sources)
        {
            servers = null;
            alerts = null;
            filters = null;
            logTypes = null;
            sources = null;
            XElement root = Load(path);
            if (root == null)
            {
                return;
            }
            try
            {
                servers = Section(root, "Servers").Elements("Server").Select(s => new ServerInformation
                {
                    Host = (string)s.Attribute("Host"),
                    PollingInterval = (TimeSpan)s.Attribute("PollingInterval"),
                    MaxHistory = (TimeSpan)s.Attribute("MaxHistory"),
                    Credentials = new UserCredentials
                    {
                        Domain = (string)s.Attribute("Domain"),
                        Name = (string)s.Attribute("User"),
                        EncryptedPassword = (string)s.Attribute("Password")
                    }
                }).ToList();
                alerts = ReadAlerts(Section(root, "Alerts"));
                filters = Section(root, "Filters").Elements("Filter").Select(ReadFilter).ToList();
                logTypes = Section(root, "LogTypes").Elements("LogType").Select(e => e.Value).ToList();
                sources = Section(root, "Sources").Elements("Source").Select(e => e.Value).ToList();
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Can not read user data {0}", path), e);
                servers = null;
                alerts = null;
                filters = null;
                logTypes = null;
                sources = null;
            }
        }

        public static void SaveUserData(string path, List<ServerInformation> servers, List<AlertDescriptor> alerts,
                                        List<CustomFilter> filters, List<string> logTypes, List<string> sources)
        {
            var root = new XElement("UserData",
                new XElement("Servers", servers.Select(s => new XElement("Server",
                    new XAttribute("Host", s.Host ?? string.Empty),
                    new XAttribute("Domain", s.Credentials.Domain ?? string.Empty),
                    new XAttribute("User", s.Credentials.Name ?? string.Empty),
                    new XAttribute("Password", s.Credentials.EncryptedPassword),
                    new XAttribute("PollingInterval", s.PollingInterval),
                    new XAttribute("MaxHistory", s.MaxHistory)))),
                new XElement("Alerts", alerts.Select(a => new XElement("Alert",
                    new XAttribute("EventID", a.EventID),
                    new XAttribute("Source", a.Source ?? string.Empty),
                    new XAttribute("Level", a.Level ?? string.Empty),
                    new XAttribute("LogType", a.LogType ?? string.Empty),
                    new XAttribute("Description", a.Description ?? string.Empty),
                    new XAttribute("Alert", a.Alert),
                    new XAttribute("Silenced", a.Silenced),
                    new XAttribute("IsDefault", a.IsDefault)))),
                new XElement("Filters", filters.Select(f => new XElement("Filter",
                    new XAttribute("Name", f.Name ?? string.Empty),
                    new XAttribute("IsCustom", f.IsCustom),
                    f.Conditions.Select(c => new XElement("Condition",
                        new XAttribute("Column", c.LeftOperational),
                        new XAttribute("Value", c.RightOperational ?? string.Empty)))))),
                new XElement("LogTypes", logTypes.Select(l => new XElement("LogType", l))),
                new XElement("Sources", sources.Select(s => new XElement("Source", s))));
            root.Save(path);
        }

        private static XElement Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return XDocument.Load(path).Root;
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Can not read {0}", path), e);
                return null;
            }
        }

        private static XElement Section(XElement root, string name)
        {
            return root.Element(name) ?? new XElement(name);
        }

        private static List<AlertDescriptor> ReadAlerts(XElement alerts)
        {
            return alerts.Elements("Alert").Select(a => new AlertDescriptor
            {
                EventID = (long)a.Attribute("EventID"),
                Source = (string)a.Attribute("Source"),
                Level = (string)a.Attribute("Level"),
                LogType = (string)a.Attribute("LogType"),
                Description = (string)a.Attribute("Description"),
                Alert = (bool?)a.Attribute("Alert") ?? false,
                Silenced = (bool?)a.Attribute("Silenced") ?? false,
                IsDefault = (bool?)a.Attribute("IsDefault") ?? false
            }).ToList();
        }

        private static CustomFilter ReadFilter(XElement element)
        {
            var filter = new CustomFilter { Name = (string)element.Attribute("Name"), IsCustom = (bool)element.Attribute("IsCustom") };
            filter.Conditions.AddRange(element.Elements("Condition").Select(c => new CustomCondition(
                (FilterColums)Enum.Parse(typeof(FilterColums), (string)c.Attribute("Column")), Operand.Is, (string)c.Attribute("Value"))));
            return filter;
        }
    }
}
