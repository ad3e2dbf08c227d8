using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the channel of contract T to the application server at host valueA, port valueB.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name));
            KnownTypesSerializerBehavior.Apply(factory.Endpoint.Contract);
            Channel = factory.CreateChannel();
        }
    }
}
