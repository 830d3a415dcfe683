// Stand-in for Windows Installer's Microsoft.Deployment.WindowsInstaller assembly (the host that loads
// custom actions). It holds only what CustomActions uses: a Session keeping the installer's properties
// behind its indexer, ActionResult and CustomActionAttribute. No msi.dll is reached.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure,
        Suspend,
        NotExecuted
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>An unset property reads as an empty string, as in Windows Installer.</summary>
        public string this[string property]
        {
            get { return _properties.TryGetValue(property, out var value) ? value : string.Empty; }
            set { _properties[property] = value ?? string.Empty; }
        }
    }
}
