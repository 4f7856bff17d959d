/*
 * Holds one unsigned 64-bit machine count, which the property reads and writes straight through a
 * protected field that subclasses can also set.
 */
namespace NetworkDiscovery.XSD
{
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;

    public class DebugProperties
    {

        protected ulong m_TotalMachinesInList;

        public ulong TotalMachinesInList
        {
            get
            {
                return m_TotalMachinesInList;
            }
            set
            {
                m_TotalMachinesInList = value;
            }
        }
    }
}
