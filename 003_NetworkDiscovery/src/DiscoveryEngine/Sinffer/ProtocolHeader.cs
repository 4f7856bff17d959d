using System;
using System.Collections;

namespace NetworkDiscovery.DiscoveryEngine.Sinffer
{
    abstract class ProtocolHeader
    {
        public abstract byte[] GetProtocolPacketBytes(byte[] payLoad);

        /// <summary>
        /// headerList is ordered outermost first. Walking it backwards wraps the innermost header
        /// first: [IP, UDP] with payload P gives UDP(P), then IP(UDP(P)). An empty list returns the
        /// payload unchanged.
        /// </summary>
        public byte[] BuildPacket(ArrayList headerList, byte[] payLoad)
        {
            ProtocolHeader protocolHeader;
            byte[] packet = null;

            //The headers should be added in backwards i.e. from the application layer towards the network layer
            for (int i = (headerList.Count - 1); i >= 0; i--)
            {
                protocolHeader = (ProtocolHeader)headerList[i];
                packet = protocolHeader.GetProtocolPacketBytes(payLoad);
                payLoad = packet;
            }

            return payLoad;
        }

        /// <summary>
        /// Internet checksum over big-endian 16-bit words. For bytes 01 02 03: 0x0102 + 0x0300 =
        /// 0x0402, and ~0x0402 = 0xFBFD. The uint sum holds up to 65537 words (about 128 KB)
        /// without overflow.
        /// </summary>
        public static ushort ComputeChecksum(byte[] payLoad)
        {
            //Compute the checksum of the IP header
            uint checkSum = 0;
            ushort subTotal;
            //Sum all the 16 bit halfwords
            for (int i = 0; i < (payLoad.Length / 2); i++)
            {
                ushort firstByte = (ushort)(payLoad[i * 2] << 8);
                ushort secondByte = payLoad[i * 2 + 1];

                subTotal = (ushort)(firstByte | secondByte);

                checkSum += subTotal;
            }
            //If payLoad has odd number of bytes, then add the last byte as the high byte of a halfword
            if ((payLoad.Length % 2) != 0)
                checkSum += (uint)(payLoad[payLoad.Length - 1] << 8);

            /*
                * Now, add the higher order bits with the lower order ones till everything is squashed into 16 bits.
            */
            checkSum = (checkSum >> 16) + (checkSum & 0x0000FFFF);
            //Add carry if any
            checkSum += (checkSum >> 16);
            //Do the 1's complement
            subTotal = (ushort)~checkSum;
            return subTotal;
        }

        /// <summary>
        /// Writes hex in groups of four bytes, four groups per line. Each line ends with a space.
        /// </summary>
        public static void PrintByteArray(byte[] printBytes)
        {
            int position = 0;

            while (position < printBytes.Length)
            {
                //Print four 32 bit words per line
                for (int i = 0; i < 4; i++)
                {
                    if (position >= printBytes.Length)
                        break;
                    //Print one word
                    for (int j = 0; j < 4; j++)
                    {
                        if (position >= printBytes.Length)
                            break;

                        Console.Write("{0}", printBytes[position++].ToString("x2"));

                    }
                    Console.Write(" ");
                } //for 
                Console.WriteLine("");
            }
        }
    }
}
