using System;
using System.Net;

namespace NetworkDiscovery.DiscoveryEngine.Sinffer
{
    /// <summary>
    /// An IGMP message: type, maximum response time, checksum and group address, followed by the
    /// payload.
    /// </summary>
    class IgmpHeader : ProtocolHeader
    {
        public byte VersionType;
        public byte MaximumResponseTime;
        public ushort Checksum;
        public IPAddress GroupAddress;

        public override byte[] GetProtocolPacketBytes(byte[] payLoad)
        {
            byte[] packet = new byte[8 + payLoad.Length];
            packet[0] = VersionType;
            packet[1] = MaximumResponseTime;
            Array.Copy(GroupAddress.GetAddressBytes(), 0, packet, 4, 4);
            Array.Copy(payLoad, 0, packet, 8, payLoad.Length);
            // The checksum covers the whole message with its own field zero, in network order.
            Checksum = ComputeChecksum(packet);
            packet[2] = (byte)(Checksum >> 8);
            packet[3] = (byte)Checksum;
            return packet;
        }
    }
}
