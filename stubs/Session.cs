// Stand-in for the Windows Installer session of WixToolset.Dtf.WindowsInstaller: the installer
// host cannot run here, so properties live in memory and the log goes to standard output.
using System;
using System.Collections.Generic;

namespace WixToolset.Dtf.WindowsInstaller
{
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// A property that was never set reads as the empty string, as in Windows Installer.
        /// </summary>
        public string this[string name]
        {
            get { return properties.TryGetValue(name, out string value) ? value : string.Empty; }
            set { properties[name] = value ?? string.Empty; }
        }

        /// <summary>
        /// The data of a deferred action, which the host hands on in the property CustomActionData.
        /// </summary>
        public CustomActionData CustomActionData
        {
            get { return new CustomActionData(this["CustomActionData"]); }
        }

        public void Log(string message)
        {
            Console.WriteLine(message);
        }

        public void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
