/*
 * Carries an application's settings across an upgrade of its installer by moving values from the
 * old Web.config into the newly installed configuration files. BackupWebConfig runs first: it
 * stores an MD5 of SampleWeb.config in SAMPLECONFIGHASH, copies Web.config to a timestamped backup
 * and records that path in RENAMEDCONFIGNAME. GetPropertiesFromWebConfig then reads each setting's
 * attribute from the backup into an installer property and deletes Web.config.
 * SetPropertiesToNewConfigurationFile either moves the backup back, when the new SampleWeb.config
 * hash matches, or writes those properties into the new Web.config, and in both cases into
 * appsettings.json. RollbackRenamedWebConfig reads the CustomActionData built during the backup
 * and moves the backup back if Web.config is gone.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using WixToolset.Dtf.WindowsInstaller;

namespace Mimerex.WIX
{

    public class ConfigHelper
    {
        /// <summary>
        /// One bit per installed application, so a setting's IgnoredBy mask can name several
        /// applications at once; GetApplication maps the installer's Name property onto one of
        /// these values.
        /// </summary>
        [Flags]
        private enum Application : short
        {
            None = 0,
            WebApp = 1 << 0,
            AmWs = 1 << 1,
            RestApi = 1 << 2,
            CaWs = 1 << 3,
        }

        /// <summary>
        /// AmWs is the only flag left out, so settings marked with this mask are read only for the
        /// AmWs application. An unrecognised name skips them too, as IsIgnored shows.
        /// </summary>
        private static readonly Application WebAppRestApiCaWs = Application.WebApp | Application.RestApi | Application.CaWs;

        /// <summary>
        /// Chooses which new file a setting is written to; reading always comes from the backed-up
        /// Web.config through ConfigPath, whatever the target.
        /// </summary>
        private enum TargetFile : short
        {
            WebConfig,
            AppsettingsJson
        }

        /// <summary>
        /// Links one installer property to where its value sits in the old Web.config (ConfigPath
        /// plus attribute) and, for appsettings.json targets, to its dot-separated JsonPath;
        /// JsonPath is null for settings written back to Web.config.
        /// </summary>
        private class ConfigSetting
        {
            public string WixPropertyName { get; set; }
            public string ConfigPath { get; set; }
            public string ConfigAttributeName { get; set; }
            public string JsonPath { get; set; }
            public Dictionary<string, string> AdditionalAttributesForCreate { get; set; }
            public TargetFile Target { get; set; }
            public Application IgnoredBy { get; set; }

            public ConfigSetting(string wixPropertyName, string configPath, string configAttributeName, string jsonPath, Dictionary<string, string> additionalAttributesForCreate = null, TargetFile target = TargetFile.AppsettingsJson, Application ignoredBy = Application.None)
            {
                WixPropertyName = wixPropertyName;
                ConfigPath = configPath;
                ConfigAttributeName = configAttributeName;
                JsonPath = jsonPath;
                // A null dictionary becomes an empty one so SetConfigAttributeValue can loop over
                // it without a null check.
                AdditionalAttributesForCreate = additionalAttributesForCreate ?? new Dictionary<string, string>();
                Target = target;
                IgnoredBy = ignoredBy;
            }
        }

        /// <summary>
        /// Every entry is read in GetPropertiesFromWebConfig and every entry is written in
        /// SetPropertiesToNewConfigurationFile, filtered by Target. The two AMWS_CONNECTIONSTRING
        /// entries share the path connectionStrings/add, which selects the first add element, so
        /// both attributes land on that same element; if it is missing, the first entry creates it
        /// and the second finds it.
        /// </summary>
        private static readonly List<ConfigSetting> configValues = new List<ConfigSetting>
        {
            // web.config
            new ConfigSetting("AUTHENTICATIONMODE", "system.web/authentication", "mode", null, null, TargetFile.WebConfig, Application.RestApi),
            new ConfigSetting("ANONYMOUSAUTHENTICATION", "system.webServer/security/authentication/anonymousAuthentication", "enabled", null, null, TargetFile.WebConfig, Application.RestApi),
            new ConfigSetting("WINDOWSAUTHENTICATION", "system.webServer/security/authentication/windowsAuthentication", "enabled", null, null, TargetFile.WebConfig, Application.RestApi),

            // appsettings.json
            new ConfigSetting("CONNECTIONSTRINGDB", "connectionStrings/add[@name='Db']", "connectionString", "ConnectionStrings.Db"),
            new ConfigSetting("CONNECTIONSTRINGTENANTS", "connectionStrings/add[@name='MimerexTenants']", "connectionString", "ConnectionStrings.MimerexTenants", null, TargetFile.AppsettingsJson, Application.CaWs),
            new ConfigSetting("FORMSLOGINURL", "system.web/authentication/forms", "loginUrl", "LoginUrl", null, TargetFile.AppsettingsJson, Application.RestApi | Application.CaWs),
            new ConfigSetting("APPSETTINGS_APPNAME", "appSettings/add[@key='AppName']", "value", "AppName"),
            new ConfigSetting("APPSETTINGS_KB", "appSettings/add[@key='Kb']", "value", "Kb"),
            new ConfigSetting("APPSETTINGS_CUSTOMTHEMEPATH", "appSettings/add[@key='CustomThemePath']", "value", "CustomThemePath"),
            new ConfigSetting("APPSETTINGS_AAD_TENANTID", "appSettings/add[@key='AAD_TenantId']", "value", "AAD_TenantId"),
            new ConfigSetting("APPSETTINGS_AAD_CLIENTSECRET", "appSettings/add[@key='AAD_ClientSecret']", "value", "AAD_ClientSecret"),
            new ConfigSetting("APPSETTINGS_AAD_REDIRECTURL", "appSettings/add[@key='AAD_RedirectUrl']", "value", "AAD_RedirectUrl"),
            new ConfigSetting("APPSETTINGS_AZUREBLOB", "appSettings/add[@key='AzureBlob']", "value", "ConnectionStrings.AzureBlobLogs"),
            new ConfigSetting("APPSETTINGS_REDIRECTURLAFTERLOGOUT", "appSettings/add[@key='RedirectUrlAfterLogout']", "value", "RedirectUrlAfterLogout"),
            new ConfigSetting("APPSETTINGS_MIXEDMODEINTEGRATEDREDIRECT", "appSettings/add[@key='MixedModeIntegratedRedirect']", "value", "MixedModeIntegratedRedirect"),
            new ConfigSetting("APPSETTINGS_AZUREOPENAIURL", "appSettings/add[@key='AzureOpenAIUrl']", "value", "AzureOpenAIUrl"),
            new ConfigSetting("APPSETTINGS_AZUREOPENAIKEY", "appSettings/add[@key='AzureOpenAIKey']", "value", "AzureOpenAIKey"),

            new ConfigSetting("AMWS_CONNECTIONSTRINGNAME", "connectionStrings/add", "name", null, null, TargetFile.WebConfig, ignoredBy: WebAppRestApiCaWs),
            new ConfigSetting("AMWS_CONNECTIONSTRING", "connectionStrings/add", "connectionString", null, null, TargetFile.WebConfig, ignoredBy: WebAppRestApiCaWs),
            new ConfigSetting("AMWS_APPSETTINGS_AAD_TENANTID", "appSettings/add[@key='AAD_TenantId']", "value", null, new Dictionary<string, string> { { "key", "AAD_TenantId" } }, TargetFile.WebConfig, ignoredBy: WebAppRestApiCaWs),
            new ConfigSetting("AMWS_APPSETTINGS_AAD_CLIENTSECRET", "appSettings/add[@key='AAD_ClientSecret']", "value", null, new Dictionary<string, string> { { "key", "AAD_ClientSecret" } }, TargetFile.WebConfig, ignoredBy: WebAppRestApiCaWs),
            new ConfigSetting("AMWS_APPSETTINGS_LOGFILE", "appSettings/add[@key='LogFile']", "value", null, new Dictionary<string, string> { { "key", "LogFile" } }, TargetFile.WebConfig, ignoredBy: WebAppRestApiCaWs),
            new ConfigSetting("AMWS_APPSETTINGS_STORAGECONNECTIONSTRING", "appSettings/add[@key='StorageConnectionString']", "value", null, new Dictionary<string, string> { { "key", "StorageConnectionString" } }, TargetFile.WebConfig, ignoredBy: WebAppRestApiCaWs)
        };

        /// <summary>
        /// Must run before GetPropertiesFromWebConfig and SetPropertiesToNewConfigurationFile,
        /// since both read the properties it sets; any exception is logged and turned into Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult BackupWebConfig(Session session)
        {
            session.Log("Begin BackupWebConfig");

            try
            {
                // Store hash of 'SampleWeb.config' if exists
                string samplePath = GetConfigPath(session, "SampleWeb.config");
                if (File.Exists(samplePath))
                {
                    string contentHash = GetFileHash(samplePath);
                    session["SAMPLECONFIGHASH"] = contentHash;
                }
                else
                {
                    session.Log("Sample configuration file doesn't exist!");
                }

                // Backup original file as 'Web-backup-time.config' if exists
                string configPath = GetConfigPath(session, "Web.config");
                if (File.Exists(configPath))
                {
                    // For the REST API the existing Web.config is deleted without a backup, so
                    // RENAMEDCONFIGNAME and the rollback data stay unset and the later actions
                    // find no backup.
                    if (session["Name"] == "MIMEREX REST API")
                    {
                        File.Delete(configPath);
                        return ActionResult.Success;
                    }
                    
                    // With configPath C:\Sites\Web.config the copy is named
                    // C:\Sites\Web-backup-yyyyMMddTHHmmss.config, using the local time to the
                    // second.
                    string renamedWebConfigName = configPath.Replace("Web.config", $"Web-backup-{DateTime.Now:yyyyMMddTHHmmss}.config");
                    session.Log("Copying to: \"" + renamedWebConfigName + "\"");
                    File.Copy(configPath, renamedWebConfigName);

                    session["RENAMEDCONFIGNAME"] = renamedWebConfigName;

                    // These two keys are what RollbackRenamedWebConfig reads through
                    // session.CustomActionData.
                    CustomActionData rollbackData = new CustomActionData();
                    rollbackData.Add("ConfigPath", configPath);
                    rollbackData.Add("RenamedConfigPath", renamedWebConfigName);

                    session["RollbackRenamedWebConfig"] = rollbackData.ToString();
                }
                else
                {
                    session.Log("Configuration file doesn't exist!");
                }
            }
            catch (Exception e)
            {
                session.Log($"ERROR in custom action {nameof(BackupWebConfig)} {e}");
                return ActionResult.Failure;
            }
            session.Log("End BackupWebConfig");
            return ActionResult.Success;
        }

        /// <summary>
        /// Example: an INSTALLDIR of C:\Sites\WebApp gives C:\Sites\Web.config for the name
        /// Web.config; if INSTALLDIR holds no WebApp at all, it is used as is.
        /// </summary>
        private static string GetConfigPath(Session session, string configName)
        {
            // Removing the last "WebApp" from INSTALLDIR puts the configuration files in the parent
            // folder. An earlier occurrence, in the name of a parent folder, is kept.
            string installDir = session["INSTALLDIR"];
            int index = installDir.LastIndexOf("WebApp", StringComparison.Ordinal);
            string configPath = Path.Combine(index < 0 ? installDir : installDir.Remove(index, "WebApp".Length), configName);
            session.Log("Looking for configuration file: \"" + configPath + "\"");
            return configPath;
        }

        /// <summary>
        /// Works only on the backup from BackupWebConfig, not on Web.config itself; nothing is read
        /// unless both files exist.
        /// </summary>
        [CustomAction]
        public static ActionResult GetPropertiesFromWebConfig(Session session)
        {
            session.Log("Begin GetPropertiesFromWebConfig");

            try
            {
                // Load original file
                string configPath = GetConfigPath(session, "Web.config");
                if (File.Exists(configPath))
                {
                    // Load renamed original file
                    string renamedOriginalFileName = session["RENAMEDCONFIGNAME"];
                    // An unset RENAMEDCONFIGNAME reads as an empty string, for which File.Exists
                    // returns false, so this branch also covers the REST API case where no backup
                    // was made.
                    if (File.Exists(renamedOriginalFileName))
                    {
                        var document = XDocument.Load(renamedOriginalFileName);
                        session.Log("Configuration Loaded: " + (document.Root != null));
                        session.Log("Configuration Count: " + document.Descendants("configuration").Count().ToString());

                        foreach (var cv in configValues)
                        {
                            // Settings that target appsettings.json are read here too, from their
                            // old Web.config location, which is how those values move into the
                            // JSON file later.
                            if (!IsIgnored(session, cv))
                            {
                                GetConfigAttributeValue(session, document, cv.WixPropertyName, cv.ConfigPath, cv.ConfigAttributeName);
                            }
                            else
                            {
                                session.Log($"Property {cv.WixPropertyName} is ignored for application {session["Name"]}.");
                            }
                        }

                        // Delete original file for install new one
                        session.Log("Deleting original config for being replaced by new version.");
                        // Deleted only after all properties are read; the backup copy still holds
                        // the old content for a rollback.
                        File.Delete(configPath);
                    }
                    else
                    {
                        session.Log("Backup doesn't exist!");
                    }
                }
                else
                {
                    session.Log("Config doesn't exist!");
                }
            }
            catch (Exception e)
            {
                session.Log($"ERROR in custom action {nameof(GetPropertiesFromWebConfig)} {e}");
                return ActionResult.Failure;
            }
            session.Log("End GetPropertiesFromWebConfig");
            return ActionResult.Success;
        }

        /// <summary>
        /// Settings with no mask are read for every application. Example: FORMSLOGINURL has mask
        /// RestApi|CaWs = 12; for RestApi (4), 12 &amp; 4 = 4 so it is skipped, while for WebApp
        /// (1), 12 &amp; 1 = 0 so it is read.
        /// </summary>
        private static bool IsIgnored(Session session, ConfigSetting cv)
        {
            if (cv.IgnoredBy == Application.None)
                return false;

            Application application = GetApplication(session);
            return (cv.IgnoredBy & application) == application;
        }

        /// <summary>
        /// The match is on the exact, case-sensitive product name; any other name gives None.
        /// </summary>
        private static Application GetApplication(Session session)
        {
            switch(session["Name"])
            {
                case "MIMEREX WebApp":
                    return Application.WebApp;

                case "MIMEREX REST API":
                    return Application.RestApi;

                case "MIMEREX Custom Apps WebService":
                    return Application.CaWs;

                case "MIMEREX Asset Management WebService":
                    return Application.AmWs;

                default:
                    return Application.None;
            }
        }

        private static void GetConfigAttributeValue(Session session, XDocument doc, string wixPropertyName, string configPath, string configAttributeName)
        {
            session.Log("Getting config attribute: \"" + configPath + "\" to value of property: " + wixPropertyName);
            // The XPath is evaluated from the configuration root element, and only the first
            // matching element is used.
            var el = doc.Root.XPathSelectElement(configPath);
            // An element without the attribute is skipped like a missing path, so the property
            // stays unset.
            var attribute = el?.Attribute(configAttributeName);
            if (attribute != null)
            {
                string value = attribute.Value;
                session.Log("Property set to: \"" + MaskIfSecret(wixPropertyName, value) + "\"");
                session[wixPropertyName] = value;
            }
            else
            {
                session.Log("No such path or attribute found in configuration file.");
            }
        }

        /// <summary>
        /// Runs after the new files are installed. It restores the old Web.config when
        /// SampleWeb.config is unchanged, otherwise patches the new Web.config; appsettings.json is
        /// updated in either case. An ignored setting is never read, so unless its property is set
        /// some other way it stays empty and the write helpers skip it.
        /// </summary>
        [CustomAction]
        public static ActionResult SetPropertiesToNewConfigurationFile(Session session)
        {
            session.Log("Begin SetPropertiesToNewConfigurationFile");

            try
            {
                string appsettingsFilePath = GetConfigPath(session, "appsettings.json");
                bool appsettingsExist = File.Exists(appsettingsFilePath);

                // Load 'SampleWeb.config' to get hash
                string sampleFilePath = GetConfigPath(session, "SampleWeb.config");
                bool sampleExist = File.Exists(sampleFilePath);
                string webFilePath = GetConfigPath(session, "Web.config");
                bool webExist = File.Exists(webFilePath);

                bool updateNewWebConfig = true;
                if (sampleExist)
                {
                    string contentHash = GetFileHash(sampleFilePath);
                    // An unset SAMPLECONFIGHASH never equals the 32-character hash, so a missing
                    // sample at backup time always leads to the new Web.config being patched.
                    string sampleFileHash = session["SAMPLECONFIGHASH"];
                    
                    // Check if both hash has been changed
                    if (contentHash == sampleFileHash)
                    {
                        // Don't overwrite the old configuration file -- they are the same
                        session.Log("SampleWeb.config has no changes. Moving back the old configuration file.");

                        // Load original renamed config file
                        string renamedOriginalFileName = session["RENAMEDCONFIGNAME"];
                        if (File.Exists(renamedOriginalFileName))
                        {
                            if (webExist)
                            {
                                File.Delete(webFilePath);
                            }
                            // The backup is moved, not copied, so after this it no longer exists
                            // under its backup name.
                            File.Move(renamedOriginalFileName, webFilePath);
                            updateNewWebConfig = false;
                        }
                        else
                        {
                            session.Log("Backup doesn't exist!");
                        }
                    }
                }
                else
                {
                    session.Log("SampleWeb.config doesn't exist!");
                }

                // webExist was read before any move. After the restore, updateNewWebConfig is
                // false, so the restored file is not edited.
                if (webExist && updateNewWebConfig)
                {
                    var document = XDocument.Load(webFilePath);
                    session.Log("Web.config loaded: " + (document.Root != null));
                    session.Log("Configurations Count: " + document.Descendants("configuration").Count().ToString());

                    // Only Web.config-target settings are written here; each is skipped when its
                    // property is empty.
                    foreach (var configValue in configValues.Where(cv => cv.Target == TargetFile.WebConfig))
                    {
                        SetConfigAttributeValue(session, document, configValue);
                    }

                    document.Save(webFilePath);
                }
                else
                {
                    session.Log("Web.Config doesn't exist!");
                }

                // Independent of the Web.config branch, so the JSON file is updated even when the
                // old Web.config was restored.
                if (appsettingsExist)
                {
                    // Load new config file
                    var externalJsonObject = JObject.Parse(File.ReadAllText(appsettingsFilePath));
                    session.Log("appsettings.json loaded: " + (externalJsonObject != null));
                    session.Log("Configurations Count: " + externalJsonObject.Count.ToString());

                    foreach (var configValue in configValues.Where(cv => cv.Target == TargetFile.AppsettingsJson))
                    {
                        SetJsonAttributeValue(session, externalJsonObject, configValue);
                    }

                    // Save new config
                    File.WriteAllText(appsettingsFilePath, externalJsonObject.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                else
                {
                    session.Log("appsettings.json doesn't exist!");
                }
            }
            catch (Exception e)
            {
                session.Log($"ERROR in custom action {nameof(SetPropertiesToNewConfigurationFile)} {e}");
                return ActionResult.Failure;
            }
            session.Log("End SetPropertiesToNewConfigurationFile");
            return ActionResult.Success;
        }

        /// <summary>
        /// Reads the installer property and writes it at the setting's JsonPath; an empty or unset
        /// property leaves the JSON untouched.
        /// </summary>
        private static void SetJsonAttributeValue(Session session, JObject jsonObject, ConfigSetting configSetting)
        {
            session.Log("Setting json property: \"{0}\" to value of wix property: {1}", configSetting.JsonPath, configSetting.WixPropertyName);
            string value = session[configSetting.WixPropertyName];

            if (!string.IsNullOrEmpty(value))
            {
                object modifiedValue;
                if (configSetting.WixPropertyName == "APPSETTINGS_KB")
                {
                    session.Log("Converting Kb value from 1/0 to true/false.");
                    // Only the exact string 1 gives true; any other non-empty value, such as 0 or
                    // yes, gives false, stored as a JSON boolean.
                    modifiedValue = value == "1";
                }
                else if (configSetting.WixPropertyName == "FORMSLOGINURL")
                {
                    session.Log("Removing ~ from forms login URL.");
                    // Every tilde is removed, so ~/Account/Login becomes /Account/Login.
                    modifiedValue = value.Replace("~", "");
                }
                else
                {
                    modifiedValue = value;
                }

                SetJsonValue(jsonObject, configSetting.JsonPath, modifiedValue);

                session.Log(string.Format("Property set to: \"{0}\"", MaskIfSecret(configSetting.WixPropertyName, modifiedValue)));
            }
            else
            {
                session.Log("Property is not set in Web.config file or is ignored by this application.");
            }
        }

        //Helper method that sets a property in JSON to the the provided value, even if
        //the descendant folder does not exist.
        //Use dot-to-separate to access deeper into the JSON
        private static void SetJsonValue(JObject jsonObject, string jsonPath, object newValue)
        {
            // Example: ConnectionStrings.Db on an object without ConnectionStrings creates
            // {"ConnectionStrings":{"Db":{}}} on the way down, and the empty Db object is then
            // replaced by the value.
            string[] folderNames = jsonPath.Split('.');
            JToken token = jsonObject;
            foreach (string folder in folderNames)
            {
                if (token[folder] == null)
                {
                    token[folder] = new JObject();
                }
                token = token[folder];
            }
            // Replace swaps the token inside its parent, so an existing value of any type is
            // overwritten and its former content is lost.
            token.Replace(JToken.FromObject(newValue));
        }

        /// <summary>
        /// The element is looked up before the value check, but it is created only when a non-empty
        /// value is to be written, so an empty property leaves the document untouched.
        /// </summary>
        private static void SetConfigAttributeValue(Session session, XDocument doc, ConfigSetting configSetting)
        {
            session.Log("Setting config attribute: \"{0}\" to value of property: {1}", configSetting.ConfigPath, configSetting.WixPropertyName);
            string value = session[configSetting.WixPropertyName];
            var el = doc.Root.XPathSelectElement(configSetting.ConfigPath);
            if (!string.IsNullOrEmpty(value))
            {
                // Both checks are case-sensitive. Example: Server=x;Database=y becomes
                // Server=x;Database=y;TrustServerCertificate=True.
                if (configSetting.WixPropertyName == "AMWS_CONNECTIONSTRING" && !value.Contains("TrustServerCertificate") && !value.Contains("Trust Server Certificate"))
                {
                    session.Log("Adding \"TrustServerCertificate=True\" to the connection string.");
                    value += ";TrustServerCertificate=True";
                }

                if (el == null)
                {
                    el = CreateElementFromPath(session, doc, configSetting.ConfigPath);
                }

                // These attributes are set whether the element was found or just created. A found
                // element already holds them, because its path predicate matched on them; a
                // created one needs them so the same XPath finds it again.
                foreach (var attrPair in configSetting.AdditionalAttributesForCreate)
                {
                    session.Log("Adding attribute \"{0}\" with value \"{1}\".", attrPair.Key, attrPair.Value);
                    el.SetAttributeValue(attrPair.Key, attrPair.Value);
                }

                // SetAttributeValue adds the attribute or replaces its existing value.
                el.SetAttributeValue(configSetting.ConfigAttributeName, value);

                session.Log("Attribute set to: \"" + MaskIfSecret(configSetting.WixPropertyName, value) + "\"");
            }
            else
            {
                session.Log("Property is not set in original file or is ignored by this application.");
            }
        }

        private static XElement CreateElementFromPath(Session session, XDocument doc, string xpath)
        {
            return CreateElementFromPath(session, doc, doc.Root, xpath);
        }

        private static XElement CreateElementFromPath(Session session, XDocument doc, XElement parent, string xpath)
        {
            session.Log("Creating path: \"" + xpath + "\"");
            string[] paths = xpath.Trim('/').Split('/');
            var currentNodePath = paths.First();
            session.Log("Creating node: \"" + currentNodePath + "\"");

            // Splitting an empty rest path gives one empty segment, which ends the recursion by
            // returning the element built so far.
            if (string.IsNullOrEmpty(currentNodePath))
            {
                session.Log($"Returning node: \"{parent}\"");
                return parent;
            }

            var currentNode = parent.XPathSelectElement(currentNodePath);
            if (currentNode == null)
            {
                // Predicates are removed from the new element's name, so add[@key='LogFile']
                // becomes add; the key attribute is set afterwards by the caller from
                // AdditionalAttributesForCreate.
                currentNode = new XElement(Regex.Replace(currentNodePath, @"\[([^\]]*)\]", ""));
                parent.Add(currentNode);
            }
            else
            {
                session.Log("Node already exists.");
            }

            var restPath = string.Join("/", paths.Skip(1).ToArray());

            return CreateElementFromPath(session, doc, currentNode, restPath);
        }

        /// <summary>
        /// Reads both paths from the CustomActionData that BackupWebConfig stored, not from
        /// ordinary session properties.
        /// </summary>
        [CustomAction]
        public static ActionResult RollbackRenamedWebConfig(Session session)
        {
            session.Log("Begin RollbackRenamedWebConfig");

            try
            {
                var renamedConfigPath = session.CustomActionData["RenamedConfigPath"];
                var configPath = session.CustomActionData["ConfigPath"];
                session.Log("Backup configuration file: \"" + renamedConfigPath + "\"");

                if (File.Exists(renamedConfigPath))
                {
                    // An existing Web.config is left as it is, and the backup then stays under its
                    // timestamped name.
                    if (!File.Exists(configPath))
                    {
                        session.Log("Moving to: \"" + configPath + "\"");

                        // Move backup to original configuration name
                        File.Move(renamedConfigPath, configPath);
                    }
                    else
                    {
                        session.Log("Web.config already exists!");
                    }
                }
                else
                {
                    session.Log("Backup doesn't exist!");
                }
            }
            catch (Exception e)
            {
                session.Log($"ERROR in custom action {nameof(RollbackRenamedWebConfig)} {e}");
                return ActionResult.Failure;
            }
            session.Log("End RollbackRenamedWebConfig");
            return ActionResult.Success;
        }

        /// <summary>
        /// Gives the file's MD5 as 32 uppercase hex digits; it is only compared for equality
        /// between BackupWebConfig and SetPropertiesToNewConfigurationFile.
        /// </summary>
        private static string GetFileHash(string filePath)
        {
            byte[] fileBytes = File.ReadAllBytes(filePath);

            using (var md5 = new MD5CryptoServiceProvider())
            {
                return string.Concat(Array.ConvertAll(md5.ComputeHash(fileBytes), x => x.ToString("X2")));
            }
        }

        // Hide values of properties holding credentials or connection strings in the installer log
        private static string MaskIfSecret(string wixPropertyName, object value)
        {
            string name = wixPropertyName ?? string.Empty;
            // A case-sensitive substring test on the property name, so APPSETTINGS_AZUREOPENAIKEY
            // and AMWS_CONNECTIONSTRINGNAME are both masked, while APPSETTINGS_KB is not.
            bool isSecret = name.Contains("SECRET") || name.Contains("KEY") || name.Contains("CONNECTIONSTRING") || name.Contains("AZUREBLOB");
            // Non-string values go through Convert.ToString, so a Kb value of true is logged as
            // True.
            return isSecret ? "***" : Convert.ToString(value);
        }
    }
}
