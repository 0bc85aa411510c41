// Stand-in for System.Security.Principal.WindowsIdentity, compiled only where the OS is not
// Windows: Mono's WindowsIdentity.GetCurrent().User throws NotImplementedException. The value is
// built from the Unix user id, so the per-user names in Program stay per user.
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        [DllImport("libc")] static extern uint getuid();
        internal static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
        internal WindowsIdentity User { get { return this; } }
        internal string Value { get { return "S-1-22-1-" + getuid(); } }
    }
}
