/*
 * Static helpers that load stored files and query data through the data.sql.v1 layer, and that
 * rewrite the appToken cookie. Files are looked up by code in W_ARCHIVO and come either from the
 * inline column or from a blob address in Azure storage. ReadExcelFromDB turns the first worksheet
 * of such a file into one dictionary per row, keyed by the header row. GetQueryData wraps a named
 * script and its parameters in a single ClientRequest petition. Both SetValueOfCookieBase
 * overloads serialize a dictionary to JSON, Base64-encode it and pass it through ReverseString
 * before setting the cookie.
 */
namespace domain.client
{
    using data.sql.v1;
    using data.sql.v1.Core;
    using data.sql.v1.Core.DataConfig;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Web;

    public class Utils
    {
        /// <summary>
        /// Pairs the file body with its stored file name.
        /// </summary>
        public class InfoFile
        {
            public byte[] archivo_byte = null;
            public string nombre_archivo = "";

        }

        /// <summary>
        /// Reads the W_ARCHIVO row through the SRVSQL_FILE connection; when URL_BLOB is set, the
        /// downloaded blob replaces any inline ARCHIVO bytes.
        /// </summary>
        public static InfoFile GetFileFromBD(string CodigoArchivo)
        {

            var frmServer = new data.sql.v1.Core.DataConfig.Server("")
            {
                name_connectionStrings = "SRVSQL_FILE"
            };

            var _conn = new data.sql.v1.Core.DataSQL(frmServer);

            // Single quotes are doubled so the code stays inside the string literal, and a null
            // code becomes empty; for example, O'1 is sent as 'O''1'.
            var resultado = _conn.RunQuery("SELECT*FROM [W_ARCHIVO] WHERE C_ARCHIVO='" + (CodigoArchivo ?? "").Replace("'", "''") + "'");
            byte[] archivo_byte = null;
            InfoFile _infoFile = new InfoFile();

            // No row raises an error; when several rows match, only the first is used.
            if (resultado.result.rows.Count == 0)
            {
                throw new Exception("El archivo solicitado no existe.");
            } else
            {
                // DBNull converts to an empty string, so the byte[] cast only runs when the column
                // holds a value.
                if (!string.IsNullOrEmpty(resultado.result.rows[0]["ARCHIVO"].ToString()))
                    archivo_byte = (byte[])resultado.result.rows[0]["ARCHIVO"];
                if (!string.IsNullOrEmpty(resultado.result.rows[0]["URL_BLOB"].ToString()))
                {
                    try
                    {
                        // The storage connection string is read from the serverblob app setting on
                        // every call.
                        var _serverblob = ConfigurationManager.AppSettings["serverblob"];
                        var storageAccount = Microsoft.WindowsAzure.CloudStorageAccount.Parse(_serverblob);
                        var ms = new MemoryStream();
                        Microsoft.WindowsAzure.StorageClient.CloudBlobClient client = storageAccount.CreateCloudBlobClient();
                        Microsoft.WindowsAzure.StorageClient.CloudBlob _blob = new Microsoft.WindowsAzure.StorageClient.CloudBlob(resultado.result.rows[0]["URL_BLOB"].ToString(), client);
                        _blob.DownloadToStream(ms);
                        archivo_byte = ms.ToArray();
                    }
                    catch (Exception e)
                    {
                        // Rethrows with only the message, so the original exception type and stack
                        // trace are not kept.
                        throw new Exception(e.Message);
                    }
                }
            }


            _infoFile.archivo_byte = archivo_byte;
            _infoFile.nombre_archivo = resultado.result.rows[0]["NOMBRE_ARCHIVO"].ToString();
            return _infoFile;
        }

        public static byte[] GetFileBytesFromBD(string CodigoArchivo)
        { 
            // Uses the same connection name and table as GetFileFromBD and returns only the
            // content bytes.
            var _result = DataUtils.DownloadFile(CodigoArchivo, "SRVSQL_FILE", "dbo.W_ARCHIVO");

            return _result.content;
        }

        public static List<Dictionary<string, dynamic>> ReadExcelFromDB(string CodigoArchivo)
        {
            List<Dictionary<string, dynamic>> output = new List<Dictionary<string, dynamic>>();
            try
            {
                //TRATA DE LEER MEMORY
                var bytes = GetFileBytesFromBD(CodigoArchivo);
                MemoryStream stream = new MemoryStream(bytes);
                ClosedXML.Excel.XLWorkbook workbook = new ClosedXML.Excel.XLWorkbook(stream);
                // Only the first worksheet is read, and its first row supplies the column names.
                ClosedXML.Excel.IXLWorksheet worksheet = workbook.Worksheet(1);
                List<string> cabecera = new List<string>();
                int colNumber = 0;
                bool firstFila = true;

                foreach (var row in worksheet.Rows())
                {
                    if (firstFila)
                    {
                        // Header cells run from column 1 to the last used cell of that row, so
                        // blank headers in between become empty names.
                        foreach (var cell in row.Cells(1, row.LastCellUsed().Address.ColumnNumber))
                        {
                            cabecera.Add(cell.Value.ToString());
                        }
                        firstFila = false;
                    }
                    else
                    {
                        var fila = new Dictionary<string, dynamic>();
                        colNumber = 0;
                        foreach (string cab in cabecera)
                        {
                            colNumber = colNumber + 1;
                            // Values are stored as text by position. For example, headers "A " and
                            // "B" with cells 1 and 2 give {"A":"1","B":"2"}; cells past the last
                            // header are ignored, and two headers that trim to the same text make
                            // Add throw.
                            fila.Add(cab.Trim(), row.Cell(colNumber).Value.ToString());
                        };
                        output.Add(fila);
                    }
                };
            }
            catch (Exception e)
            {
                // Wraps the exception with its message while keeping the original as the inner
                // exception.
                throw new Exception(e.Message, e);
            }
            return output;
        }

        /// <summary>
        /// Runs one petition whose first item is the script name under the key script, followed by
        /// the parameters, and returns the rows of the first response. Any collected error is
        /// thrown as one exception, with the messages joined by newlines.
        /// </summary>
        public static List<Dictionary<string, dynamic>> GetQueryData(string nameOfQuery, Dictionary<string, dynamic> paramsOfQuery = null)
        {
            var Item = new Helper.ClientRequest.Petition();
            Item.items = new List<Helper.ClientRequest.Petition.ItemPetition> { new Helper.ClientRequest.Petition.ItemPetition
            {
                name = "script",
                value = nameOfQuery
            }};
            Item.add_item(paramsOfQuery);
            var Request = new Helper.ClientRequest();
            Request.petitions.Add(Item);
            List<Helper.ClientResponse> Responses = Request.Execute();
            if (Request.errores.Count == 0)
            {
                // If Execute returns no responses but records no error, indexing the first
                // response throws.
                return Responses[0].rows;
            } else
            {
                throw new Exception(string.Join(Environment.NewLine, Request.errores.Select(e => e.message)));
            }
        }

        public static Object GetValueOfData()
        {
            return "";
        }

        /// <summary>
        /// Función que toma el header cookie APPTOKEN que contiene las variables base
        /// y actualiza la variable con el nuevo valor.
        /// </summary>
        public static void SetValueOfCookieBase(string field, string new_value)
        {
            var _cookies = HttpContext.Current.Request.Cookies;
            var item = new Dictionary<string, dynamic>();
            // An existing appToken is decoded back into the dictionary so its other fields
            // survive; without it the cookie holds only this field.
            if (_cookies.AllKeys.Contains("appToken")) 
                item = global.helper.Utils.GetObjBase64Reverse(_cookies["appToken"].Value);
            // Together with the next line, this overwrites or adds the field, so the new value
            // always ends up in the cookie.
            if (item.ContainsKey(field)) item[field] = new_value;
            if (!item.ContainsKey(field)) item.Add(field, new_value);
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(item);
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
            string base64String = System.Convert.ToBase64String(jsonBytes);
            base64String = global.helper.Utils.ReverseString(base64String);
            var cookie = new HttpCookie("appToken", base64String);
            // Set replaces a response cookie of the same name, while Add appends a new one.
            if (_cookies.AllKeys.Contains("appToken"))
            {
                HttpContext.Current.Response.Cookies.Set(cookie);
            } else
            {
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
        }
        /// <summary>
        /// Rebuilds the cookie from the session alone, so anything the existing appToken held that
        /// is not in the session is discarded.
        /// </summary>
        public static void SetValueOfCookieBase()
        {
            var _cookies = HttpContext.Current.Request.Cookies;
            var item = new Dictionary<string, dynamic>();
            // Enumerating the session yields its keys, and each value is written under its own
            // key.
            foreach (string _key in HttpContext.Current.Session)
            {
                //la clave del usuario no va al cliente
                if (_key != "SESSION_PWD") item.Add(_key, HttpContext.Current.Session[_key]);
            }
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(item);
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
            string base64String = System.Convert.ToBase64String(jsonBytes);
            base64String = global.helper.Utils.ReverseString(base64String);
            var cookie = new HttpCookie("appToken", base64String);
            if (_cookies.AllKeys.Contains("appToken"))
            {
                HttpContext.Current.Response.Cookies.Set(cookie);
            } else
            {
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
        }
    }
}
