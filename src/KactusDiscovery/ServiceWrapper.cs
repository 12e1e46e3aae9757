using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Makes the channel for contract T to the application server at host valueA, port valueB,
    /// over net.tcp, which gives the session that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            ChannelFactory<T> factory = new ChannelFactory<T>(binding, address);
            this.Channel = factory.CreateChannel();
        }
    }
}
