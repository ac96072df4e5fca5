// Stand-in for the custom action types of WixToolset.Dtf.WindowsInstaller: the result that an
// action hands back to the installer, and the attribute that marks a method as an action.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
