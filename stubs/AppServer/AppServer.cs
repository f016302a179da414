// Stand-in for the application server behind IAppServerWcf: serves the contract over net.tcp
// on an in-memory SQLite database, one for the whole process, shared by all sessions.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using AppServerBridge.ServiceReference;
    using KactusDiscovery;
    using Mono.Data.Sqlite;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerStandIn : IAppServerWcf
    {
        private static SqliteConnection db;
        private static string g_user;
        private static string g_password;
        private string user;
        private object company = "";

        public static void Main(string[] args)
        {
            Open(args[0], args[1], args[2], args[3]);
            Console.WriteLine("net.tcp://" + args[0] + "/" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Opens the endpoint at net.tcp://{valueA}/{valueB} for the given user and password.</summary>
        public static ServiceHost Open(string valueA, string valueB, string user, string password)
        {
            g_user = user;
            g_password = password;
            if (db == null)
            {
                db = new SqliteConnection("Data Source=:memory:");
                db.Open();
                Rows("CREATE TABLE PROGRAMAS (CODIGO TEXT PRIMARY KEY, RUTA TEXT); CREATE TABLE SALIDAS (PROGRAMA TEXT, FECHA TEXT); CREATE TABLE RMT (NUMERO INTEGER PRIMARY KEY, DATOS TEXT)", new object[0]);
            }
            ServiceHost host = new ServiceHost(typeof(AppServerStandIn));
            KnownTypesSerializerBehavior.Apply(host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), "net.tcp://" + valueA + "/" + valueB));
            host.Open();
            return host;
        }

        /// <summary>
        /// Runs sql with values as @1, @2, ...; returns at most count rows (all when count is -1).
        /// changed is the number of rows changed, or -1 for a query.
        /// </summary>
        private static object[] Rows(string sql, object[] values, int count = -1)
        {
            int changed;
            return Rows(sql, values, count, out changed);
        }

        private static object[] Rows(string sql, object[] values, int count, out int changed)
        {
            lock (db)
            {
                long before = TotalChanges();
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@" + (i + 1), values[i]);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        List<object> rows = new List<object>();
                        while (rows.Count != count && reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        bool query = reader.FieldCount > 0;
                        reader.Close();
                        changed = query ? -1 : (int)(TotalChanges() - before);
                        return rows.ToArray();
                    }
                }
            }
        }

        private static long TotalChanges()
        {
            using (SqliteCommand command = new SqliteCommand("SELECT total_changes()", db))
            {
                return (long)command.ExecuteScalar();
            }
        }

        /// <summary>One value or an array; an array that holds only "" carries no values.</summary>
        private static object[] Values(object value)
        {
            object[] values = value as object[] ?? (value == null ? new object[0] : new object[] { value });
            return values.Length == 1 && "".Equals(values[0]) ? new object[0] : values;
        }

        private static string Placeholders(object[] values)
        {
            return string.Join(", ", values.Select((v, i) => "@" + (i + 1)));
        }

        private static string Table(string providerName)
        {
            return "\"" + providerName.Replace("\"", "\"\"") + "\"";
        }

        private static object[] Columns(string providerName)
        {
            lock (db)
            {
                using (SqliteCommand command = new SqliteCommand("SELECT * FROM " + Table(providerName) + " LIMIT 0", db))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    return Enumerable.Range(0, reader.FieldCount).Select(i => (object)reader.GetName(i)).ToArray();
                }
            }
        }

        private static string Key(string providerName)
        {
            return Table((string)Columns(providerName)[0]);
        }

        private void Session()
        {
            if (this.user == null)
            {
                throw new FaultException("La sesión no ha iniciado: llame primero a ProgramLogin");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN != null && pDataIN.Length >= 2 && g_user.Equals(pDataIN[0]) && g_password.Equals(pDataIN[1]))
            {
                this.user = g_user;
                pDataOUT = new object[] { this.user };
                pStError = "";
                return 1;
            }
            pDataOUT = null;
            pStError = "Usuario o contraseña incorrectos";
            return 0;
        }

        public object AS_GetProviderNames()
        {
            this.Session();
            return string.Join(",", Rows("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0]).Select(r => ((object[])r)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            this.Session();
            return Columns(ProviderName);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            this.Session();
            string sql = CommandText != "" ? CommandText : "SELECT * FROM " + Table(ProviderName);
            object[] rows = Rows(sql, Values(Params), Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            this.Session();
            object[] rows = Rows("SELECT * FROM " + Table(ProviderName) + " WHERE " + Key(ProviderName) + " = @1", new object[] { Values(Row)[0] });
            return rows.FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            this.Session();
            object[] values = Values(Data);
            return Rows("SELECT * FROM " + Table(ProviderName) + " WHERE " + Key(ProviderName) + " IN (" + Placeholders(values) + ")", values);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            this.Session();
            List<object> errors = new List<object>();
            foreach (object[] row in Values(Delta))
            {
                try
                {
                    Rows("INSERT OR REPLACE INTO " + Table(ProviderName) + " VALUES (" + Placeholders(row) + ")", row);
                }
                catch (SqliteException exception)
                {
                    errors.Add(exception.Message);
                    if (MaxErrors != -1 && errors.Count > MaxErrors)
                    {
                        break;
                    }
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            this.Session();
            Rows(CommandText, Values(Params));
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            this.Session();
            try
            {
                int changed;
                pDataOUT = Rows((string)pDataIN[0], pDataIN.Skip(1).ToArray(), -1, out changed);
                pStError = "";
                return changed == -1 ? pDataOUT.Length : changed;
            }
            catch (SqliteException exception)
            {
                pDataOUT = null;
                pStError = exception.Message;
                return -1;
            }
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            this.Session();
            this.company = Values(pDataIN)[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            this.Session();
            object[] values = Values(pDataIN);
            pDataOUT = new object[] { this.user, this.company }.Concat(values).ToArray();
            return values.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            this.Session();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            this.Session();
            Rows("INSERT INTO SALIDAS (PROGRAMA, FECHA) VALUES (@1, @2)", new object[] { pStCodProg, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            this.Session();
            pDataOUT = pArrPrograma.Select(code => Rows("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @1", new object[] { code }).Select(r => ((object[])r)[0]).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            this.Session();
            return Convert.ToInt32(((object[])Rows("INSERT INTO RMT (DATOS) VALUES (@1); SELECT last_insert_rowid()", new object[] { string.Join("|", Values(pDataIN)) })[0])[0]);
        }
    }
}
