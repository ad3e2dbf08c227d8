using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using KNmRprcoBD;
using Midas;
using Xunit;

namespace KNmRprcoBD.Tests
{
    /// <summary>
    /// The stand-in application server, hosted in the test process on a free port.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Stays the same for the fixture's life, so a client made before a restart still points at
        /// the new host.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// Replaced by Restart and by LoseReply, so it always names the most recently started host.
        /// </summary>
        public ServiceHost Host;

        public ServerFixture()
        {
            // Port 0 lets the system choose a free port, which is read back and then released so
            // the service host can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = AppServer.Program.Start(Port);
        }

        /// <summary>
        /// Existing sessions end, and the new host's sessions start with no user logged in, so
        /// clients must log in again.
        /// </summary>
        public void Restart()
        {
            Host.Close();
            Host = AppServer.Program.Start(Port);
        }

        /// <summary>
        /// Loses the reply of the operation: once the server has run it, a new server takes the
        /// port and the session is dropped.
        /// </summary>
        public void LoseReplyOf(string operation)
        {
            // Installs on the current Host only, so call it after any Restart; a later Restart
            // drops the inspector.
            foreach (ChannelDispatcher channel in Host.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                    endpoint.DispatchRuntime.MessageInspectors.Add(new LoseReply { Fixture = this, Operation = operation });
        }

        private class LoseReply : IDispatchMessageInspector
        {
            public ServerFixture Fixture;
            public string Operation;

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                return null;
            }

            /// <summary>
            /// Runs after the operation has executed on the server, so its effects stay even though
            /// the client never gets the reply.
            /// </summary>
            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                // Action ends with the operation name, so this matches only the requested
                // operation and returns early for every other reply.
                if (!OperationContext.Current.IncomingMessageHeaders.Action.EndsWith("/" + Operation))
                    return;
                // The new server listens before the session drops, so the reconnect finds it.
                foreach (ChannelDispatcherBase channel in Fixture.Host.ChannelDispatchers)
                    channel.Listener.Close();
                Fixture.Host = AppServer.Program.Start(Fixture.Port);
                // Aborting the session's channel here discards the reply before it is written, so
                // the client sees a transport failure.
                OperationContext.Current.Channel.Abort();
            }
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    /// <summary>
    /// Each test has its own server: under Mono a server can lose a connection that comes just
    /// after another one closed.
    /// </summary>
    public class KNmRprcoTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a fresh server and
        /// port.
        /// </summary>
        private readonly ServerFixture fixture = new ServerFixture();
        /// <summary>
        /// Shared targets for the out and ref arguments; they hold whatever the last call wrote.
        /// </summary>
        private object data, owner;
        private string error;
        private int count;

        public void Dispose()
        {
            fixture.Dispose();
        }

        /// <summary>
        /// What the host does: creates the object, points it at the server and logs in.
        /// </summary>
        private KNmRprco LoggedIn()
        {
            KNmRprco server = new KNmRprco();
            server.Set_Appserver("localhost", fixture.Port.ToString());
            // These credentials must match a USUARIOS row in the seed data; a return of 0 means
            // login succeeded.
            Assert.Equal(0, server.ProgramLogin(new object[] { "ADMIN", "admin123" }, out data, out error));
            return server;
        }

        [Fact]
        public void ProgramLogin_ReturnsTheUserOrTheErrorText()
        {
            using (KNmRprco server = LoggedIn())
            {
                // The login hands back the matched row as USUARIO then NOMBRE.
                Assert.Equal(new object[] { "ADMIN", "Administrador" }, (object[])data);
                // A bad password is not an exception: the call returns 1 and the server's message
                // comes back in error.
                Assert.Equal(1, server.ProgramLogin(new object[] { "ADMIN", "mala" }, out data, out error));
                Assert.Equal("Usuario o clave no válidos", error);

                // Under Mono the channel connects in Set_Appserver, so the transport fails at a
                // login only once the server has gone away after the channel was made.
                fixture.Restart();
                // After the restart the transport failure is also reported as a return of 1 with
                // the timeout text, not thrown.
                Assert.Equal(1, server.ProgramLogin(new object[] { "ADMIN", "admin123" }, out data, out error));
                Assert.Equal("The operation has timed out.", error);
            }
        }

        [Fact]
        public void Provider_ReadsColumnsAndRows()
        {
            using (KNmRprco server = LoggedIn())
            {
                IAppServer appServer = server;
                // Provider names arrive as one comma-separated string of table names.
                Assert.Contains("EMPLEADOS", ((string)appServer.AS_GetProviderNames()).Split(','));
                // Column names come back in table order, and the first one is the key used by
                // AS_RowRequest and AS_DataRequest.
                Assert.Equal(new object[] { "CODIGO", "NOMBRE", "AREA" }, (object[])appServer.AS_GetParams("EMPLEADOS", ref owner));

                object parameters = DBNull.Value;
                // With Count 2 only two rows come back, and count reports the number actually
                // returned.
                object[] rows = (object[])appServer.AS_GetRecords("EMPLEADOS", 2, out count, 0, null, ref parameters, ref owner);
                Assert.Equal(2, count);
                // INTEGER columns come back from SQLite as long, hence 1L rather than 1.
                Assert.Equal(new object[] { 1L, "Ana Gomez", "Contabilidad" }, (object[])rows[0]);
                parameters = "Sistemas";
                // Count -1 means no limit, and the single string fills the one ? placeholder in
                // CommandText.
                rows = (object[])appServer.AS_GetRecords("EMPLEADOS", -1, out count, 0, "SELECT NOMBRE FROM EMPLEADOS WHERE AREA = ?", ref parameters, ref owner);
                Assert.Equal(new object[] { "Luis Rojas" }, (object[])rows.Single());
                // Expects Params to come back as an empty string after the call.
                Assert.Equal("", parameters);

                // A NULL column value comes back as null in the row.
                Assert.Equal(new object[] { 3L, "Marta Diaz", null }, (object[])appServer.AS_RowRequest("EMPLEADOS", 3L, 0, ref owner));
                // The keys are matched against the first column, so rows 1 and 2 come back.
                rows = (object[])appServer.AS_DataRequest("EMPLEADOS", new object[] { 1L, 2L });
                Assert.Equal(new object[] { 1L, 2L }, rows.Select(row => ((object[])row)[0]));
                // DBNull.Value as Data is expected to match no rows.
                Assert.Empty((object[])appServer.AS_DataRequest("EMPLEADOS", DBNull.Value));
            }
        }

        [Fact]
        public void Provider_AppliesUpdatesAndExecutesCommands()
        {
            using (KNmRprco server = LoggedIn())
            {
                IAppServer appServer = server;
                object delta = new object[] { new object[] { 10L, "Pedro Ruiz", "Ventas" } };
                // With no failed rows the call is expected to return DBNull.Value and report zero
                // errors.
                Assert.Equal(DBNull.Value, appServer.AS_ApplyUpdates("EMPLEADOS", delta, 0, out count, ref owner));
                Assert.Equal(0, count);
                Assert.Equal("Pedro Ruiz", ((object[])appServer.AS_RowRequest("EMPLEADOS", 10L, 0, ref owner))[1]);

                object parameters = new object[] { "Compras", 10L };
                // The array elements bind to the ? placeholders in order: AREA = "Compras", then
                // CODIGO = 10.
                appServer.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET AREA = ? WHERE CODIGO = ?", ref parameters, ref owner);
                Assert.Equal("Compras", ((object[])appServer.AS_RowRequest("EMPLEADOS", 10L, 0, ref owner))[2]);
            }
        }

        [Fact]
        public void Sql_ReturnsRowsOrTheDatabaseError()
        {
            using (KNmRprco server = LoggedIn())
            {
                // The first element is the SQL and the rest are its parameters; data receives an
                // array of rows.
                Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT NOMBRE FROM EMPRESAS WHERE CODIGO = ?", "002" }, out data, out error));
                Assert.Equal("Empresa Filial", ((object[])((object[])data)[0])[0]);
                // A database error is returned as 1, with SQLite's message, which names the
                // missing table, in error.
                Assert.Equal(1, server.EjecutarSQL(new object[] { "SELECT * FROM NINGUNA" }, out data, out error));
                Assert.Contains("NINGUNA", error);
                // A bare string instead of an object[] is expected to raise COMException rather
                // than return a code.
                Assert.Throws<COMException>(() => server.EjecutarSQL("SELECT 1", out data, out error));

                // Generic returns the number of rows, here the two seeded companies.
                Assert.Equal(2, server.Generic(new object[] { "SELECT CODIGO FROM EMPRESAS" }, out data));
                Assert.Equal(new object[] { "001" }, (object[])((object[])data)[0]);
            }
        }

        [Fact]
        public void SessionCalls_UseTheUserAndCompanyOfTheSession()
        {
            using (KNmRprco server = LoggedIn())
            {
                Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                // The company set here and the logged-in user are the values ActualizarSalidas
                // writes into SALIDAS.
                server.AsignaEmpresa(new object[] { "002" });
                server.ActualizarSalidas("PERSONAL");
                Assert.Equal(1, server.Generic(new object[] { "SELECT USUARIO FROM SALIDAS WHERE EMPRESA = ? AND PROGRAMA = ?", "002", "PERSONAL" }, out data));
                Assert.Equal("ADMIN", ((object[])((object[])data)[0])[0]);

                // A known program code gives its path with the parameters appended after a space;
                // an unknown code gives an empty string.
                server.BuscarPathProgramaArreglo(new object[] { "NOMINA", "OTRO" }, "/s", "A", "ADMIN", out data);
                Assert.Equal(new object[] { @"C:\Programas\Nomina.exe /s", "" }, (object[])data);

                // GenerarRMT returns the new row's id, and its data is stored joined with "|".
                int id = server.GenerarRMT(new object[] { "ADMIN", "PERSONAL" });
                Assert.Equal(1, server.Generic(new object[] { "SELECT ID FROM RMT WHERE ID = ? AND DATOS = ?", id, "ADMIN|PERSONAL" }, out data));
            }
        }

        [Fact]
        public void LostConnection_ReconnectsAndLogsInAgainWhereTheCallRetries()
        {
            using (KNmRprco server = LoggedIn())
            {
                // The restart drops the session, so this read only succeeds if KNmRprco reconnects
                // and logs in again, since the server refuses provider calls without a login.
                fixture.Restart();
                object parameters = DBNull.Value;
                object[] rows = (object[])((IAppServer)server).AS_GetRecords("EMPRESAS", -1, out count, 0, null, ref parameters, ref owner);
                Assert.Equal(new object[] { "001", "Empresa Principal" }, (object[])rows[0]);

                // A change whose reply is lost is not run again: the call reconnects and reports it.
                fixture.LoseReplyOf("EjecutarSQL");
                Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "INSERT INTO RMT (DATOS) VALUES ('sin respuesta')" }, out data, out error));
                fixture.LoseReplyOf("AS_ApplyUpdates");
                object delta = new object[] { new object[] { null, "sin respuesta" } };
                Assert.Throws<COMException>(() => ((IAppServer)server).AS_ApplyUpdates("RMT", delta, 0, out count, ref owner));
                // A count of 2 shows that each lost-reply change ran exactly once and was not
                // repeated after the reconnect.
                Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM RMT WHERE DATOS = 'sin respuesta'" }, out data, out error));
                Assert.Equal(2L, ((object[])((object[])data)[0])[0]);

                fixture.Restart();
                // Generic is not expected to recover from the dropped session; it fails with the
                // server-side inactivity text.
                COMException ex = Assert.Throws<COMException>(() => server.Generic(new object[] { "SELECT 1" }, out data));
                Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
            }
        }

        [Fact]
        public void ServiceFault_ReachesTheCallerWithTheServiceText()
        {
            using (KNmRprco server = LoggedIn())
            {
                // The server's FaultException text arrives unchanged as the COMException message.
                COMException ex = Assert.Throws<COMException>(() => ((IAppServer)server).AS_GetParams("NINGUNO", ref owner));
                Assert.Equal("Proveedor NINGUNO no existe", ex.Message);
            }
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            KNmRprco server = LoggedIn();
            server.Dispose();
            // Once disposed, any further call is expected to raise COMException.
            Assert.Throws<COMException>(() => server.BuscarFechaServidor());
        }
    }
}
