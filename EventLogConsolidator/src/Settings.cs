/*
 * Exposes application settings as static properties backed by one lazily created
 * Properties.AppSettings object, plus an in-memory map of when each tab was last viewed. Getters
 * call CheckLoadSettings to load on first use. Setters take _lock, load if needed, and change only
 * the in-memory object, so values reach disk only when SaveSettings runs. LoadSettings re-applies
 * the Autostart registry entry and parses the stored tab dates into _tabLastViewed; SaveSettings
 * joins the map back into one string, saves, and parses it again. One reentrant lock guards
 * loading, setters and the map, so a setter may call CheckLoadSettings while already holding it.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using static DataLayer.Logging;
using Microsoft.Win32;
using System.Data.Common;
using System.Collections.Generic;

namespace EventLogConsolidator
{
    /// <summary>
    /// The Settings class makes application configuration settings available as static properties.
    /// It is thread-safe and able to reload the settings with a call to CheckLoadSettings()
    /// </summary>
    public static class Settings
    {
	    /// <summary>
	    /// Value name of the entry under the current user's Run key that starts the app at logon.
	    /// </summary>
	    private const string REG_VAL_NAME = "ValteMexEventLogConsolidator";
	    private const string REG_RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
	    /// <summary>
	    /// Fixed limit returned by MaxServersCount. It is not read from the stored settings.
	    /// </summary>
	    private const int MaximumServerCount = 5;

        /// <summary>
        /// Guards creation of _settings, every setter, LoadSettings, SaveSettings and the tab map.
        /// Getters read _settings after CheckLoadSettings returns, outside the lock.
        /// </summary>
        private static readonly object _lock = new object();
        private static Properties.AppSettings _settings;
        /// <summary>
        /// Keys compare case-insensitively. MarkTabAsViewed and LoadSettings also store them
        /// trimmed and lowercased.
        /// </summary>
        private static Dictionary<string, DateTime> _tabLastViewed = new Dictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);


        public static int LoggingLevel
        {
            get 
            {
                CheckLoadSettings();
                return _settings.LoggingLevel;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    // Clamps the level to 0..5, so 9 stores 5 and -2 stores 0. The clamped level
                    // is also pushed to the logger at once.
                    int level = Math.Max(value, 0);
                    level = Math.Min(5, level);
                    _settings.LoggingLevel = level;
                    DataLayer.Logging.UpdateLevel(level);
                }
            }
        }

        public static int WindowX
        {
            get
            {
                CheckLoadSettings();
                return _settings.WindowX;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.WindowX = value;
                    // Setting either coordinate marks the position for restoring. No setter here
                    // clears that flag.
                    _settings.RestoreWindowLoc = true;
                }
            }
        }

        public static int WindowY
        {
            get
            {
                CheckLoadSettings();
                return _settings.WindowY;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.WindowY = value;
                    _settings.RestoreWindowLoc = true;
                }
            }
        }

        public static bool RestoreWindowLoc
        {
            get
            {
                CheckLoadSettings();
                return _settings.RestoreWindowLoc;
            }
        }

        public static bool SoftwareGraphicsOverride
        {
            get
            {
                CheckLoadSettings();
                return _settings.SoftwareGraphicsOverride;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.SoftwareGraphicsOverride = value;
                }
            }
        }

        public static bool ShowDebugWindowOnError
        {
            get
            {
                CheckLoadSettings();
                return _settings.ShowDebugWindowOnError;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.ShowDebugWindowOnError = value;
                }
            }
        }

        public static bool ShowTrayNotifications
        {
            get
            {
                CheckLoadSettings();
                return _settings.ShowTrayNotifications;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.ShowTrayNotifications = value;
                }
            }
        }

        public static bool DoNotShowMyEvents
        {
            get
            {
                CheckLoadSettings();
                return _settings.DoNotShowMyEvents;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.DoNotShowMyEvents = value;
                }
            }
        }

        public static string DataFileLocation
        {
            get 
            {
                CheckLoadSettings();
                return _settings.DataFile;
            }
        }

        /// <summary>
        /// Always 5, whatever the loaded settings hold.
        /// </summary>
        public static int MaxServersCount
        {
            get { return MaximumServerCount; }
        }

        public static bool IsCachingEnabled
        {
            get
            {
                CheckLoadSettings();
                return _settings.IsCachingEnabled;
            }
        }

        public static bool IsHistoryEnabled
        {
            get
            {
                CheckLoadSettings();
                return _settings.IsHistoryEnabled;
            }
        }

        public static int UIPollingInterval
        {
            get 
            {
                CheckLoadSettings();
                return _settings.UIPollingInterval;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.UIPollingInterval = value;
                }
            }
        }

        public static int HistoricalIntervalIndex
        {
            get
            {
                CheckLoadSettings();
                return _settings.HistoricalIntervalIndex;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    _settings.HistoricalIntervalIndex = value;
                }
            }
        }

        public static bool Autostart
        {
            get
            {
                CheckLoadSettings();
                return _settings.Autostart;
            }
            set
            {
                lock (_lock)
                {
                    CheckLoadSettings();
                    // Changes the HKCU Run entry immediately, unlike the other setters, which wait
                    // for SaveSettings. The value is the quoted assembly path, so a path with
                    // spaces stays one command.
                    using (var key = Registry.CurrentUser.OpenSubKey(REG_RUN_KEY, true))
                    {
                        if (value)
                        {
                            key.SetValue(REG_VAL_NAME, "\"" + typeof(Settings).Assembly.Location + "\"");
                        }
                        else if (key.GetValueNames().Contains(REG_VAL_NAME))
                        {
                            // The value is deleted only when it exists, so turning off an absent
                            // entry changes nothing.
                            key.DeleteValue(REG_VAL_NAME);
                        }
                    }
                    // The stored flag is updated only after the registry step, so an exception
                    // there leaves it unchanged.
                    _settings.Autostart = value;
                }

            }
        }

        public static bool HideScriptErrors
        {
            get
            {
                CheckLoadSettings();
                return _settings.HideScriptErrors;
            }
        }

        public static DateTime DateTabLastViewed(string tabName)
        {
            // Returns MinValue for an unknown tab, or before any settings have loaded. The lookup
            // does not trim, so callers must pass the name without surrounding spaces to match
            // keys stored by MarkTabAsViewed.
            DateTime retVal = DateTime.MinValue;
            lock (_lock)
            {
                if (_tabLastViewed.ContainsKey(tabName))
                {
                    retVal = _tabLastViewed[tabName];
                }
            }
            return retVal;
        }

        public static void MarkTabAsViewed(string tabName)
        {
            lock (_lock)
            {
                // Loads first, so a first-time load cannot afterwards replace the map and discard
                // the entry made below.
                CheckLoadSettings();
                if (_tabLastViewed == null)
                {
                    _tabLastViewed = new Dictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);
                }
                string tab = string.Empty;
                if (tabName != null)
                {
                    // For example, " Events " is stored under "events". Null or blank names are
                    // ignored.
                    tab = tabName.Trim().ToLowerInvariant();
                }
                if (tab.Length > 0)
                {
                    // Records the local time of the view. It reaches disk only through
                    // SaveSettings.
                    _tabLastViewed[tab] = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Creates and loads the settings object on first use.
        /// </summary>
        public static void CheckLoadSettings()
        {
            lock (_lock)
            {
                if (_settings == null)
                {
                    // Reload fills the new object from persisted values before LoadSettings parses
                    // them.
                    _settings = new Properties.AppSettings();
                    _settings.Reload();
                    // Runs inside the lock and after _settings is assigned, so the Autostart
                    // getter and setter called by LoadSettings find a non-null object and do not
                    // start loading again.
                    LoadSettings();
                }
            }
        }

        /// <summary>
        /// Loads the settings file.
        /// </summary>
        private static void LoadSettings()
        {
            lock(_lock)
            {
                try
                {
					//HACK: Add code to this constructor very carefully.  Settings.Default.PropertyChanged has
					// thrown an exception once due to a call to Settings.Autostart (asking for the value of an
					// uninitialized variable).  This should not be too big of a problem because it is designed
					// to blow the settings away if there is a problem.  In this case all the old data would be
					// blown away.  Also, the problem was hit when the old version was uninstalled but then it
					// was perfectly fine to reinstall and not have the original exception.
	                Autostart = Autostart;
					// The stored format is entries joined by '|', each written as "name=date
					// text". A null value leaves the current map untouched.
					if (_settings.TabDates != null)
					{
						Dictionary<string, DateTime> tempTabData = new Dictionary<string,DateTime>(StringComparer.CurrentCultureIgnoreCase);
						// An empty string splits into one empty row, which ends up as key "" with
						// MinValue.
						string[] rows = _settings.TabDates.Trim().Split('|');
						foreach (string row in rows)
						{
							// For example, "events=<date text>" yields tab "events". A row with no
							// '=' keeps an empty date string.
							string[] data = row.Trim().Split('=');
							string tabName = string.Empty;
							string dateString = string.Empty;
							if (data.Length > 0 && data[0] != null)
							{
								tabName = data[0].Trim().ToLowerInvariant();
							}
							if (data.Length > 1 && data[1] != null)
							{
								dateString = data[1].Trim().ToLowerInvariant();
							}
							DateTime tempDate = DateTime.MinValue;
							// Missing or unparsable dates stay MinValue. Parsing uses the current
							// culture, matching the ToString call in SaveSettings.
							DateTime.TryParse(dateString, out tempDate);
							// Indexer assignment means a repeated tab name keeps the last row's
							// date instead of throwing.
							tempTabData[tabName] = tempDate;
						}
						// The map is replaced only after every row parses, so a failure midway
						// does not leave a half-built map behind.
						_tabLastViewed = tempTabData;
					}
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
					// Any failure, including one in the Autostart step, discards all tab dates.
					_tabLastViewed = new Dictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Stores the tab view dates in the Settings object, saves it to disk and reloads it
        /// </summary>
        public static void SaveSettings()
        {
            // Under the same lock as the readers, so the map is not changed while it is written.
            lock (_lock)
            {
				// *** Making changes to these settings affects the data stored in the local settings file.  Changing something to the
				//		settings object will not trigger a save on the file.
                if (_tabLastViewed != null)
                {
                    // For example, two entries become "events=<date>|alerts=<date>" once the
                    // trailing '|' is trimmed.
                    string values = string.Empty;
                    foreach (KeyValuePair<string, DateTime> pair in _tabLastViewed)
                    {
                        // DateTime.ToString formats with the current culture, so LoadSettings can
                        // parse the value back only under the same culture.
                        values += pair.Key.Trim().ToLowerInvariant() + "=" + pair.Value.ToString() + "|";
                    }
                    if (values.EndsWith("|"))
                    {
                        values = values.TrimEnd('|');
                    }
                    _settings.TabDates = values;
                }
                // Save persists every in-memory change, including setter values made since the
                // last save.
                _settings.Save();
                LoadSettings(); // reload to pick up any changes to the settings outside of the UI
            }
        }

		/// <summary>
		/// Encrypts passed string
		/// </summary>
		/// <param name="data">Data to be encrypted</param>
		/// <returns>an encrypted string</returns>
		private static string EncryptData(string data)
		{
			string retVal = string.Empty;
			if (!string.IsNullOrEmpty(data))
			{
				try
				{
					byte[] bytesData = Encoding.UTF8.GetBytes(data);
					// DPAPI with CurrentUser scope and no extra entropy means only the same
					// Windows user account can unprotect the result.
					byte[] encrypted = ProtectedData.Protect(bytesData, null, DataProtectionScope.CurrentUser);
					// Base64 turns the binary ciphertext into storable text. On any failure the
					// result stays an empty string.
					retVal = Convert.ToBase64String(encrypted);
				}
                catch (CryptographicException ex)
                {
                    Log.Error(@"Failed to encrypt password. Please make sure the registry key ""HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"" contains valid value AppData.", ex);
                }
                catch { }
			}
			return retVal;
		}

		/// <summary>
		/// Decrypts passed string
		/// </summary>
		/// <param name="data">Data to be decrypted</param>
		/// <returns>a decrypted string</returns>
		private static string DecryptData(string data)
		{
			string retVal = string.Empty;
			if (!string.IsNullOrEmpty(data))
			{
				try
				{
					// Reverses EncryptData by decoding Base64, unprotecting for the current user,
					// then decoding UTF-8. Bad Base64, or data protected for another user, is
					// logged and yields an empty string.
					byte[] encoded = Convert.FromBase64String(data);
					byte[] bytes = ProtectedData.Unprotect(encoded, null, DataProtectionScope.CurrentUser);
					retVal = Encoding.UTF8.GetString(bytes);
				}
				catch (Exception ex)
				{
					Log.Error(ex.Message);
				}
			}
			return retVal;
		}
    }
}
