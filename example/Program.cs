// Hace la parte del controlador del back end en una petición: lee un ClientRequest en JSON del
// archivo que se le da, lo ejecuta dentro de una petición ASP.NET con sesión e imprime las
// respuestas, los errores y la cookie appToken.
using domain.client.Helper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace domain.client.example
{
    class Program
    {
        static void Main(string[] args)
        {
            var request = JsonConvert.DeserializeObject<ClientRequest>(File.ReadAllText(args[0]));

            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var context = new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "", "", new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("ejemplo", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            context.Session["SESSION_ID"] = "ejemplo";

            request.add_session(new HttpSessionStateWrapper(context.Session));
            var responses = request.Execute();
            Console.WriteLine(JsonConvert.SerializeObject(new { responses, request.errores }, Formatting.Indented));

            Utils.SetValueOfCookieBase();
            Console.WriteLine("appToken: " + context.Response.Cookies["appToken"].Value);
        }
    }
}
