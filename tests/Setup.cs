/*
 * Shared fixtures for the tests. A static constructor creates the stored procedures, helpers run
 * SQL directly through MySqlConnector with the SRVSQL connection string, and a factory builds an
 * HttpContext with an in-process session. Parallel runs are switched off for the assembly because
 * NewContext sets the process-wide HttpContext.Current and the tests share one table.
 */
using MySqlConnector;
using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace domain.client.tests
{
    /// <summary>
    /// Datos de prueba en MariaDB (stubs/start.sh) y el HttpContext que da el servidor web
    /// </summary>
    static class Setup
    {
        /// <summary>
        /// Runs once, the first time any Setup member is used, so the procedures exist before a
        /// test that calls Setup runs them; CREATE OR REPLACE lets later runs redefine them.
        /// </summary>
        static Setup()
        {
            Exec("CREATE OR REPLACE PROCEDURE SP_NUEVO_CODIGO(IN p_prefijo VARCHAR(20)) SELECT CONCAT(p_prefijo, UUID()) AS CODIGO");
            Exec("CREATE OR REPLACE PROCEDURE SP_REGISTRA(IN p_codigo VARCHAR(100)) BEGIN "
                + "INSERT INTO W_ARCHIVO (C_ARCHIVO, NOMBRE_ARCHIVO) VALUES (p_codigo, 'registrado'); SELECT p_codigo; END");
            Exec("CREATE OR REPLACE PROCEDURE SP_ARCHIVOS(IN p_nombre VARCHAR(260)) "
                + "SELECT C_ARCHIVO, NOMBRE_ARCHIVO FROM W_ARCHIVO WHERE NOMBRE_ARCHIVO = p_nombre");
        }

        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens, enough to keep the rows of different
        /// tests apart.
        /// </summary>
        public static string NewCode() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Opens its own connection per call and returns the first cell of the first row.
        /// Parameters bind by name, so each name must match a marker in sql.
        /// </summary>
        public static object Exec(string sql, params (string name, object value)[] values)
        {
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["SRVSQL"].ConnectionString))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                foreach (var v in values) command.Parameters.AddWithValue(v.name, v.value);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Inserts a row keyed by a fresh code and returns that code; content and url are optional,
        /// so a row can carry bytes, a blob address, or neither.
        /// </summary>
        public static string AddFile(byte[] content = null, string url = null, string name = "archivo.bin")
        {
            var code = NewCode();
            Exec("INSERT INTO W_ARCHIVO (C_ARCHIVO, ARCHIVO, URL_BLOB, NOMBRE_ARCHIVO) VALUES (@c, @a, @u, @n)",
                ("@c", code), ("@a", content), ("@u", url), ("@n", name));
            return code;
        }

        public static HttpContext NewContext()
        {
            // These AppDomain values give HttpRuntime an application rooted at the base directory
            // before the HttpContext is built over a SimpleWorkerRequest.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var context = new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "", "", new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // Code under test that reads HttpContext.Current finds this context and its session.
            HttpContext.Current = context;
            return context;
        }
    }
}
