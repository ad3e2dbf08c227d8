// Part of the stand-in application server (see Program.cs): one session of IKNmRprcoWCF, answered
// from the in-memory SQLite database that all sessions share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using KNmRprcoBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class AppServerService : IKNmRprcoWCF
    {
        private static readonly SqliteConnection db = OpenDatabase();
        private string user;
        private string company;

        private static SqliteConnection OpenDatabase()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using (StreamReader seed = new StreamReader(typeof(AppServerService).Assembly.GetManifestResourceStream("seed.sql")))
            using (SqliteCommand command = new SqliteCommand(seed.ReadToEnd(), connection))
                command.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Runs sql with args bound as positional parameters; returns its rows, each an object[]
        /// with null for NULL.
        /// </summary>
        private static object[] Query(string sql, params object[] args)
        {
            lock (db)
            using (SqliteCommand command = new SqliteCommand(sql, db))
            {
                foreach (object arg in args)
                    command.Parameters.Add(new SqliteParameter { Value = arg ?? DBNull.Value });
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    List<object> rows = new List<object>();
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                    return rows.ToArray();
                }
            }
        }

        private static string[] Columns(string table)
        {
            lock (db)
            using (SqliteCommand command = new SqliteCommand("SELECT * FROM " + table + " LIMIT 0", db))
            using (SqliteDataReader reader = command.ExecuteReader())
                return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        }

        private void LoggedIn()
        {
            if (user == null)
                throw new FaultException("Sesión no iniciada");
        }

        /// <summary>
        /// A provider is a table; returns its quoted name.
        /// </summary>
        private string Table(string provider)
        {
            LoggedIn();
            if (Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name = ?", provider).Length == 0)
                throw new FaultException("Proveedor " + provider + " no existe");
            return "\"" + provider + "\"";
        }

        private static string Placeholders(int count)
        {
            return string.Join(", ", Enumerable.Repeat("?", count));
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            string table = Table(ProviderName);
            List<object> failures = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                if (MaxErrors >= 0 && failures.Count > MaxErrors)
                    break;
                try
                {
                    Query("INSERT OR REPLACE INTO " + table + " VALUES (" + Placeholders(row.Length) + ")", row);
                }
                catch (SqliteException ex)
                {
                    failures.Add(ex.Message);
                }
            }
            ErrorCount = failures.Count;
            return failures.Count == 0 ? null : failures.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string table = Table(ProviderName);
            bool noParams = Params == null || (Params.Length == 1 && "".Equals(Params[0]));
            object[] rows = Query(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + table : CommandText, noParams ? new object[0] : Params);
            if (Count >= 0)
                rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            string table = Table(ProviderName);
            return Query("SELECT * FROM " + table + " WHERE " + Columns(table)[0] + " IN (" + Placeholders(Data.Length) + ")", Data);
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(row => ((object[])row)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columns(Table(ProviderName)).Cast<object>().ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string table = Table(ProviderName);
            return Query("SELECT * FROM " + table + " WHERE " + Columns(table)[0] + " = ?", Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Table(ProviderName);
            Query(CommandText, Params == null ? new object[0] : Params as object[] ?? new[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            object[] rows = Query("SELECT USUARIO, NOMBRE FROM USUARIOS WHERE USUARIO = ? AND CLAVE = ?", pDataIN[0], pDataIN[1]);
            pDataOUT = (object[])rows.FirstOrDefault();
            if (pDataOUT == null)
            {
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            user = (string)pDataOUT[0];
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
            return pDataOUT.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            Query("INSERT INTO SALIDAS VALUES (?, ?, ?, ?)", user, company, pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(code =>
            {
                object[] path = (object[])Query("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = ?", code).FirstOrDefault();
                return (object)(path == null ? "" : path[0] + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams));
            }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            lock (db)
            {
                Query("INSERT INTO RMT (DATOS) VALUES (?)", string.Join("|", pDataIN));
                return Convert.ToInt32(((object[])Query("SELECT last_insert_rowid()")[0])[0]);
            }
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            if (Query("SELECT CODIGO FROM EMPRESAS WHERE CODIGO = ?", pDataIN[0]).Length == 0)
                throw new FaultException("Empresa " + pDataIN[0] + " no existe");
            company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
