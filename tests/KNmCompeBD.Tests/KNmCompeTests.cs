using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AppServer;
using KNmCompeBD;
using Xunit;

namespace KNmCompeBD.Tests
{
    /// <summary>
    /// Each test starts the stand-in server on a free port and drives KNmCompe as a COM host does.
    /// </summary>
    public class KNmCompeTests : IDisposable
    {
        /// <summary>
        /// This text ends the COMException message when a call is given up after a lost session;
        /// the tests use EndsWith, so any text may come before it.
        /// </summary>
        private const string Expired = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Field initializers run before the constructor, so the port is already chosen when the
        /// server is started on it.
        /// </summary>
        private readonly int port = FreePort();
        private readonly KNmCompe compe = new KNmCompe();
        /// <summary>
        /// This field is not readonly because Restart replaces the server with a new one on the
        /// same port.
        /// </summary>
        private Server server;

        public KNmCompeTests()
        {
            server = new Server(port, "dspEmpleados", "dspNomina");
            compe.Set_Appserver("localhost", port.ToString());
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Binding port 0 makes the OS pick an unused port, which is read back and then released.
        /// The constructor and the extra servers use it, and ProgramLoginWithNoServer uses it to
        /// get a port where nothing is listening.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Only the login result is kept; the data out and the error text are discarded.
        /// </summary>
        private int Login(string user)
        {
            return compe.ProgramLogin(new object[] { user }, out object dataOut, out string error);
        }

        /// <summary>
        /// Dispose closes the listener and every accepted connection, so KNmCompe's open session is
        /// lost. The replacement server starts with empty providers and sessions that have not
        /// logged in.
        /// </summary>
        private void Restart()
        {
            server.Dispose();
            server = new Server(port, "dspEmpleados", "dspNomina");
        }

        private static string ConsoleOf(Action call)
        {
            TextWriter before = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                call();
            }
            finally
            {
                Console.SetOut(before);
            }
            return output.ToString();
        }

        [Fact]
        public void SetAppserverPointsTheCallsAtThatServer()
        {
            int otherPort = FreePort();
            using (new Server(otherPort, "dspOtro"))
            {
                // The second Set_Appserver overrides the constructor's call; only the other server
                // offers dspOtro, so the provider list shows which server answered.
                compe.Set_Appserver("localhost", otherPort.ToString());
                Login("ana");
                Assert.Equal(new object[] { "dspOtro" }, compe.AS_GetProviderNames());
            }
        }

        [Fact]
        public void ProgramLoginReturnsTheServersResult()
        {
            Assert.Equal(0, compe.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out string error));
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal("", error);
            Assert.Equal(1, compe.ProgramLogin(new object[] { "" }, out dataOut, out error));
            Assert.Equal("Usuario requerido", error);
        }

        [Fact]
        public void ProgramLoginWithNoServerReturnsZeroAndTheErrorText()
        {
            // A port that was just released has no listener, so the connection fails. KNmCompe is
            // expected to return 0, hand back 0 as data out, and put the endpoint address in the
            // error text.
            compe.Set_Appserver("localhost", FreePort().ToString());
            Assert.Equal(0, compe.ProgramLogin(new object[] { "ana" }, out object dataOut, out string error));
            Assert.Equal(0, dataOut);
            Assert.Contains("net.tcp://localhost:", error);
        }

        [Fact]
        public void ServerFaultsReachTheHostAsComException()
        {
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => compe.BuscarFechaServidor()).Message);
            Login("ana");
            object ownerData = null;
            Assert.Equal("Proveedor no encontrado: dspX", Assert.Throws<COMException>(() => compe.AS_GetParams("dspX", ref ownerData)).Message);
        }

        [Fact]
        public void AS_GetProviderNamesListsTheProviders()
        {
            Login("ana");
            Assert.Equal(new object[] { "dspEmpleados", "dspNomina" }, compe.AS_GetProviderNames());
        }

        [Fact]
        public void AS_ApplyUpdatesHandsANullResultOnAsDBNull()
        {
            Login("ana");
            object ownerData = "owner";
            Assert.Equal(DBNull.Value, compe.AS_ApplyUpdates("dspEmpleados", new object[] { 1, "Ana" }, 0, out int errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
            Assert.Equal("owner", ownerData);
        }

        [Fact]
        public void AS_GetRecordsFetchesTheRecordsAndHandsParamsBackEmpty()
        {
            Login("ana");
            object ownerData = null;
            compe.AS_ApplyUpdates("dspNomina", "uno", 0, out int errorCount, ref ownerData);
            compe.AS_ApplyUpdates("dspNomina", new object[] { 2, "dos" }, 0, out errorCount, ref ownerData);
            object parameters = new object[] { "p1", 2 };
            Assert.Equal(new object[] { "uno", new object[] { 2, "dos" } }, compe.AS_GetRecords("dspNomina", -1, out int recsOut, 0, "SELECT", ref parameters, ref ownerData));
            Assert.Equal(2, recsOut);
            // Params comes back as an empty string, not as the array that was sent.
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AS_GetRecordsTakesNullCommandTextAndDBNullOrSingleParams()
        {
            Login("ana");
            object ownerData = null;
            foreach (object value in new object[] { DBNull.Value, "solo" })
            {
                object parameters = value;
                // Nothing has been applied to dspNomina in this test, so both the DBNull and the
                // single-value form give an empty record array.
                Assert.Equal(new object[0], compe.AS_GetRecords("dspNomina", -1, out int recsOut, 0, null, ref parameters, ref ownerData));
                Assert.Equal("", parameters);
            }
        }

        [Fact]
        public void AS_GetParamsGivesTheProvidersParams()
        {
            Login("ana");
            object ownerData = "owner";
            Assert.Equal(new object[] { "dspEmpleados", "owner" }, compe.AS_GetParams("dspEmpleados", ref ownerData));
            Assert.Equal("owner", ownerData);
        }

        [Fact]
        public void AS_RowRequestForwardsTheRow()
        {
            Login("ana");
            object ownerData = "owner";
            Assert.Equal(new object[] { "dspNomina", new object[] { 7, "fila" }, 3, "owner" }, compe.AS_RowRequest("dspNomina", new object[] { 7, "fila" }, 3, ref ownerData));
        }

        [Fact]
        public void AS_DataRequestForwardsTheData()
        {
            Login("ana");
            Assert.Equal(new object[] { "dspEmpleados", new object[] { "a", 2 } }, compe.AS_DataRequest("dspEmpleados", new object[] { "a", 2 }));
        }

        [Fact]
        public void GenericReturnsTheServersResult()
        {
            Login("ana");
            Assert.Equal(2, compe.Generic(new object[] { "a", 2 }, out object dataOut));
            Assert.Equal(new object[] { "a", 2 }, dataOut);
        }

        [Fact]
        public void AS_DataRequestAndGenericSendDBNullAsOneEmptyString()
        {
            Login("ana");
            // DBNull is expected to reach the server as a one-element array holding "", so
            // Generic, which returns the length of its input, gives 1.
            Assert.Equal(new object[] { "dspEmpleados", new object[] { "" } }, compe.AS_DataRequest("dspEmpleados", DBNull.Value));
            Assert.Equal(1, compe.Generic(DBNull.Value, out object dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
        }

        [Fact]
        public void AS_ExecuteRunsTheProviderCommand()
        {
            Login("ana");
            object parameters = new object[] { "p1", 2 };
            object ownerData = "owner";
            compe.AS_Execute("dspNomina", "UPDATE", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "p1", 2 }, parameters);
            Assert.Equal("owner", ownerData);
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServersDate()
        {
            Login("ana");
            // Server and test read the same machine clock, so the one-minute window only has to
            // allow for the time the call takes.
            Assert.InRange(compe.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasReachesTheServer()
        {
            Login("ana");
            Assert.Contains("ActualizarSalidas PRG01 (ana)", ConsoleOf(() => compe.ActualizarSalidas("PRG01")));
        }

        [Fact]
        public void AsignaEmpresaReachesTheServer()
        {
            Login("ana");
            Assert.Contains("AsignaEmpresa 01, Central (ana)", ConsoleOf(() => compe.AsignaEmpresa(new object[] { "01", "Central" })));
        }

        [Fact]
        public void BuscarPathProgramaArregloGivesTheServersData()
        {
            Login("ana");
            compe.BuscarPathProgramaArreglo(new object[] { "PRG01", "PRG02" }, "", "A", "ana", out object dataOut);
            Assert.Equal(new object[] { "PRG01", "PRG02" }, dataOut);
        }

        [Fact]
        public void GenerarRMTReturnsTheServersResult()
        {
            Login("ana");
            Assert.Equal(3, compe.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void EjecutarSQLReturnsTheServersResult()
        {
            Login("ana");
            Assert.Equal(2, compe.EjecutarSQL(new object[] { "SELECT 1", 5 }, out object dataOut, out string error));
            Assert.Equal(new object[] { "SELECT 1", 5 }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void RetriedCallsReconnectAndLogInAgainAfterALostSession()
        {
            Login("ana");
            object ownerData = null;
            object parameters = DBNull.Value;
            Action[] calls =
            {
                () => compe.AS_GetRecords("dspNomina", -1, out int recsOut, 0, null, ref parameters, ref ownerData),
                () => compe.AS_DataRequest("dspNomina", DBNull.Value),
                () => compe.AS_GetProviderNames(),
                () => compe.AS_GetParams("dspNomina", ref ownerData),
                () => compe.AS_RowRequest("dspNomina", "fila", 1, ref ownerData),
            };
            // Each read follows its own Restart without a new Login from the test. It can only
            // succeed if KNmCompe reconnects and logs in again before sending it.
            foreach (Action call in calls)
            {
                Restart();
                call();
            }
            // These two are resent only when the channel had already faulted, so nothing was sent.
            Action[] writes =
            {
                () => compe.AS_ApplyUpdates("dspNomina", "uno", 0, out int errorCount, ref ownerData),
                () => compe.EjecutarSQL(new object[] { "SELECT 1" }, out object dataOut, out string error),
            };
            foreach (Action call in writes)
            {
                // Right after a restart the write fails with the expiry text, and the test expects
                // it not to be resent; the next try then succeeds.
                Restart();
                Assert.EndsWith(Expired, Assert.Throws<COMException>(call).Message);
                call();
                // Two failed GenerarRMT calls leave the channel faulted, so the write after them
                // is expected to reconnect and succeed.
                Restart();
                for (int i = 0; i < 2; i++)
                    Assert.Throws<COMException>(() => compe.GenerarRMT(new object[] { "a" }));
                call();
            }
        }

        [Fact]
        public void AS_ApplyUpdatesAndEjecutarSQLAreNotResentWhenTheReplyIsLost()
        {
            Login("ana");
            // A reply over the client's 64 KB quota is lost after the server has run the call.
            string big = new string('x', 70000);
            object ownerData = big;
            // The server has already stored "uno" when the oversized reply is lost.
            Assert.EndsWith(Expired, Assert.Throws<COMException>(() => compe.AS_ApplyUpdates("dspNomina", "uno", 0, out int errorCount, ref ownerData)).Message);
            object parameters = DBNull.Value;
            ownerData = null;
            // Exactly one "uno" comes back, which shows the lost AS_ApplyUpdates was not sent a
            // second time.
            Assert.Equal(new object[] { "uno" }, compe.AS_GetRecords("dspNomina", -1, out int recsOut, 0, null, ref parameters, ref ownerData));
            string output = ConsoleOf(() => Assert.EndsWith(Expired, Assert.Throws<COMException>(() => compe.EjecutarSQL(new object[] { big }, out object dataOut, out string error)).Message));
            Assert.Single(output.Split('\n'), line => line.StartsWith("EjecutarSQL"));
        }

        [Fact]
        public void OtherCallsRaiseComExceptionAfterALostSession()
        {
            Login("ana");
            Restart();
            object ownerData = null;
            object parameters = null;
            // Only the exception type is checked here, not the message.
            Assert.Throws<COMException>(() => compe.AS_Execute("dspNomina", "UPDATE", ref parameters, ref ownerData));
            Action[] calls =
            {
                () => compe.Generic(new object[] { "a" }, out object dataOut),
                () => compe.BuscarFechaServidor(),
                () => compe.ActualizarSalidas("PRG01"),
                () => compe.BuscarPathProgramaArreglo(new object[] { "PRG01" }, "", "A", "ana", out object dataOut),
                () => compe.GenerarRMT(new object[] { "a" }),
                () => compe.AsignaEmpresa(new object[] { "01" }),
            };
            // Each of these calls is expected to give up with the expiry text instead of
            // reconnecting.
            foreach (Action call in calls)
                Assert.EndsWith(Expired, Assert.Throws<COMException>(call).Message);
        }

        [Fact]
        public void ReconnectRaisesTheRefusedLoginsErrorText()
        {
            Login("");
            Restart();
            object ownerData = null;
            object parameters = DBNull.Value;
            // The reconnect after the restart logs in with the same empty name, and the test
            // expects the server's refusal text as the message.
            Assert.Equal("Usuario requerido", Assert.Throws<COMException>(() => compe.AS_GetRecords("dspNomina", -1, out int recsOut, 0, null, ref parameters, ref ownerData)).Message);
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            Login("ana");
            compe.Dispose();
            // Once Dispose has run, further calls are expected to fail with a COMException.
            Assert.Throws<COMException>(() => compe.BuscarFechaServidor());
        }

        [Fact]
        public void DisposeAbortsAFaultedChannel()
        {
            Login("ana");
            Restart();
            // The first failure leaves the channel open; the second one faults it.
            for (int i = 0; i < 2; i++)
                Assert.Throws<COMException>(() => compe.GenerarRMT(new object[] { "a" }));
            // There is no assertion: the test passes only if Dispose returns without throwing on
            // the faulted channel.
            compe.Dispose();
        }
    }
}
