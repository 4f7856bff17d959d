/*
 * Managed mirror of the Win32 NETRESOURCE structure; sequential layout keeps the native field
 * order, and the Unicode setting marshals the four string fields as wide strings.
 */
using System.Runtime.InteropServices;

namespace NetworkDiscovery.DiscoveryEngine.NetEnumResource
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class NETRESOURCE
    {
        public ResourceScope dwScope;
        public ResourceType dwType;
        public ResourceDisplayType dwDisplayType;
        public ResourceUsage dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    };  
}
