namespace KNmPbeicBD.Tests
{
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Threading;
    using AppServer;
    using Xunit;

    /// <summary>
    /// Calls KNmPbeic as a COM client does, against the stand-in server hosted in this process.
    /// </summary>
    public class KNmPbeicTests : IDisposable
    {
        /// <summary>
        /// Shared by every test instance. Interlocked.Increment gives each instance the next
        /// number, so the first host listens on localhost:18601 and no two instances share a port.
        /// </summary>
        private static int port = 18600;
        private readonly string valueA = "localhost:" + Interlocked.Increment(ref port);
        private ServiceHost host;
        private object ownerData;

        public KNmPbeicTests()
        {
            this.host = AppServerStandIn.Open(this.valueA, "KNmPbeicWCF", "ana", "clave");
        }

        public void Dispose()
        {
            this.host.Close();
        }

        /// <summary>
        /// Opens a new host at the same address with the given password. The bridge's earlier
        /// session belongs to the closed host, while the database and its tables stay.
        /// </summary>
        private void Restart(string password = "clave")
        {
            this.host.Close();
            this.host = AppServerStandIn.Open(this.valueA, "KNmPbeicWCF", "ana", password);
        }

        /// <summary>
        /// Asserts a result of 1, so a test that gets its bridge from here needs no login check of
        /// its own.
        /// </summary>
        private KNmPbeic Login()
        {
            KNmPbeic bridge = new KNmPbeic();
            bridge.Set_Appserver(this.valueA, "KNmPbeicWCF");
            object dataOut;
            string error;
            Assert.Equal(1, bridge.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            return bridge;
        }

        private object[] Sql(KNmPbeic bridge, params object[] dataIn)
        {
            object dataOut;
            string error;
            Assert.NotEqual(-1, bridge.EjecutarSQL(dataIn, out dataOut, out error));
            return (object[])dataOut;
        }

        private object[] GetRecords(KNmPbeic bridge, string provider, string commandText, object parameters)
        {
            int recsOut;
            object[] rows = (object[])bridge.AS_GetRecords(provider, -1, out recsOut, 0, commandText, ref parameters, ref this.ownerData);
            Assert.Equal(rows.Length, recsOut);
            return rows;
        }

        [Fact]
        public void ConnectsAndLetsGo()
        {
            KNmPbeic bridge = this.Login();
            bridge.Dispose();
            // After Dispose the bridge is expected to throw COMException instead of calling the
            // server.
            Assert.Throws<COMException>(() => bridge.BuscarFechaServidor());
        }

        [Fact]
        public void LoginAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            KNmPbeic bridge = new KNmPbeic();
            bridge.Set_Appserver(this.valueA, "KNmPbeicWCF");
            object dataOut;
            string error;
            Assert.Equal(1, bridge.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal("", error);
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "ana", "mala" }, out dataOut, out error));
            Assert.Null(dataOut);
            Assert.Equal("Usuario o contraseña incorrectos", error);
        }

        [Fact]
        public void LoginToAServerThatWentAwayReturnsZeroWithTheError()
        {
            KNmPbeic bridge = this.Login();
            this.host.Close();
            object dataOut;
            string error;
            Assert.Equal(0, bridge.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(0, dataOut);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void ReadsAProvidersData()
        {
            KNmPbeic bridge = this.Login();
            this.Sql(bridge, "CREATE TABLE LEER (CODIGO TEXT PRIMARY KEY, NOMBRE TEXT)");
            this.Sql(bridge, "INSERT INTO LEER VALUES ('A', 'Ana'), ('B', 'Beto'), ('C', 'Cora')");
            Assert.Contains("LEER", ((string)bridge.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "CODIGO", "NOMBRE" }, bridge.AS_GetParams("LEER", ref this.ownerData));

            object parameters = DBNull.Value;
            int recsOut;
            // A null CommandText is expected to read the whole table just as an empty one does.
            Assert.Equal(3, ((object[])bridge.AS_GetRecords("LEER", -1, out recsOut, 0, null, ref parameters, ref this.ownerData)).Length);
            Assert.Equal(3, recsOut);
            Assert.Equal("", parameters);
            Assert.Equal(2, ((object[])bridge.AS_GetRecords("LEER", 2, out recsOut, 0, "", ref parameters, ref this.ownerData)).Length);
            Assert.Equal(2, recsOut);
            // Array items bind in order: "A" to @1 and "C" to @2.
            object[] rows = this.GetRecords(bridge, "LEER", "SELECT NOMBRE FROM LEER WHERE CODIGO IN (@1, @2) ORDER BY CODIGO", new object[] { "A", "C" });
            Assert.Equal(new object[] { new object[] { "Ana" }, new object[] { "Cora" } }, rows);

            Assert.Equal(new object[] { "B", "Beto" }, bridge.AS_RowRequest("LEER", new object[] { "B" }, 0, ref this.ownerData));
            Assert.Null(bridge.AS_RowRequest("LEER", new object[] { "Z" }, 0, ref this.ownerData));
            Assert.Equal(2, ((object[])bridge.AS_DataRequest("LEER", new object[] { "A", "B" })).Length);
            Assert.Empty((object[])bridge.AS_DataRequest("LEER", DBNull.Value));
        }

        [Fact]
        public void WritesAProvidersData()
        {
            KNmPbeic bridge = this.Login();
            this.Sql(bridge, "CREATE TABLE ESCRIBIR (CODIGO TEXT PRIMARY KEY, NOMBRE TEXT NOT NULL)");
            int errorCount;
            object delta = new object[] { new object[] { "A", "Ana" }, new object[] { "B", "Beto" } };
            Assert.Equal(DBNull.Value, bridge.AS_ApplyUpdates("ESCRIBIR", delta, -1, out errorCount, ref this.ownerData));
            Assert.Equal(0, errorCount);
            // Row "C" breaks NOT NULL. With MaxErrors at 0, the first error makes errors.Count 1 >
            // 0, so the loop stops. "D" and "A" are never tried, which is why A keeps "Ana" and
            // only one error is reported.
            delta = new object[] { new object[] { "C", null }, new object[] { "D", null }, new object[] { "A", "Ada" } };
            Assert.Single((object[])bridge.AS_ApplyUpdates("ESCRIBIR", delta, 0, out errorCount, ref this.ownerData));
            Assert.Equal(1, errorCount);
            object parameters = new object[] { "Bea", "B" };
            // "Bea" binds to @1 and "B" to @2, so B's name changes.
            bridge.AS_Execute("ESCRIBIR", "UPDATE ESCRIBIR SET NOMBRE = @1 WHERE CODIGO = @2", ref parameters, ref this.ownerData);
            object[] rows = this.GetRecords(bridge, "ESCRIBIR", "SELECT NOMBRE FROM ESCRIBIR ORDER BY CODIGO", DBNull.Value);
            Assert.Equal(new object[] { new object[] { "Ana" }, new object[] { "Bea" } }, rows);
        }

        [Fact]
        public void RunsSqlOnTheServer()
        {
            KNmPbeic bridge = this.Login();
            object dataOut;
            string error;
            // DDL changes no rows, so the result is 0. The INSERT reports the 2 rows counted
            // through total_changes(). A SELECT reports its row count, and SQLite's INTEGER
            // arrives as long, hence 5L.
            Assert.Equal(0, bridge.EjecutarSQL(new object[] { "CREATE TABLE SQL_DIRECTO (N INTEGER)" }, out dataOut, out error));
            Assert.Equal(2, bridge.EjecutarSQL(new object[] { "INSERT INTO SQL_DIRECTO VALUES (@1), (@2)", 4, 5 }, out dataOut, out error));
            Assert.Equal(1, bridge.EjecutarSQL(new object[] { "SELECT N FROM SQL_DIRECTO WHERE N > @1", 4 }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { 5L } }, dataOut);
            // A failing statement gives -1, null data and SQLite's message, which names the
            // missing table.
            Assert.Equal(-1, bridge.EjecutarSQL(new object[] { "SELECT * FROM NO_EXISTE" }, out dataOut, out error));
            Assert.Null(dataOut);
            Assert.Contains("NO_EXISTE", error);
        }

        [Fact]
        public void GenericAndAsignaEmpresaAnswerForTheSession()
        {
            KNmPbeic bridge = this.Login();
            // The company is stored on the session. Generic returns user, then company, then the
            // given values, but counts only the given values: here 2.
            bridge.AsignaEmpresa(new object[] { "EMP01" });
            object dataOut;
            Assert.Equal(2, bridge.Generic(new object[] { 7, "x" }, out dataOut));
            Assert.Equal(new object[] { "ana", "EMP01", 7, "x" }, dataOut);
            // DBNull.Value is expected to arrive as no values, so only user and company come back
            // and the count is 0.
            Assert.Equal(0, bridge.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "ana", "EMP01" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidorGivesTheServersDate()
        {
            KNmPbeic bridge = this.Login();
            // Server and test share one clock, so the server's DateTime.Now falls within a minute
            // of the test's.
            Assert.InRange(bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ProgramPathsExitsAndRmtAreKeptOnTheServer()
        {
            KNmPbeic bridge = this.Login();
            this.Sql(bridge, "INSERT INTO PROGRAMAS VALUES (@1, @2)", "P1", "/kactus/p1");
            object dataOut;
            bridge.BuscarPathProgramaArreglo(new object[] { "P1", "P9" }, "", "", "", out dataOut);
            // The unknown code P9 maps to "" rather than null.
            Assert.Equal(new object[] { "/kactus/p1", "" }, dataOut);

            bridge.ActualizarSalidas("P1");
            // Each call adds one row. No other test writes P1 to SALIDAS, so exactly one row is
            // expected.
            Assert.Single(this.Sql(bridge, "SELECT FECHA FROM SALIDAS WHERE PROGRAMA = @1", "P1"));

            int numero = bridge.GenerarRMT(new object[] { "R", 3 });
            Assert.Equal(new object[] { new object[] { "R|3" } }, this.Sql(bridge, "SELECT DATOS FROM RMT WHERE NUMERO = @1", numero));
        }

        [Fact]
        public void ServerFaultsReachTheCallerAsComException()
        {
            KNmPbeic bridge = this.Login();
            object parameters = DBNull.Value;
            int recsOut;
            COMException exception = Assert.Throws<COMException>(() => bridge.AS_GetRecords("NO_EXISTE", -1, out recsOut, 0, "", ref parameters, ref this.ownerData));
            Assert.Contains("no such table: NO_EXISTE", exception.Message);
        }

        [Fact]
        public void AfterADroppedSessionRetryingMethodsLogInAgainAndOthersReportInactivity()
        {
            KNmPbeic bridge = this.Login();
            this.Sql(bridge, "CREATE TABLE RECONECTAR (N INTEGER)");
            // Same password: AS_GetRecords is expected to log in again by itself and succeed. The
            // table is still there because the database outlives the host.
            this.Restart();
            Assert.Empty(this.GetRecords(bridge, "RECONECTAR", "", DBNull.Value));

            this.Restart("otra");
            COMException refused = Assert.Throws<COMException>(() => this.GetRecords(bridge, "RECONECTAR", "", DBNull.Value));
            Assert.Equal("Usuario o contraseña incorrectos", refused.Message);

            this.Restart();
            object dataOut;
            // Generic is expected not to log in again. After the dropped session it raises the
            // inactivity message instead.
            COMException exception = Assert.Throws<COMException>(() => bridge.Generic(new object[] { 1 }, out dataOut));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", exception.Message);
            bridge.Dispose();
        }
    }
}
