namespace NetworkDiscovery.DiscoveryEngine.NetEnumResource
{
    // The WNet constants of NETRESOURCE and WNetOpenEnum.
    enum ResourceScope
    {
        RESOURCE_GLOBALNET = 2
    }

    enum ResourceType
    {
        RESOURCETYPE_ANY = 0
    }

    enum ResourceDisplayType
    {
    }

    enum ResourceUsage
    {
        RESOURCEUSAGE_ALL = 0x13
    }
}
