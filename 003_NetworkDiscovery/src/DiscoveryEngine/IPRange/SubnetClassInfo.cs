/*
 * Holds one subnet string, a run flag and a count of assets found in that subnet, and orders such
 * records by that count from highest to lowest.
 */
using System;

namespace NetworkDiscovery.DiscoveryEngine.IPRange
{
    class SubnetClassInfo : System.IComparable
    {
        protected string m_szSubnet;
        protected bool m_bMarkUsRun;
        protected int m_iFoundAssetInSubNet;
        public SubnetClassInfo(string a_Subnet)
        {
            m_szSubnet = a_Subnet;
            m_bMarkUsRun = false;
            m_iFoundAssetInSubNet = 0;
        }

        public SubnetClassInfo()
        {
            m_szSubnet = null;
            m_bMarkUsRun = false;
            m_iFoundAssetInSubNet = 0;
        }

        public string Subnet
        {
            get { return m_szSubnet; }
            set { m_szSubnet = value; }
        }


        public bool MarkUsRun
        {
            get { return m_bMarkUsRun; }
            set { m_bMarkUsRun = value; }
        }

        public int FoundAssetInSubNet
        {
            get { return m_iFoundAssetInSubNet; }
            set { m_iFoundAssetInSubNet = value; }
        }

        /// <summary>
        /// Compares only the asset counts, in reverse: with 5 here and 3 in obj it returns -1, so a
        /// sort places this one first. A null obj throws on the field read, and another type throws
        /// on the cast.
        /// </summary>
        public int CompareTo(Object obj)
        {
            SubnetClassInfo OtherSubNetClassInfo = (SubnetClassInfo)obj;
            if (m_iFoundAssetInSubNet == OtherSubNetClassInfo.m_iFoundAssetInSubNet)
            {
                return 0;
            }
            else if (m_iFoundAssetInSubNet > OtherSubNetClassInfo.m_iFoundAssetInSubNet)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
    }
}
