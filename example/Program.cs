// Does the host program's part, which COM does on Windows: creates KNmRprco, connects and logs in,
// then reads through IAppServer.
// Arguments: host port user password provider
using System;
using KNmRprcoBD;
using Midas;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (KNmRprco server = new KNmRprco())
            {
                IKNmRprco host = server;
                IAppServer appServer = server;
                host.Set_Appserver(args[0], args[1]);
                object data;
                string error;
                int result = host.ProgramLogin(new object[] { args[2], args[3] }, out data, out error);
                Console.WriteLine("ProgramLogin: " + result + " " + error);

                Console.WriteLine("Providers: " + appServer.AS_GetProviderNames());
                int records;
                object parameters = DBNull.Value, owner = null;
                foreach (object[] row in (object[])appServer.AS_GetRecords(args[4], -1, out records, 0, null, ref parameters, ref owner))
                    Console.WriteLine(string.Join(" | ", row));
                Console.WriteLine("Server date: " + host.BuscarFechaServidor());
            }
        }
    }
}
