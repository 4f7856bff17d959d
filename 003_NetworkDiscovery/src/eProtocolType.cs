/*
 * Numbers SMB and SSH; eBoth, 3, is the bitwise OR of the other two.
 */
namespace NetworkDiscovery
{
    enum eProtocolType
    {
        eSMB = 1,
        eSSH = 2,
        eBoth = 3
    }
}
