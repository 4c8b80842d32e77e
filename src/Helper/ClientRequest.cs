/*
 * Builds a batch of database requests from session values and petitions, runs them through a
 * DataHelper, and maps each result back into a client response. Callers fill sessions, usually
 * through add_session, and petitions, each with items, optional actions and filters, and then call
 * Execute. Execute reads SESSION_ID, SESSION_PWD and SESSION_MACHINE_ID from sessions to set the
 * credentials and machine on the connection, converts every Petition into a DBRequest, and
 * executes them all in one helper call. Errors from conversion, from the helper and from each
 * result are gathered in errores, which is reset on every call. The server, database and user
 * names reported by the helper are then copied onto the request.
 */
using data.sql.v1;
using data.sql.v1.Core;
using data.sql.v1.Core.DataConfig;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

namespace domain.client.Helper
{
    /// <summary>
    /// Serialized request envelope: the token, connection name, session and browser values and
    /// petitions are data members, while errores and the resolved server, database and user names
    /// are excluded and only filled by Execute.
    /// </summary>
    public class ClientRequest
    {
        /// <summary>
        /// Each instance starts with a fresh GUID string unless a caller or deserializer replaces
        /// it.
        /// </summary>
        [DataMember]
        public string token = Guid.NewGuid().ToString();
        /// <summary>
        /// Connection string name that Execute gives to Server; a null or empty value leaves
        /// name_connectionStrings as the Server constructor set it.
        /// </summary>
        [DataMember]
        public string connectTo = "SRVSQL";
        [DataMember]
        public string connectToLogin = "C";
        /// <summary>
        /// Execute scans these pairs for SESSION_ID, SESSION_PWD and SESSION_MACHINE_ID; pairs with
        /// other names are carried but not read there.
        /// </summary>
        [DataMember]
        public List<Petition.ItemPetition> sessions = new List<Petition.ItemPetition>();
        [DataMember]
        public List<Petition.ItemPetition> browser = new List<Petition.ItemPetition>();
        [DataMember]
        public List<Petition> petitions = new List<Petition>();
        /// <summary>
        /// Execute replaces this list at the start of each run, so it only holds errors from the
        /// latest call.
        /// </summary>
        [IgnoreDataMember]
        public List<ClientResponse.ErrorClientResponse> errores = new List<ClientResponse.ErrorClientResponse>();

        /// <summary>
        /// This and the next two properties are copied from the DataHelper at the end of Execute
        /// and stay null until Execute has run.
        /// </summary>
        [IgnoreDataMember]
        public string databaseName { set; get; }
        [IgnoreDataMember]
        public string serverName { set; get; }
        [IgnoreDataMember]
        public string userName { set; get; }

        /// <summary>
        /// Agrega variables de sesión
        /// </summary>
        public void add_session(HttpSessionStateBase _sessions)
        {
            // Enumerating the session state yields its keys; each key and its current value become
            // one item with the default type.
            foreach (string _key in _sessions)
            {
                add_session(new Petition.ItemPetition()
                {
                    name = _key,
                    value = _sessions[_key]
                });
            }
        }

        /// <summary>
        /// Agrega variables de sesión
        /// </summary>
        public void add_session(Petition.ItemPetition _item)
        {
            // When sessions has been set to null, the item is dropped silently instead of
            // throwing.
            if (sessions!=null)
                sessions.Add(_item);
        }

        /// <summary>
        /// Agrega variables de sesión
        /// </summary>
        public void add_session(string _name = "", object _value = null)
        {
            // Empty names are skipped; a null name throws here because Length is read without a
            // null check.
            if (_name.Length > 0)
            {
                add_session(new Petition.ItemPetition()
                {
                    name = _name,
                    value = _value,
                    type = "value"
                });
            }
        }

        /// <summary>
        /// Runs all petitions as one batch and returns one ClientResponse per DBResponse, in the
        /// order the helper returns them; failures are recorded in errores instead of being thrown.
        /// </summary>
        public List<ClientResponse> Execute()
        {
            var _responses = new List<ClientResponse>();
            //guarda los resultados
            var results = new List<data.sql.v1.DB.DBResponse>();
            //configura la conexión
            var helper = new DataHelper();
            // User name that applies when no SESSION_ID item is present.
            helper.UserNameSession = "<<Por Defecto>>";
            var connString = new Server("");
            if (connectTo != null)
            {
                // Only a non-empty connectTo overrides the connection string name.
                if (connectTo.Length > 0) connString.name_connectionStrings = connectTo;
            }
            if (sessions != null)
            {
                // If a name appears more than once, the last one wins. The casts need string
                // values, and because this loop runs before the try block, a failed cast leaves
                // Execute as an exception.
                foreach (var _session in sessions)
                {
                    if (_session.name == "SESSION_ID") helper.UserNameSession = (string)_session.value;
                    if (_session.name == "SESSION_PWD") helper.UserPwdSession = (string)_session.value;
                    if (_session.name == "SESSION_MACHINE_ID") connString._machineName = (string)_session.value;
                }
            }

            this.errores = new List<ClientResponse.ErrorClientResponse>();
            // Any exception while building requests or running the batch becomes one error with
            // origin CL. results then stays empty, so no responses are built, but errors the
            // helper already collected are still copied below.
            try
            {
                foreach (Petition _petition in this.petitions)
                {
                    // Copies the petition fields one to one and stamps each request with the
                    // session credentials resolved above.
                    var q = new data.sql.v1.DB.DBRequest();
                    q.token = _petition.token;
                    q.table = _petition.table;
                    q.type = _petition.type;
                    q.condition = _petition.condition;
                    q.transaction = _petition.transaction;
                    q.UserNameSession = helper.UserNameSession;
                    q.UserPwdSession = helper.UserPwdSession;

                    foreach (var item in _petition.items)
                    {
                        var itemAction = new data.sql.v1.DB.DBRequest.ItemDBAction();
                        // An item with no action, or an action with an empty name, passes an
                        // ItemDBAction left at its defaults; a null action name throws and is
                        // caught by the surrounding try.
                        if (item.action != null)
                        {
                            if (item.action.name.Length > 0)
                            {
                                itemAction.name = item.action.name;
                                // Only the name, value and type of each argument are carried to
                                // the database action.
                                foreach (var arg in item.action.args)
                                {
                                    itemAction.args.Add(new data.sql.v1.DB.DBRequest.ItemDBRequest()
                                    {
                                        name = arg.name,
                                        value = arg.value,
                                        type = arg.type
                                    });
                                }
                            }
                        }
                        q.add_item(item.name, item.value, item.type, itemAction);
                    }

                    // Filters are null-checked, but items are not, so a petition whose items list
                    // is null throws in the loop above.
                    if (_petition.filters != null)
                    {
                        foreach (var filter in _petition.filters)
                        {
                            q.add_filter(name: filter.name,
                                    value: filter.value,
                                    type: filter.type);
                        }
                    }
                    // Requests are only queued here and run together by helper.Execute, so nothing
                    // reaches the database unless every petition converts without an exception.
                    helper.dBRequests.Add(q);
                }
                results = helper.Execute(connString);
            }
            catch (Exception e)
            {
                errores.Add(new ClientResponse.ErrorClientResponse()
                {
                    origin = "CL",
                    message = e.Message,
                    type = "DB",
                    token = ""
                });
            }
            //obtiene errores de consultas
            foreach (var err in helper.Errors)
            {
                // Helper-level errors belong to no single petition, so their token is empty.
                errores.Add(new ClientResponse.ErrorClientResponse()
                {
                    origin = "DB",
                    message = err,
                    type = "DB",
                    token = ""
                });
            }

            foreach (var _result in results)
            {
                List<ClientResponse.ErrorClientResponse> errors = new List<ClientResponse.ErrorClientResponse>();

                // Each result error is recorded twice, in the response's own list and in the
                // request-wide errores, tagged with the result token so a caller can match it to
                // its response.
                foreach (var error in _result.Errors)
                {
                    errors.Add(new ClientResponse.ErrorClientResponse()
                    {
                        origin = "DB",
                        message = error,
                        type = "DB",
                        token = _result.token
                    });
                    errores.Add(new ClientResponse.ErrorClientResponse()
                    {
                        origin = "DB",
                        message = error,
                        type = "DB",
                        token = _result.token
                    });
                }
                // Rows, columns and count are copied out of result for direct access; the server,
                // database and user names are the same on every response because they come from
                // one helper.
                ClientResponse resp = new ClientResponse()
                {
                    token = _result.token,
                    startTime = _result.startTime,
                    endTime = _result.endTime,
                    result = _result.result,
                    rows = _result.result.rows,
                    cols = _result.result.cols,
                    rowsCount = _result.result.rowsCount,
                    errors = errors,
                    serverName = helper.ServerName,
                    databaseName = helper.DatabaseName,
                    userName = helper.UserName
                };
                // Echoes the originating request's items by originalName and value; their type and
                // action stay at the ItemPetition defaults.
                foreach (var it in _result.requestOrigin.items)
                {
                    resp.items.Add(new Petition.ItemPetition()
                    {
                        name = it.originalName,
                        value = it.value
                    });
                }
                _responses.Add(resp);
            }
            // Exposes the resolved connection details on the request, so callers can read them
            // even when no response was produced.
            this.serverName = helper.ServerName;
            this.databaseName = helper.DatabaseName;
            this.userName = helper.UserName;

            return _responses;
        }
        /// <summary>
        /// CLASE DEDICADO A AGRUPAR INFORMACIÓN EN LA CREACIÓN DE LA CONSULTA A REALIZAR
        /// </summary>
        [DataContract]
        public class Petition
        {
            /// <summary>
            /// Agrega procedimientos
            /// </summary>
            public void add_item(string _name = "", object _value = null, string _type = "value", ItemAction _action = null)
            {
                // Items with an empty name are skipped. Here the action may be null, unlike items
                // built by the other overloads, which keep a default ItemAction; Execute handles
                // both cases.
                if (_name.Length > 0)
                {
                    items.Add(new ItemPetition()
                    {
                        name = _name,
                        value = _value,
                        type = _type,
                        action = _action
                    });
                }
            }

            public void add_item(ItemPetition _item)
            {
                // A null items list drops the item silently.
                if (items != null)
                    items.Add(_item);
            }
            /// <summary>
            /// Agrega diccionario de parametros
            /// </summary>
            public void add_item(Dictionary<string, dynamic> _items)
            {
                // Each entry becomes an item with the default type and action. A null dictionary
                // is ignored, which is what lets GetQueryData run a script without parameters.
                if (items != null && _items != null)
                {
                    foreach (var _item in _items)
                    {
                        items.Add(new ItemPetition()
                        {
                            name = _item.Key,
                            value = _item.Value
                        });
                    }
                }
            }

            /// <summary>
            /// Agrega lista de parametros
            /// </summary>
            public void add_item(List<ItemPetition> _items)
            {
                // Unlike the dictionary overload, _items is not null-checked, so a null list makes
                // the foreach throw.
                if (items != null)
                {
                    foreach (var _item in _items)
                    {
                        items.Add(_item);
                    }
                }
            }
            /// <summary>
            /// Copied to the DBRequest token in Execute; responses and their errors carry the token
            /// of the DBResponse they came from.
            /// </summary>
            [DataMember]
            public string token = Guid.NewGuid().ToString();
            [DataMember]
            public string table = "";
            [DataMember]
            public int type = 0;
            [DataMember]
            public string condition = "";
            [DataMember]
            public List<ItemPetition> items = new List<ItemPetition>();
            /// <summary>
            /// Execute turns each entry into a DBRequest filter by name, value and type, and skips
            /// a null list.
            /// </summary>
            [DataMember]
            public List<GridConfig.ItemGridConfig> filters = new List<GridConfig.ItemGridConfig>();
            [DataMember]
            public bool transaction = false;
            [DataContract]
            public class ItemPetition
            {
                [DataMember]
                public string name = "";
                [DataMember]
                public dynamic value = "";
                [DataMember]
                public string type = "value";
                /// <summary>
                /// Starts as an empty ItemAction; Execute only fills a database action when this
                /// name is non-empty.
                /// </summary>
                [DataMember]
                public ItemAction action = new ItemAction();
            }
            [DataContract]
            public class GridConfig
            {
                [DataMember]
                public List<ItemGridConfig> items = new List<ItemGridConfig>();
                [DataMember]
                public List<ItemGridConfig> filters = new List<ItemGridConfig>();
                [DataMember]
                public List<ItemGridConfig> sorters = new List<ItemGridConfig>();
                [DataContract]
                public class ItemGridConfig
                {
                    [DataMember]
                    public string name = "";
                    [DataMember]
                    public dynamic value = "";
                    [DataMember]
                    public string type = "value";
                }
            }
            [DataContract]
            public class ItemAction
            {
                [DataMember]
                public string name = "";
                /// <summary>
                /// Execute copies only the name, value and type of each argument, so any action set
                /// on an argument is not carried.
                /// </summary>
                [DataMember]
                public List<ItemPetition> args = new List<ItemPetition>();
            }
            [DataContract]
            public class DocumentoDynamicConfig
            {
                [IgnoreDataMember]
                private string _nombre_documento = "";
                [DataMember]
                public string nombre_documento
                {
                    get
                    {
                        if (_nombre_documento == null)
                        {
                            // A null or empty name yields a PDF name stamped with the current day,
                            // month, year, hour, minute and second, built each time it is read, so
                            // reads in different seconds return different names.
                            return "documento_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".pdf";
                        } else if (_nombre_documento.Length == 0)
                        {
                            return "documento_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".pdf";
                        } else
                        {
                            return _nombre_documento;
                        };
                    }
                    set
                    {
                        _nombre_documento = value;
                    }
                }
                [IgnoreDataMember]
                private int _copias = 1;
                [DataMember]
                public int copias
                {
                    get
                    {
                        if (_copias == null)
                        {
                            return 1;
                        } else
                        {
                            return _copias;
                        };
                    }
                    set
                    {
                        _copias = value;
                    }
                }
                [IgnoreDataMember]
                private string _papel = "A4";
                [DataMember]
                public string papel
                {
                    get
                    {
                        // Both null and empty values fall back to A4.
                        if (_papel == null)
                        {
                            return "A4";
                        }
                        else if (_papel.Length == 0)
                        {
                            return "A4";
                        }
                        else
                        {
                            return _papel;
                        };
                    }
                    set
                    {
                        _papel = value;
                    }
                }
                [DataMember]
                public string empresa = "";
                [DataMember]
                public string formato = "";
                [DataMember]
                public string impresora = "";
                [DataMember]
                public List<ItemAction> querys = new List<ItemAction>();
            }
        }

    }

    /// <summary>
    /// Output for one result of ClientRequest.Execute. Errors, rows, columns, row count and user
    /// name are excluded from serialization; result, timing, echoed items, server name and database
    /// name are serialized.
    /// </summary>
    public class ClientResponse
    {
        [DataMember]
        public string token = Guid.NewGuid().ToString();
        [IgnoreDataMember]
        public List<ErrorClientResponse> errors = new List<ErrorClientResponse>();
        /// <summary>
        /// Execute overwrites this default with the result's start time.
        /// </summary>
        [DataMember]
        public DateTime startTime = DateTime.Now;
        [DataMember]
        public DateTime endTime;
        [IgnoreDataMember]
        public int rowsCount = 0;
        [IgnoreDataMember]
        public List<Dictionary<string, dynamic>> rows = new List<Dictionary<string, dynamic>>();
        [IgnoreDataMember]
        public Dictionary<string, dynamic> cols = new Dictionary<string, dynamic>();
        [DataMember]
        public object result;
        [DataMember]
        public List<ClientRequest.Petition.ItemPetition> items = new List<ClientRequest.Petition.ItemPetition>();

        [DataMember]
        public string databaseName { set; get; }
        [DataMember]
        public string serverName { set; get; }
        [IgnoreDataMember]
        public string userName { set; get; }

        /// <summary>
        /// Agrega error de respuesta de conexion
        /// </summary>
        public void add_error(string _type = "API", string _origin = "API", string _message = "", int _number = 0)
        {
            // The error is dropped unless type, origin and message are all non-empty; a null
            // argument throws when Length is read.
            if (_type.Length > 0
                && _origin.Length > 0
                && _message.Length > 0)
            {
                errors.Add(new ErrorClientResponse()
                {
                    type = _type,
                    origin = _origin,
                    message = _message,
                    number = _number
                });
            }
        }
        /// <summary>
        /// Execute sets origin to CL for an exception it catches and to DB for errors the data
        /// layer reports; the token is empty when no single result owns the error.
        /// </summary>
        public class ErrorClientResponse
        {
            [DataMember]
            public string token = "";
            [DataMember]
            public int number = 0;
            [DataMember]
            public string type = "";
            [DataMember]
            public string origin = "";
            [DataMember]
            public string message = "";
        }
    }
}
