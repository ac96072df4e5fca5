// Plays the installer's part in an upgrade: runs the custom actions in the installer's order, lays
// down the new version's files between reading the old settings and writing them, and runs the
// rollback action when a step fails.
using System;
using System.IO;
using Mimerex.WIX;
using WixToolset.Dtf.WindowsInstaller;

if (args.Length != 3)
{
    Console.WriteLine("usage: dotnet run --project example -- <install folder> \"<application name>\" <folder with the new version's files>");
    return 2;
}

var session = new Session();
session["INSTALLDIR"] = args[0];
session["Name"] = args[1];

bool succeeded = ConfigHelper.BackupWebConfig(session) == ActionResult.Success
    && ConfigHelper.GetPropertiesFromWebConfig(session) == ActionResult.Success;
if (succeeded)
{
    try
    {
        // The actions look for the configuration files in INSTALLDIR with its last "WebApp" removed.
        int index = args[0].LastIndexOf("WebApp", StringComparison.Ordinal);
        string configFolder = index < 0 ? args[0] : args[0].Remove(index, "WebApp".Length);
        foreach (string file in Directory.GetFiles(args[2]))
        {
            File.Copy(file, Path.Combine(configFolder, Path.GetFileName(file)), true);
        }
        succeeded = ConfigHelper.SetPropertiesToNewConfigurationFile(session) == ActionResult.Success;
    }
    catch (Exception e)
    {
        session.Log($"ERROR installing the new version's files {e}");
        succeeded = false;
    }
}

if (!succeeded)
{
    // A deferred rollback action sees only CustomActionData, set from the property of its name.
    var rollbackSession = new Session();
    rollbackSession["CustomActionData"] = session["RollbackRenamedWebConfig"];
    ConfigHelper.RollbackRenamedWebConfig(rollbackSession);
    return 1;
}
return 0;
