/*
 * Loads application settings from an XML config file once, on first use of the type, and serves
 * them through static read-only properties. The static constructor parses the file into two
 * tables: appSettings key/value pairs and an optional map of server overrides. String properties
 * return the stored text, or null when a key is absent. Boolean properties convert the text and
 * fall back to a default, and the culture properties build CultureInfo objects from the Language
 * key. Several properties return fixed values and never read the file.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Collections;
using System.Globalization;

namespace LanriVo
{
    public sealed class AppSettings
    {
        /// <summary>
        /// Maps each enabled appSettings key to its value text. It stays empty if the file cannot
        /// be read, so every string lookup then returns null.
        /// </summary>
        private static Hashtable _appSettings = new Hashtable();
        /// <summary>
        /// Maps a server string to its replacement. Null means overrides are off, which differs
        /// from an empty table, where overrides are on but nothing matches.
        /// </summary>
        private static Hashtable _overrideServer = null;

        /// <summary>
        /// Runs once, before any member is first used. Any exception while loading or parsing is
        /// logged and swallowed, so initialization of the type itself does not fail. Settings
        /// gathered before the failure are kept.
        /// </summary>
        static AppSettings()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(AppSettingsFile);

                // Settings load before overrides, so an exception while loading settings skips
                // override loading too and leaves the override map null.
                LoadAppSettings(xmlDoc);
                LoadOverrideServer(xmlDoc);
            }
            catch (Exception ex)
            {
                SysLog.LogError(ex, "AppSettings.ctor");
            }
        }

        /// <summary>
        /// Filters a node down to an element that is switched on. Non-element nodes such as
        /// comments or text return null, and an element with no enable attribute counts as enabled.
        /// An element whose enable value is false in any letter case (false, False, FALSE) returns
        /// null; any other value, including empty, keeps the element.
        /// </summary>
        private static XmlElement GetEnabledElement(XmlNode node)
        {
            if (node == null)
            {
                return null;
            }
            XmlElement element = node as XmlElement;
            if (element == null)
            {
                return null;
            }
            if (!element.HasAttribute("enable"))
            {
                return element;
            }
            string enableValue = node.Attributes.GetNamedItem("enable").Value;
            if( enableValue.ToLower() == "false" )
            {
                return null;
            }

            return element;
        }

        /// <summary>
        /// Copies the direct children of the first appSettings element into the settings table.
        /// Disabled children and children missing either key or value are skipped. A repeated key
        /// overwrites the earlier one, so the last one in the file wins.
        /// </summary>
        private static void LoadAppSettings(XmlDocument xmlDoc)
        {
            // If the document has no appSettings element, Item(0) yields null and the foreach
            // below throws. The static constructor then logs that exception, and no overrides are
            // loaded.
            XmlNode xmlNodeAppSettings = xmlDoc.GetElementsByTagName("appSettings").Item(0);            
            foreach (XmlNode xmlNodeCurrent in xmlNodeAppSettings)
            {
                XmlElement elementCurrent = GetEnabledElement(xmlNodeCurrent);
                if (elementCurrent != null && elementCurrent.HasAttribute("key") && elementCurrent.HasAttribute("value"))
                {
                    string keyName = xmlNodeCurrent.Attributes.GetNamedItem("key").Value;
                    string keyValue = xmlNodeCurrent.Attributes.GetNamedItem("value").Value;
                    _appSettings[keyName] = keyValue;
                }
            }
        }

        /// <summary>
        /// Builds the override map from the first ForceUseBackupServerOverride element only. A
        /// missing or disabled element leaves the map null, which turns overrides off. An enabled
        /// element creates the map even when it has no usable children.
        /// </summary>
        private static void LoadOverrideServer(XmlDocument xmlDoc)
        {
            XmlNodeList xmlNodeListForceUseBackupServerOverride = xmlDoc.GetElementsByTagName("ForceUseBackupServerOverride");
            if (xmlNodeListForceUseBackupServerOverride.Count < 1)
            {
                return;
            }

            XmlNode xmlNodeOverride = xmlNodeListForceUseBackupServerOverride.Item(0);
            XmlElement elementOverride = GetEnabledElement(xmlNodeOverride);            
            if( elementOverride == null )
            {
                return;
            }

            _overrideServer = new Hashtable();
            foreach (XmlNode xmlNodeCurrent in elementOverride.ChildNodes)
            {
                XmlElement elementCurrent = GetEnabledElement(xmlNodeCurrent);            
                // Each child needs both fromServer and toServer to be used. A repeated fromServer
                // keeps the later toServer.
                if (elementCurrent != null && elementCurrent.HasAttribute("fromServer") && elementCurrent.HasAttribute("toServer"))
                {
                    string fromValue = elementCurrent.Attributes.GetNamedItem("fromServer").Value;
                    string toValue = elementCurrent.Attributes.GetNamedItem("toServer").Value;
                    _overrideServer[fromValue] = toValue;
                }
            }
        }        

        /// <summary>
        /// All members are static; the private constructor keeps the class from being instantiated.
        /// </summary>
        private AppSettings()
        {
        }

        /// <summary>
        /// The path joins the application path from Services, a backslash and the file name, with
        /// no existence check. A missing file therefore shows up only as the error logged by the
        /// static constructor.
        /// </summary>
        private static string AppSettingsFile
        {
            get
            {
                return Services.VALSAFENApplicationPath + "\\SStorage.exe.config";
            }
        }

        /// <summary>
        /// Returns the stored text for an exact, case-sensitive key match, or null when the key is
        /// absent or loading failed.
        /// </summary>
        public static string GetSettings(string nameSection)
        {
            return (string)_appSettings[nameSection];
        }

        /// <summary>
        /// An absent key gives defaultValue. A present value goes through Convert.ToBoolean, which
        /// accepts only true or false in any letter case and throws FormatException for text such
        /// as yes or 1.
        /// </summary>
        private static bool GetSettingsBoolean(string nameSection, bool defaultValue)
        {
            object value = GetSettings(nameSection);
            return value != null ? Convert.ToBoolean(value) : defaultValue;
        }

        /// <summary>
        /// A missing key reads as false.
        /// </summary>
        private static bool GetSettingsBoolean(string nameSection)
        {
            return GetSettingsBoolean(nameSection, false);
        }

        public static string DefaultFolder
        {
            get { return GetSettings("DefaultFolder"); }
        }

        public static string StandardIcon
        {
            get { return GetSettings("StandardIcon"); }
        }

        public static string LiveProtectIcon
        {
            get { return GetSettings("LiveProtectIcon"); }
        }

        public static string LocalBackupIcon
        {
            get { return GetSettings("LocalBackupIcon"); }
        }

        public static bool EnableLiveProtect
        {
            get { return GetSettingsBoolean("EnableLiveProtect"); }
        }

        public static bool EnableAutoUpdate
        {
            get { return GetSettingsBoolean("EnableAutoUpdate"); }
        }

        public static bool ShowLanguageMenu
        {
            get { return GetSettingsBoolean("ShowLanguageMenu"); }
        }
        
        public static bool ShowWizardMenu
        {
            get { return GetSettingsBoolean("ShowWizardMenu"); }
        }

        public static bool EncryptPassword
        {
            get { return GetSettingsBoolean("EncryptPassword"); }
        }

        public static bool ShowLocalBackup
        {
            get { return false; } // no more LocalBackup
        }

        public static bool ShowSplash
        {
            get { return GetSettingsBoolean("ShowSplash"); }
        }

        public static bool EnableTrialAccountCreation
        {
            get { return GetSettingsBoolean("EnableTrialAccountCreation"); }
        }

        public static string ApplicationName
        {
            get { return GetSettings("ApplicationName"); }
        }

        public static string CustomerTypeCode
        {
            get { return GetSettings("CustomerTypeCode"); }
        }

        public static string ApplicationCaption
        {
            get { return GetSettings("ApplicationCaption"); }
        }

        public static bool IsV3Release
        {
            get { return false; }
        }

        /// <summary>
        /// Always the V4 value; it is not read from the configuration file.
        /// </summary>
        public static ConfigurationType ConfigurationType
        {
            get
            {
                return ConfigurationType.VALSAFEN_V4;
            }
        }


        public static string UrlWSUsers
        {
            get { return GetSettings("UrlWSUsers"); }
        }

        public static string UrlWSUserService
        {
            get { return GetSettings("UrlWSUserService"); }
        }

        public static string UrlUpgrade
        {
            get { return GetSettings("UrlUpgrade"); }
        }

        public static string UrlPMUOrder
        {
            get { return GetSettings("UrlPMUOrder"); }
        }

        public static string UrlPartnerCreateAccount
        {
            get { return GetSettings("UrlPartnerCreateAccount"); }
        }

        /// <summary>
        /// Unlike the other boolean settings, Debug defaults to true when the key is missing.
        /// </summary>
        public static bool Debug
        {
            get { return GetSettingsBoolean("Debug", true); }
        }

        /// <summary>
        /// Reads the key ImagesPath, which differs from the property name.
        /// </summary>
        public static string ImagePath
        {
            get { return GetSettings("ImagesPath"); }
        }

        /// <summary>
        /// Passes a server string through the override table. Null yields null, and with overrides
        /// off or no matching entry the input comes back unchanged. Example: with an entry from a
        /// to b, a returns b and c returns c. Each of the three outcomes writes a trace line.
        /// </summary>
        public static string GetServerOverride(string fromServer)
        {
            if (fromServer == null)
            {
                return null;
            }

            if (_overrideServer == null)
            {
                SysLog.Trace("ServerOverride disabled. Using url {0}.", fromServer);
                return fromServer;
            }
            
            object value = _overrideServer[fromServer];
            if (value == null)
            {
                SysLog.Trace("ServerOverride enabled. Url {0} not override.", fromServer);
                return fromServer;
            }

            SysLog.Trace("Override UserIp from {0} to {1}.", fromServer, value);
            return (string)value;
        }

        public static string UrlOnlineHelp
        {
            get { return GetSettings("UrlOnlineHelp"); }
        }

        public static string UrlMyAccountPage
        {
            get { return GetSettings("UrlMyAccountPage"); }
        }

        public static string UrlWSBCreateAccount
        {
            get { return GetSettings("UrlWSBCreateAccount"); }
        }

        /// <summary>
        /// Reads the key BetaFeedbackURL, which differs from the property name.
        /// </summary>
        public static string UrlBetaFeedback
        {
            get { return GetSettings("BetaFeedbackURL"); }
        }

        public static string UrlOnlineSupport
        {
            get { return GetSettings("UrlOnlineSupport"); }
        }

        public static bool EnableSound
        {
            get { return GetSettingsBoolean("EnableSound", false); }
        }

        /// <summary>
        /// Gets culture of configured language.
        /// </summary>
        public static CultureInfo Culture
        {
            // Example: Language en-US first builds a specific culture, which is not neutral and is
            // longer than two characters, so the result becomes the neutral en built from the
            // first two letters. Language fr stays fr, and no Language key yields the invariant
            // culture. An unrecognized name makes the CultureInfo constructor throw, and this
            // getter does not catch it.
            get
            {
                CultureInfo result = CultureInfo.InvariantCulture;
                string language = GetSettings("Language");
                if (language != null)
                {
                    result = new CultureInfo(language);
                }
                if (!result.IsNeutralCulture && language != null && language.Length > 2)
                {
                    result = new CultureInfo(language.Substring(0, 2));
                }
                return result;
            }
        }

        /// <summary>
        /// Gets culture of configured language.
        /// </summary>
        /// <remarks>
        /// Difference from Cutlure is result for languages with no dependent
        /// cultures (e.g. hebrew, greek).
        /// </remarks>
        public static CultureInfo SpecificCulture
        {
            // Works the opposite way from Culture. A neutral name such as fr is turned into a
            // specific culture by CreateSpecificCulture, while a specific name such as en-US is
            // returned as is. No Language key yields the invariant culture.
            get
            {
                CultureInfo result = CultureInfo.InvariantCulture;
                string language = GetSettings("Language");
                if (language != null)
                {
                    result = new CultureInfo(language);
                }
                if (result.IsNeutralCulture)
                {
                    result = CultureInfo.CreateSpecificCulture(result.Name);
                }
                return result;
            }
        }

        /// <summary>
        /// The time and date patterns are fixed, here a 12-hour clock with an AM/PM designator.
        /// They do not follow Culture or SpecificCulture.
        /// </summary>
        public static string TimeFormat
        {
            get
            {
                return "hh:mm tt";
            }
        }

        public static string ShortDateFormat
        {
            get 
            { 
                return "MM/dd/yyyy";
            }
        }

        public static string LongDateFormat
        {
            get
            {
                return "dddd dd MMMM yyyy";
            }
        }

        public static string TempDir
        {
            get
            {
                // Null when the TempDir key is absent.
                return GetSettings("TempDir");
            }
        }
    }
}
