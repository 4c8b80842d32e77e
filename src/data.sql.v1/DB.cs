/*
 * Defines the request and response shapes passed between callers and DataHelper. A DBRequest names
 * a table, an operation number and filters, plus items: an item's name carries the "@" parameter
 * prefix and its originalName keeps the bare column name. An item may carry an action, a procedure
 * whose result replaces the item's value before the main command runs. DBResponse is matched to
 * its request by token and fills itself from an executed command through Read.
 */
namespace data.sql.v1.DB
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;

    public class DBRequest
    {
        /// <summary>
        /// A fresh GUID per instance, copied into the response's token so that callers can pair
        /// responses with requests even when some requests fail.
        /// </summary>
        public string token = Guid.NewGuid().ToString();
        public string table = "";
        /// <summary>
        /// DataHelper.Command reads this as 1 insert, 2 update, 3 delete, and any other value as
        /// select.
        /// </summary>
        public int type = 0;
        public string condition = "";
        public bool transaction = false;
        public string UserNameSession = "";
        public string UserPwdSession = "";
        public List<ItemDBRequest> items = new List<ItemDBRequest>();
        public List<ItemDBRequest> filters = new List<ItemDBRequest>();

        /// <summary>
        /// Agrega un valor; su parámetro es @nombre
        /// </summary>
        public void add_item(string _name, object _value, string _type = "value", ItemDBAction _action = null)
        {
            // For example, add_item("NOMBRE", x) gives name "@NOMBRE", used as the SQL parameter,
            // and originalName "NOMBRE", used in INSERT and UPDATE column lists. An item whose
            // originalName is "script" makes DataHelper run its value as a procedure.
            items.Add(new ItemDBRequest()
            {
                name = "@" + _name,
                originalName = _name,
                value = _value,
                type = _type,
                action = _action ?? new ItemDBAction()
            });
        }

        /// <summary>
        /// Agrega un filtro: columna = valor
        /// </summary>
        public void add_filter(string name, object value, string type = "value")
        {
            // Filter names stay bare, because Command builds its own @filtroN parameters for them
            // and uses only name and value.
            filters.Add(new ItemDBRequest()
            {
                name = name,
                originalName = name,
                value = value,
                type = type
            });
        }

        public class ItemDBRequest
        {
            public string name = "";
            public string originalName = "";
            public object value = null;
            public string type = "value";
            public ItemDBAction action = new ItemDBAction();
        }

        public class ItemDBAction
        {
            public string name = "";
            public List<ItemDBRequest> args = new List<ItemDBRequest>();
        }
    }

    public class DBResponse
    {
        public string token = "";
        public DateTime startTime = DateTime.Now;
        public DateTime endTime;
        public List<string> Errors = new List<string>();
        public DBRequest requestOrigin;
        public DBResult result = new DBResult();

        public class DBResult
        {
            public List<Dictionary<string, dynamic>> rows = new List<Dictionary<string, dynamic>>();
            public Dictionary<string, dynamic> cols = new Dictionary<string, dynamic>();
            public int rowsCount = 0;
        }

        /// <summary>
        /// Ejecuta el comando y guarda filas y columnas, o las filas afectadas
        /// </summary>
        internal void Read(DbCommand _command)
        {
            // Columns are recorded from the schema even when no row comes back, so an empty select
            // still reports its column names and type names.
            using (DbDataReader _reader = _command.ExecuteReader())
            {
                // The type is stored as the CLR type's short name, such as "String" or "Int32".
                for (int i = 0; i < _reader.FieldCount; i++)
                    result.cols[_reader.GetName(i)] = _reader.GetFieldType(i).Name;
                while (_reader.Read())
                {
                    var _row = new Dictionary<string, dynamic>();
                    for (int i = 0; i < _reader.FieldCount; i++)
                        _row[_reader.GetName(i)] = _reader.GetValue(i);
                    result.rows.Add(_row);
                }
                // FieldCount is 0 for statements with no result set, so rowsCount then takes
                // RecordsAffected. For example, an update touching 1 row gives 1, and a select
                // returning 2 rows gives 2.
                result.rowsCount = _reader.FieldCount > 0 ? result.rows.Count : _reader.RecordsAffected;
            }
        }
    }
}
