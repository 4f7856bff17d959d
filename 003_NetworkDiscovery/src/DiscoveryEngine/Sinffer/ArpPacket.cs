namespace NetworkDiscovery.DiscoveryEngine.Sinffer
{
    using System;
    using System.Net;
	using System.Net.NetworkInformation;

    internal class ArpPacket
    {
        protected ushort m_FormatHardwareAddress;//硬件地址格式
        protected ushort m_FormatProtocolAddress;//协议地址格式
        protected byte m_LengthHardwareAddress;//硬件地址长度
        protected byte m_LengthProtocolAddress;//协议地址长度
        /*操作字段： 这个字段用来表示这个数据包的类型，
         ARP 请求（值为1）， ARP 响应（值为2），
         RARP请求（3），RARP响应（4）
         * Linux 中Arp/Rarp的事件类型定义如下：
         *  定义在 include/linux/if_arp.h
            #define ARPOP_REQUEST		1	ARP REQUEST 
            #define ARPOP_REPLY		2	ARP REPLY
            #define ARPOP_RREQUEST		3	RARP REQUEST
            #define ARPOP_RREPLY		4	RARP REPLY

         */
        protected ushort m_ArpOpcode;
        protected PhysicalAddress m_SourcePhysicalAddress;//源MAC IP地址
        protected IPAddress m_SourceIPAddress;//源IP地址
        protected PhysicalAddress m_oDestinationPhysicalAddress;//目的MAC IP地址
        protected IPAddress m_oDestinationIPAddress;//目的IP地址

        public ArpPacket()
        {
            // These lengths must match the fixed 6- and 4-byte copies in GetArpPacket.
            m_LengthHardwareAddress = 6;
            m_LengthProtocolAddress = 4;
            m_SourcePhysicalAddress = new PhysicalAddress(new byte[6]);
            m_oDestinationPhysicalAddress = new PhysicalAddress(new byte[6]);
            m_SourceIPAddress = IPAddress.Any;
            m_oDestinationIPAddress = IPAddress.Any;
        }

        //封装成员变量供读写的属性
        public ushort FormatHardwareAddress
        {
            set
            {
                // On a little-endian host this swaps the bytes, so BitConverter.GetBytes later
                // writes them in network order. For example, 1 is stored as 256 and written as 00
                // 01. The short cast keeps the bit pattern, so values above 32767 also come
                // through unchanged.
                short a = (short)value;
                m_FormatHardwareAddress = (ushort)IPAddress.NetworkToHostOrder(a);
            }
        }

        public ushort FormatProtocolAddress
        {
            set
            {
                short a = (short)value;
                // Same swap as FormatHardwareAddress. The field stays 0 if this setter is never
                // called.
                m_FormatProtocolAddress = (ushort)IPAddress.NetworkToHostOrder(a);
            }
        }

        public ushort ArpOpcode
        {
            set
            {
                short a = (short)value;
                // Same swap as above. The opcode stays 0 until set, and 0 is none of the
                // operations listed.
                m_ArpOpcode = (ushort)IPAddress.NetworkToHostOrder(a);
            }
        }

        public PhysicalAddress SourcePhysicalAddress
        {
            set { m_SourcePhysicalAddress = value; }
        }

        public PhysicalAddress DestinationPhysicalAddress
        {
            set { m_oDestinationPhysicalAddress = value; }
        }

        public IPAddress SourceIPAddress
        {
            set { m_SourceIPAddress = value; }
        }

        public IPAddress DestinationIPAddress
        {
            set { m_oDestinationIPAddress = value; }
        }

        //将各个字段转成字节流
        public byte[] GetArpPacket()
        {
            // 28 = 2 + 2 + 1 + 1 + 2 + 6 + 4 + 6 + 4, which are the fields in the order they are
            // written below.
            byte[] bytes = new byte[28];
            int offset = 0;
            //硬件地址格式
            System.Array.Copy(BitConverter.GetBytes(m_FormatHardwareAddress), 0, bytes, offset, 2);//代表Ethernet
            offset = offset + 2;//offset代表复制到第几个字节了
            //协议格式
            System.Array.Copy(BitConverter.GetBytes(m_FormatProtocolAddress), 0, bytes, offset, 2);
            offset = offset + 2;
            //硬件地址长度
            bytes[offset] = m_LengthHardwareAddress;
            offset = offset + 1;
            //协议长度
            bytes[offset] = m_LengthProtocolAddress;
            offset = offset + 1;
            //ARP选项
            System.Array.Copy(BitConverter.GetBytes(m_ArpOpcode), 0, bytes, offset, 2);
            offset = offset + 2;
            //发送方的MAC地址
            System.Array.Copy(m_SourcePhysicalAddress.GetAddressBytes(), 0, bytes, offset, 6);
            offset = offset + 6;
            //发送方IP地址
            System.Array.Copy(m_SourceIPAddress.GetAddressBytes(), 0, bytes, offset, 4);
            offset = offset + 4;
            //目标MAC地址
            System.Array.Copy(m_oDestinationPhysicalAddress.GetAddressBytes(), 0, bytes, offset, 6);
            offset = offset + 6;
            //目标IP地址
            System.Array.Copy(m_oDestinationIPAddress.GetAddressBytes(), 0, bytes, offset, 4);
            offset = offset + 4;
            return bytes;
        }
    }
}
