using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Mimerex.WIX;
using Newtonsoft.Json.Linq;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace Mimerex.WIX.Tests
{
    // The tests of one class run one after another, so capturing Console.Out is safe here.
    public class ConfigHelperTests : IDisposable
    {
        /// <summary>
        /// The name steers the actions: both of these names get a backup, and "MIMEREX REST API"
        /// gets none.
        /// </summary>
        private const string WebApp = "MIMEREX WebApp";
        private const string AmWs = "MIMEREX Asset Management WebService";

        /// <summary>
        /// It holds a secret the log must never show and a LogFile read only for the web service.
        /// </summary>
        private const string OldWebConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <connectionStrings>
    <add name=""Db"" connectionString=""Server=db1;Database=Main"" />
  </connectionStrings>
  <appSettings>
    <add key=""AppName"" value=""Old App"" />
    <add key=""Kb"" value=""1"" />
    <add key=""AAD_ClientSecret"" value=""s3cr3t-value"" />
    <add key=""LogFile"" value=""D:\logs\am.log"" />
  </appSettings>
  <system.web>
    <authentication mode=""Windows"">
      <forms loginUrl=""~/Account/Login"" />
    </authentication>
  </system.web>
</configuration>";

        // The configuration folder is INSTALLDIR with "WebApp" removed.
        private readonly string folder = Path.Combine(Path.GetTempPath(), "confighelper-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit makes one instance per test, so each test gets its own folder. BackupWebConfig
        /// hashes SampleWeb.config, so that file must exist.
        /// </summary>
        public ConfigHelperTests()
        {
            Directory.CreateDirectory(folder);
            Write("Web.config", OldWebConfig);
            Write("SampleWeb.config", "<configuration />");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string PathOf(string name) => Path.Combine(folder, name);

        private void Write(string name, string content) => File.WriteAllText(PathOf(name), content);

        private Session NewSession(string name = WebApp)
        {
            var session = new Session();
            // The GUID's hex digits never spell "WebApp", so removing the last "WebApp" of
            // INSTALLDIR gives this folder with a trailing separator.
            session["INSTALLDIR"] = Path.Combine(folder, "WebApp");
            session["Name"] = name;
            return session;
        }

        // Runs the two actions that back up the old Web.config and read its settings, as the installer does.
        private Session BackUpAndRead(string name = WebApp)
        {
            var session = NewSession(name);
            Assert.Equal(ActionResult.Success, ConfigHelper.BackupWebConfig(session));
            Assert.Equal(ActionResult.Success, ConfigHelper.GetPropertiesFromWebConfig(session));
            return session;
        }

        // A deferred rollback action gets only CustomActionData, from the property of its name.
        private static ActionResult Rollback(Session session)
        {
            // A fresh session holds only what a deferred action is handed.
            var rollback = new Session();
            rollback["CustomActionData"] = session["RollbackRenamedWebConfig"];
            return ConfigHelper.RollbackRenamedWebConfig(rollback);
        }

        // Runs the actions as the installer does, with the new version's files laid down between reading and writing.
        private void Upgrade(string name, string newWebConfig, string newAppsettings = null)
        {
            var session = BackUpAndRead(name);
            // A changed sample no longer matches the hash taken at backup, so the new Web.config
            // is filled rather than the old one brought back.
            Write("SampleWeb.config", "<configuration><changed /></configuration>");
            // Reading the settings deleted Web.config, so the new version's one is laid down here.
            Write("Web.config", newWebConfig);
            if (newAppsettings != null)
                Write("appsettings.json", newAppsettings);
            Assert.Equal(ActionResult.Success, ConfigHelper.SetPropertiesToNewConfigurationFile(session));
        }

        [Fact]
        public void BackupWebConfig_HashesSampleAndCopiesWebConfigWithRollbackData()
        {
            var session = NewSession();

            Assert.Equal(ActionResult.Success, ConfigHelper.BackupWebConfig(session));

            // This is uppercase hex, two digits per byte: 16 bytes give 32 characters, and byte 10
            // gives "0A".
            string md5 = string.Concat(MD5.HashData(File.ReadAllBytes(PathOf("SampleWeb.config"))).Select(b => b.ToString("X2")));
            Assert.Equal(md5, session["SAMPLECONFIGHASH"]);
            string backup = session["RENAMEDCONFIGNAME"];
            // The name carries eight date digits, a "T", then six time digits.
            Assert.Matches(@"Web-backup-\d{8}T\d{6}\.config$", backup);
            Assert.Equal(OldWebConfig, File.ReadAllText(backup));
            Assert.True(File.Exists(PathOf("Web.config")));
            var rollbackData = new CustomActionData(session["RollbackRenamedWebConfig"]);
            Assert.Equal(PathOf("Web.config"), rollbackData["ConfigPath"]);
            Assert.Equal(backup, rollbackData["RenamedConfigPath"]);
        }

        [Fact]
        public void BackupWebConfig_ForRestApi_DeletesWebConfigWithoutBackup()
        {
            var session = NewSession("MIMEREX REST API");

            Assert.Equal(ActionResult.Success, ConfigHelper.BackupWebConfig(session));

            // Web.config is gone and no backup was made.
            Assert.Equal(new[] { PathOf("SampleWeb.config") }, Directory.GetFiles(folder));
            Assert.Equal("", session["RENAMEDCONFIGNAME"]);
            Assert.Equal("", session["RollbackRenamedWebConfig"]);
        }

        [Fact]
        public void GetPropertiesFromWebConfig_ReadsSettingsAndDeletesWebConfig()
        {
            var session = NewSession();
            ConfigHelper.BackupWebConfig(session);

            Assert.Equal(ActionResult.Success, ConfigHelper.GetPropertiesFromWebConfig(session));

            Assert.Equal("Windows", session["AUTHENTICATIONMODE"]);
            Assert.Equal("Server=db1;Database=Main", session["CONNECTIONSTRINGDB"]);
            Assert.Equal("~/Account/Login", session["FORMSLOGINURL"]);
            Assert.Equal("1", session["APPSETTINGS_KB"]);
            Assert.False(File.Exists(PathOf("Web.config")));
            Assert.True(File.Exists(session["RENAMEDCONFIGNAME"]));
        }

        /// <summary>
        /// LogFile is read only for the web service, and AppName for both.
        /// </summary>
        [Theory]
        [InlineData(WebApp, "")]
        [InlineData(AmWs, @"D:\logs\am.log")]
        public void GetPropertiesFromWebConfig_SkipsSettingsThatTheApplicationIgnores(string name, string expectedLogFile)
        {
            var session = NewSession(name);
            ConfigHelper.BackupWebConfig(session);

            Assert.Equal(ActionResult.Success, ConfigHelper.GetPropertiesFromWebConfig(session));

            Assert.Equal(expectedLogFile, session["AMWS_APPSETTINGS_LOGFILE"]);
            Assert.Equal("Old App", session["APPSETTINGS_APPNAME"]);
        }

        [Fact]
        public void GetPropertiesFromWebConfig_SkipsAnElementThatLacksTheAttribute()
        {
            // Elements lacking the attribute must be skipped without failing the action.
            Write("Web.config", @"<configuration><appSettings><add key=""AppName"" value=""Old App"" /></appSettings><system.web><authentication><forms /></authentication></system.web></configuration>");

            var session = BackUpAndRead();

            Assert.Equal("", session["AUTHENTICATIONMODE"]);
            Assert.Equal("", session["FORMSLOGINURL"]);
            Assert.Equal("Old App", session["APPSETTINGS_APPNAME"]);
        }

        [Fact]
        public void SetPropertiesToNewConfigurationFile_WritesWebConfigAndAppsettings()
        {
            Upgrade(WebApp, "<configuration><system.web /></configuration>", @"{ ""AppName"": ""New"", ""Kb"": false }");

            var webConfig = XDocument.Load(PathOf("Web.config"));
            Assert.Equal("Windows", webConfig.Root.Element("system.web").Element("authentication").Attribute("mode").Value);
            var json = JObject.Parse(File.ReadAllText(PathOf("appsettings.json")));
            Assert.Equal("Old App", (string)json["AppName"]);
            // The old "1" becomes the boolean true, not a string.
            Assert.Equal(JTokenType.Boolean, json["Kb"].Type);
            Assert.True((bool)json["Kb"]);
            // The old login URL loses its leading "~".
            Assert.Equal("/Account/Login", (string)json["LoginUrl"]);
            Assert.Equal("Server=db1;Database=Main", (string)json["ConnectionStrings"]["Db"]);
        }

        [Fact]
        public void SetPropertiesToNewConfigurationFile_WithUnchangedSample_BringsOldWebConfigBack()
        {
            var session = BackUpAndRead();
            // The sample is untouched, so its hash matches the backup's.
            Write("Web.config", "<configuration />");

            Assert.Equal(ActionResult.Success, ConfigHelper.SetPropertiesToNewConfigurationFile(session));

            // This compares bytes: the restored file must be the old one exactly, with no byte
            // order mark added.
            Assert.Equal(Encoding.UTF8.GetBytes(OldWebConfig), File.ReadAllBytes(PathOf("Web.config")));
            Assert.False(File.Exists(session["RENAMEDCONFIGNAME"]));
        }

        [Fact]
        public void SetPropertiesToNewConfigurationFile_NeverLogsASecret()
        {
            var log = new StringWriter();
            var standardOutput = Console.Out;
            // Session.Log writes to the console, and finally restores it even when Upgrade fails.
            Console.SetOut(log);
            try
            {
                Upgrade(AmWs, "<configuration />", "{}");
            }
            finally
            {
                Console.SetOut(standardOutput);
            }

            // The secret must land in both files, yet neither it nor the connection string may
            // reach the log.
            Assert.Contains("AAD_ClientSecret", File.ReadAllText(PathOf("Web.config")));
            Assert.Contains("s3cr3t-value", File.ReadAllText(PathOf("appsettings.json")));
            Assert.DoesNotContain("s3cr3t-value", log.ToString());
            Assert.DoesNotContain("Server=db1", log.ToString());
        }

        /// <summary>
        /// TrustServerCertificate=True is appended only when the old string lacks the setting, and
        /// an explicit False stays.
        /// </summary>
        [Theory]
        [InlineData("Server=db2;Database=Assets", "Server=db2;Database=Assets;TrustServerCertificate=True")]
        [InlineData("Server=db2;Database=Assets;TrustServerCertificate=False", "Server=db2;Database=Assets;TrustServerCertificate=False")]
        public void SetPropertiesToNewConfigurationFile_TrustsTheServerCertificateOfTheAmWsConnection(string oldConnectionString, string expected)
        {
            Write("Web.config", $@"<configuration><connectionStrings><add name=""Assets"" connectionString=""{oldConnectionString}"" /></connectionStrings></configuration>");

            // The result comes from the old string, since the new one is empty.
            Upgrade(AmWs, @"<configuration><connectionStrings><add name=""Assets"" connectionString="""" /></connectionStrings></configuration>");

            var add = XDocument.Load(PathOf("Web.config")).Root.Element("connectionStrings").Element("add");
            Assert.Equal(expected, add.Attribute("connectionString").Value);
        }

        [Fact]
        public void RollbackRenamedWebConfig_MovesTheBackupBack()
        {
            var session = BackUpAndRead();

            Assert.Equal(ActionResult.Success, Rollback(session));

            Assert.Equal(OldWebConfig, File.ReadAllText(PathOf("Web.config")));
            Assert.False(File.Exists(session["RENAMEDCONFIGNAME"]));
        }

        [Fact]
        public void RollbackRenamedWebConfig_LeavesAnExistingWebConfigAlone()
        {
            var session = BackUpAndRead();
            Write("Web.config", "<configuration />");

            // Rollback reports success even though it moves nothing.
            Assert.Equal(ActionResult.Success, Rollback(session));

            Assert.Equal("<configuration />", File.ReadAllText(PathOf("Web.config")));
            Assert.True(File.Exists(session["RENAMEDCONFIGNAME"]));
        }
    }
}
