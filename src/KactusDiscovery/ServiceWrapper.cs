using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Makes the channel for contract T to the application server at the given host and port,
    /// over net.tcp, which gives the session that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string host, string port)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name);
            ChannelFactory<T> factory = new ChannelFactory<T>(binding, address);
            this.Channel = factory.CreateChannel();
        }
    }
}
