/*
 * Runs a list of DBRequest objects in order over one shared connection, producing one DBResponse
 * per request. If opening fails, the error goes into the helper's own Errors and the run ends with
 * an empty list. Otherwise each request runs inside its own try, so a failing request records the
 * error in its response and the next request still runs. Within a request, item actions run first
 * as procedures and their first returned cell becomes the item's value; Command then builds the
 * main statement or procedure call. Server, database and user names are copied from the opened
 * connection for callers to read after Execute.
 */
namespace data.sql.v1
{
    using data.sql.v1.Core.DataConfig;
    using data.sql.v1.DB;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;

    public class DataHelper
    {
        public string UserNameSession = "";
        public string UserPwdSession = "";
        public List<DBRequest> dBRequests = new List<DBRequest>();
        public List<string> Errors = new List<string>();
        public string ServerName = "";
        public string DatabaseName = "";
        public string UserName = "";

        /// <summary>
        /// Ejecuta las consultas en orden sobre una conexión, una respuesta por consulta
        /// </summary>
        public List<DBResponse> Execute(Server _server)
        {
            var _responses = new List<DBResponse>();
            // CreateConnection is outside the try, so an unknown connection name throws out of
            // Execute rather than being added to Errors.
            using (DbConnection _connection = _server.CreateConnection())
            {
                try
                {
                    _connection.Open();
                }
                catch (Exception e)
                {
                    Errors.Add(e.Message);
                    // No request runs and no response is made, so a caller sees an empty list and
                    // must look at Errors.
                    return _responses;
                }
                ServerName = _connection.DataSource;
                DatabaseName = _connection.Database;
                // Valid here because CreateConnection has just set userName from the connection
                // string.
                UserName = _server.userName;

                foreach (DBRequest _request in dBRequests)
                {
                    // Token and requestOrigin tie the response to its request; requestOrigin also
                    // exposes item values that actions replace below.
                    var _response = new DBResponse() { token = _request.token, requestOrigin = _request };
                    DbTransaction _transaction = null;
                    try
                    {
                        // The transaction covers both the action procedures and the main command,
                        // so a rollback also undoes writes made by the actions.
                        if (_request.transaction) _transaction = _connection.BeginTransaction();
                        //valores que vienen de un procedimiento (acción del item)
                        foreach (var _item in _request.items.Where(i => i.action != null && !string.IsNullOrEmpty(i.action.name)))
                        {
                            var _action = new DBResponse();
                            _action.Read(Procedure(_connection, _transaction, _item.action.name, _item.action.args));
                            // Takes the first column of the first row, or null when the procedure
                            // returns no rows. The item keeps its name, so this value is bound as
                            // the item's parameter in the main command, and the caller's request
                            // object sees the change.
                            _item.value = _action.result.rows.Select(r => r.Values.First()).FirstOrDefault();
                        }
                        _response.Read(Command(_connection, _transaction, _request));
                        // Commit is reached only when Read succeeded. Without a transaction each
                        // statement commits on its own, so writes made by actions remain even if
                        // the main command then fails.
                        _transaction?.Commit();
                    }
                    catch (Exception e)
                    {
                        _response.Errors.Add(e.Message);
                        // The response is still added after a failure. Rollback undoes everything
                        // this request did inside its transaction.
                        _transaction?.Rollback();
                    }
                    _response.endTime = DateTime.Now;
                    _responses.Add(_response);
                }
            }
            return _responses;
        }

        /// <summary>
        /// item "script": procedimiento; si no, type sobre table: 1 insert, 2 update, 3 delete, otro select
        /// </summary>
        private static DbCommand Command(DbConnection _connection, DbTransaction _transaction, DBRequest _request)
        {
            // A script item turns the request into a procedure call named by the item's value.
            // Every other item becomes a parameter, and type, table and filters are not used.
            var _script = _request.items.FirstOrDefault(i => i.originalName == "script");
            if (_script != null)
                return Procedure(_connection, _transaction, _script.value.ToString(), _request.items.Where(i => i != _script));

            var _items = _request.items;
            // Every item becomes a parameter, even for delete and select, whose SQL never refers
            // to them.
            DbCommand _command = NewCommand(_connection, _transaction, _items);
            string _sql;
            switch (_request.type)
            {
                case 1:
                    // For example, items C_ARCHIVO and NOMBRE on table W_ARCHIVO give INSERT INTO
                    // W_ARCHIVO (C_ARCHIVO, NOMBRE) VALUES (@C_ARCHIVO, @NOMBRE).
                    _sql = "INSERT INTO " + _request.table + " (" + string.Join(", ", _items.Select(i => i.originalName))
                        + ") VALUES (" + string.Join(", ", _items.Select(i => i.name)) + ")";
                    break;
                case 2:
                    _sql = "UPDATE " + _request.table + " SET " + string.Join(", ", _items.Select(i => i.originalName + " = " + i.name));
                    break;
                case 3:
                    _sql = "DELETE FROM " + _request.table;
                    break;
                default:
                    _sql = "SELECT * FROM " + _request.table;
                    break;
            }
            // Inserts take no WHERE. The other types join each filter, written as column =
            // @filtroN, and the optional condition with AND. For example, filter C_ARCHIVO plus
            // condition X gives WHERE C_ARCHIVO = @filtro0 AND (X); with neither, no WHERE is
            // added.
            if (_request.type != 1)
            {
                var _where = new List<string>();
                for (int i = 0; i < _request.filters.Count; i++)
                {
                    _where.Add(_request.filters[i].name + " = @filtro" + i);
                    AddParameter(_command, "@filtro" + i, _request.filters[i].value);
                }
                if (!string.IsNullOrEmpty(_request.condition)) _where.Add("(" + _request.condition + ")");
                if (_where.Count > 0) _sql += " WHERE " + string.Join(" AND ", _where);
            }
            _command.CommandText = _sql;
            return _command;
        }

        /// <summary>
        /// Builds a stored-procedure call: the name goes into CommandText and each parameter keeps
        /// its name, with "@" added when it is missing.
        /// </summary>
        private static DbCommand Procedure(DbConnection _connection, DbTransaction _transaction, string _name, IEnumerable<DBRequest.ItemDBRequest> _parameters)
        {
            DbCommand _command = NewCommand(_connection, _transaction, _parameters);
            _command.CommandType = CommandType.StoredProcedure;
            _command.CommandText = _name;
            return _command;
        }

        private static DbCommand NewCommand(DbConnection _connection, DbTransaction _transaction, IEnumerable<DBRequest.ItemDBRequest> _parameters)
        {
            DbCommand _command = _connection.CreateCommand();
            _command.Transaction = _transaction;
            foreach (var _parameter in _parameters)
                AddParameter(_command, _parameter.name.StartsWith("@") ? _parameter.name : "@" + _parameter.name, _parameter.value);
            return _command;
        }

        private static void AddParameter(DbCommand _command, string _name, object _value)
        {
            DbParameter _parameter = _command.CreateParameter();
            _parameter.ParameterName = _name;
            // Null becomes DBNull.Value, the ADO.NET form of SQL NULL.
            _parameter.Value = _value ?? DBNull.Value;
            _command.Parameters.Add(_parameter);
        }
    }
}
