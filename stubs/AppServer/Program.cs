// Stand-in for the remote application server that KNmRprco calls, which can't be had here: it
// serves IKNmRprcoWCF over net.tcp from an in-memory SQLite database made from seed.sql.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KNmRprcoBD.ServiceReference;

namespace AppServer
{
    public static class Program
    {
        /// <summary>
        /// Opens the service at net.tcp://localhost:{port}/IKNmRprcoWCF.
        /// </summary>
        public static ServiceHost Start(int port)
        {
            ServiceHost host = new ServiceHost(typeof(AppServerService));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKNmRprcoWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/IKNmRprcoWCF");
            KnownTypesSerializerBehavior.Apply(endpoint.Contract);
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8733;
            using (Start(port))
            {
                Console.WriteLine("Application server stand-in listening on port " + port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
