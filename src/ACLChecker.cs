using System;
using System.Linq;
using System.Security.Principal;

namespace Telemetry.Tracing
{
    public class ACLChecker
    {
        // Allows an identity that AotTraceAcl names, or that is in one of the groups it names.
        public bool AllowAccess(WindowsIdentity identity)
        {
            var principal = new WindowsPrincipal(identity);
            return Configuration.Current.AotTraceAcl.Any(name =>
                string.Equals(name, identity.Name, StringComparison.OrdinalIgnoreCase) || principal.IsInRole(name));
        }
    }
}
