/*
 * Turns a named entry of the application's connectionStrings into an unopened provider connection,
 * then runs raw SQL or a one-row file lookup over it. Server finds the provider through
 * DbProviderFactories from the entry's providerName. Each CreateConnection call also records the
 * entry's User ID, which DataHelper reads after opening. DataSQL creates and opens one connection
 * per call and puts failures from opening or running into the response's Errors. DataUtils builds
 * a single filtered select request and hands it to DataHelper.
 */
namespace data.sql.v1.Core.DataConfig
{
    using System;
    using System.Configuration;
    using System.Data.Common;

    public class Server
    {
        /// <summary>
        /// Nombre de la cadena de conexión en la configuración (connectionStrings)
        /// </summary>
        public string name_connectionStrings = "";
        public string _machineName = "";
        /// <summary>
        /// Written by each CreateConnection call from the connection string's User ID key, and set
        /// to empty when that key is absent; it stays empty until a connection has been created.
        /// </summary>
        internal string userName = "";

        public Server(string _name)
        {
            name_connectionStrings = _name;
        }

        /// <summary>
        /// Crea la conexión, sin abrirla, con el proveedor (providerName) de su cadena de conexión
        /// </summary>
        internal DbConnection CreateConnection()
        {
            // An unknown name makes ConfigurationManager return null, which is turned into an
            // exception naming the entry, so callers get this message instead of a null reference
            // further down.
            ConnectionStringSettings _settings = ConfigurationManager.ConnectionStrings[name_connectionStrings]
                ?? throw new Exception("No existe la cadena de conexión '" + name_connectionStrings + "' en la configuración.");
            DbProviderFactory _factory = DbProviderFactories.GetFactory(_settings.ProviderName);
            // The provider's builder parses the string only so that User ID can be read; the
            // connection below is given the original string, not the builder's form.
            DbConnectionStringBuilder _builder = _factory.CreateConnectionStringBuilder();
            _builder.ConnectionString = _settings.ConnectionString;
            userName = _builder.TryGetValue("User ID", out object _user) ? _user.ToString() : "";
            DbConnection _connection = _factory.CreateConnection();
            _connection.ConnectionString = _settings.ConnectionString;
            return _connection;
        }
    }
}

namespace data.sql.v1.Core
{
    using data.sql.v1.Core.DataConfig;
    using data.sql.v1.DB;
    using System;
    using System.Linq;

    public class DataSQL
    {
        private readonly Server server;

        public DataSQL(Server _server)
        {
            server = _server;
        }

        /// <summary>
        /// Ejecuta el SQL tal como viene
        /// </summary>
        public DBResponse RunQuery(string sql)
        {
            var _response = new DBResponse();
            // CreateConnection sits outside the try, so a missing connection string name throws to
            // the caller instead of landing in Errors.
            using (var _connection = server.CreateConnection())
            {
                try
                {
                    _connection.Open();
                    var _command = _connection.CreateCommand();
                    _command.CommandText = sql;
                    // Read executes the command, so a bad statement throws here and is caught
                    // below.
                    _response.Read(_command);
                }
                catch (Exception e)
                {
                    // Only the message is kept; the response still comes back, with no rows and
                    // endTime set, so callers must check Errors.
                    _response.Errors.Add(e.Message);
                }
            }
            _response.endTime = DateTime.Now;
            return _response;
        }
    }

    public class DataUtils
    {
        public class FileResponse
        {
            public byte[] content = null;
        }

        /// <summary>
        /// Bytes de ARCHIVO de la fila de la tabla cuyo C_ARCHIVO es el código
        /// </summary>
        public static FileResponse DownloadFile(string code, string connectionName, string table)
        {
            var _helper = new DataHelper();
            var _request = new DBRequest() { table = table };
            _request.add_filter("C_ARCHIVO", code);
            _helper.dBRequests.Add(_request);
            // Execute returns one response per request, here just one. SelectMany flattens its
            // rows, and FirstOrDefault gives null when the code matches nothing or when opening
            // failed, since Execute then returns an empty list.
            var _row = _helper.Execute(new Server(connectionName)).SelectMany(r => r.result.rows).FirstOrDefault();
            // A missing row or a non-binary ARCHIVO value yields content null rather than an
            // exception.
            return new FileResponse() { content = _row?["ARCHIVO"] as byte[] };
        }
    }
}
