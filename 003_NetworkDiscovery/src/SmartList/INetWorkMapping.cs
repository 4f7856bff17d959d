namespace NetworkDiscovery.SmartList
{
    /// <summary>
    /// What the engines hand their computers to: the network mapping, or one request's online list.
    /// </summary>
    internal interface INetWorkMapping
    {
        void Enqueue(ComputerInfo a_oNewComputer, string a_EngineName);
    }
}
