/*
 * Builds the bytes of a PIM Hello message from bit fields. Each part keeps a BitArray, and each
 * setter copies the low bits of its int into a fixed bit range. BitArray.CopyTo packs bit n into
 * byte n/8 at bit n%8, so lower bit numbers land in lower bytes and lower bit positions. PIM_Hello
 * owns one header and two options and joins their buffers, header first. Fields never set stay
 * zero, and setters may run in any order before GetBuffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;

namespace NetworkDiscovery.DiscoveryEngine.Sinffer
{

    /// <summary>
    /// Four bytes: Type in bits 0-3 and Version in bits 4-7 share byte 0, Reserved fills byte 1,
    /// and Checksum fills bytes 2 and 3. Example: Version 2 with Type 0 makes byte 0 equal 0x20,
    /// because Version's bit 1 lands at bit 5.
    /// </summary>
    class PIM_Header
    {
        protected BitArray m_PimHeade = null;  // Header PIM (futura concatenação da Hello com as Options (Hold Time)

        public PIM_Header()
        {
            m_PimHeade = new BitArray(32);
        }

        public int Type
        {
            set
            {
                // GetBytes gives the int's bytes in machine order, so on little-endian hardware
                // oTemp[0] is the least significant bit of the value.
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                // Only the low four bits of value are kept and higher ones are dropped, so 17 is
                // stored as 1.
                for (int i = 0; i < 4; i++)
                {
                    m_PimHeade[i] = oTemp[i];
                }
            }
        }

        public int Version
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 4;
                for (int i = 0; i < 4; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        /// <summary>
        /// Byte 1 takes the low eight bits of value.
        /// </summary>
        public int Reserved
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 8;
                for (int i = 0; i < 8; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        /// <summary>
        /// On little-endian hardware the value's low byte lands in byte 2 and the next in byte 3,
        /// so 0x1234 gives 0x34 then 0x12.
        /// </summary>
        public int Checksum
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 16;
                for (int i = 0; i < 16; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        /// <summary>
        /// Returns a new array on each call, so later setter calls do not change buffers already
        /// taken.
        /// </summary>
        public byte[] GetBuffer()
        {
            byte[] bytsArray = new byte[4];
            m_PimHeade.CopyTo(bytsArray, 0);
            return bytsArray;
        }
    }

    /// <summary>
    /// A 6-byte option: 16-bit Type, 16-bit Length, then the 16-bit Value that its Length of 2
    /// declares.
    /// </summary>
    class PIM_Option_Hold
    {
        protected BitArray m_PimHeade = null;  // Header PIM

        public PIM_Option_Hold()
        {
            m_PimHeade = new BitArray(48);
        }

        /// <summary>
        /// Bytes 0 and 1 take the value's low 16 bits, low byte first on little-endian hardware.
        /// </summary>
        public int Type
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 0;
                for (int i = 0; i < 16; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        /// <summary>
        /// Bytes 2 and 3, packed the same way as Type.
        /// </summary>
        public int Length
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 16;
                for (int i = 0; i < 16; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        public int Value
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 32;
                // Only 16 bits of Value are written, filling bytes 4 and 5.
                for (int i = 0; i < 16; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        public byte[] GetBuffer()
        {
            byte[] bytsArray = new byte[6];
            m_PimHeade.CopyTo(bytsArray, 0);
            return bytsArray;
        }
    }

    /// <summary>
    /// An 8-byte option laid out like PIM_Option_Hold, except that Value takes a full 32 bits in
    /// bytes 4 to 7.
    /// </summary>
    class PIM_Option_GenerationID
    {
        protected BitArray m_PimHeade = null;  // Header PIM

        public PIM_Option_GenerationID()
        {
            m_PimHeade = new BitArray(64);
        }

        public int Type
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 0;
                for (int i = 0; i < 16; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        public int Length
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 16;
                for (int i = 0; i < 16; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        public int Value
        {
            set
            {
                BitArray oTemp = new BitArray(System.BitConverter.GetBytes(value));
                int iTotal = 32;
                // All 32 bits of the int are copied, so a negative value keeps its whole bit
                // pattern.
                for (int i = 0; i < 32; i++)
                {
                    m_PimHeade[iTotal] = oTemp[i];
                    iTotal++;
                }
            }
        }

        public byte[] GetBuffer()
        {
            byte[] bytsArray = new byte[8];
            m_PimHeade.CopyTo(bytsArray, 0);
            return bytsArray;
        }
    }


    /// <summary>
    /// The three getters hand out the owned parts themselves, so fields set through them show up in
    /// the next GetBuffer.
    /// </summary>
    class PIM_Hello
    {
        protected PIM_Header m_header;

        protected PIM_Option_Hold m_hold;

        protected PIM_Option_GenerationID m_generationID;

        public PIM_Hello()
        {
            m_header = new PIM_Header();
            m_hold = new PIM_Option_Hold();
            m_generationID = new PIM_Option_GenerationID();
        }

        public PIM_Header Header
        {
            get { return m_header; }
        }

        public PIM_Option_Hold Hold
        {
            get
            {
                return m_hold;
            }
        }

        public PIM_Option_GenerationID GenerationID
        {
            get
            {
                return m_generationID;
            }
        }

        public byte[] GetBuffer()
        {
            byte[] head = m_header.GetBuffer();
            byte[] hold = m_hold.GetBuffer();
            byte[] gen = m_generationID.GetBuffer();

            // Fixed total of 4 + 6 + 8 = 18 bytes; the order of the copies below sets the wire
            // order.
            byte[] Pim = new byte[head.Length + hold.Length + gen.Length];

            // iTotal is the write offset: the hold option starts at 4 and the generation option at
            // 10.
            int iTotal = 0;
            System.Array.Copy(head, 0, Pim, iTotal, head.Length);
            iTotal = iTotal + head.Length;

            System.Array.Copy(hold, 0, Pim, iTotal, hold.Length);
            iTotal = iTotal + hold.Length;

            System.Array.Copy(gen, 0, Pim, iTotal, gen.Length);
            iTotal = iTotal + gen.Length;
            return Pim;
        }
    }
}
