using System;

namespace NetworkDiscovery.DiscoveryEngine
{
    /// <summary>
    /// Base of every discovery engine: the running flag, the interval between passes, the ping and
    /// DNS time-outs, and the success event that the server listing engine raises.
    /// </summary>
    internal abstract class INetWorkSanner
    {
        public delegate void SuccessOperation();

        public event SuccessOperation OnSuccessOperation;

        protected bool m_bIsRuning;
        protected int m_iSpanSleepTime;
        protected int m_iPingTimeOut;
        protected int m_iDNSTimeOut;

        protected INetWorkSanner()
        {
            m_bIsRuning = false;
            m_iPingTimeOut = ReadTimeOutVaueFromConfig("PING_TIME_OUT", 500);
            m_iDNSTimeOut = ReadTimeOutVaueFromConfig("DNS_TIME_OUT", 3000);
        }

        public abstract void Start();

        public abstract void Stop();

        public virtual void PreparationToStop()
        {
            m_bIsRuning = false;
        }

        /// <summary>
        /// Keeps the interval the engine read from its settings; one that would be a zero or
        /// negative wait becomes one hour.
        /// </summary>
        public void SetNormalSpanTime()
        {
            if (m_iSpanSleepTime <= 0)
            {
                m_iSpanSleepTime = 1000 * 60 * 60;
            }
        }

        protected void InvokeSuccessOperation()
        {
            if (OnSuccessOperation != null)
            {
                OnSuccessOperation();
            }
        }

        protected int ReadTimeOutVaueFromConfig(string a_szConfigKey, int a_iDefaultValue)
        {
            return SmartList.NetWorkMapping.ReadTimeOutVaueFromConfig(a_szConfigKey, a_iDefaultValue);
        }
    }
}
