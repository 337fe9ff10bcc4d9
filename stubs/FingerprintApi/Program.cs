// Stand-in for the two web APIs that DigitalPersonaServiceDirect calls, both on http://localhost:80/:
// the users' API (POST /api_pos/reportes/funciones_php/api.php, {"tipo": ...}) and the candidates'
// API (GET /ApiNUevosCandidatos/api/candidatos/con-huella). Users and candidates live in one JSON
// file named on the command line, read at each request and written at each change, so a person can
// edit it by hand:
//   {"usuarios":[{"idUsuario":7,"dedo":"indice","fingerprint_base64":"...","ultimaAutenticacion":"..."}],
//    "candidatos":[{"id":3,"nombre":"Ana","apellidos":"Ruiz","fingerprint_template":"..."}]}
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FingerprintApi
{
    /// <summary>
    /// Serves one request at a time in a loop, passing each to Answer, which reloads the data file
    /// through Load and returns compact JSON built by List or Reply. Any exception while answering
    /// becomes a 500 reply carrying its message. Only updateLastAuth and saveFingerprint write the
    /// file back, and both go through User, which adds a user with that idUsuario when none
    /// matches. An unknown path or method gets 404, and an unknown tipo gets 400.
    /// </summary>
    class Program
    {
        private static string dataFile;

        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Uso: mono FingerprintApi.exe <datos.json>");
                Environment.Exit(2);
            }
            dataFile = Path.GetFullPath(args[0]);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:80/");
            listener.Start();
            Console.WriteLine("[API] Escuchando en http://localhost:80/ con datos en " + dataFile);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                string reply;
                try
                {
                    reply = Answer(context.Request, ref status);
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = Reply(false, ex.Message);
                }
                Console.WriteLine("[API] " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status);
                byte[] buffer = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
            }
        }

        private static string Answer(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            JObject data = Load();
            if (request.HttpMethod == "GET" && path == "/ApiNUevosCandidatos/api/candidatos/con-huella")
            {
                var withPrint = ((JArray)data["candidatos"]).Where(c => !string.IsNullOrEmpty((string)c["fingerprint_template"]));
                return List(withPrint.Select(c => new JObject
                {
                    ["id"] = c["id"],
                    ["nombre"] = c["nombre"],
                    ["apellidos"] = c["apellidos"],
                    ["fingerprint_template"] = c["fingerprint_template"]
                }));
            }
            if (request.HttpMethod != "POST" || path != "/api_pos/reportes/funciones_php/api.php")
            {
                status = 404;
                return Reply(false, "No encontrado");
            }

            JObject body;
            using (var reader = new StreamReader(request.InputStream))
                body = JObject.Parse(reader.ReadToEnd());
            var usuarios = (JArray)data["usuarios"];
            switch ((string)body["tipo"])
            {
                case "getUsuariosConHuella":
                    return List(usuarios.Where(u => !string.IsNullOrEmpty((string)u["fingerprint_base64"])).Select(u => new JObject
                    {
                        ["idUsuario"] = u["idUsuario"],
                        ["fingerprint_base64"] = u["fingerprint_base64"]
                    }));

                case "updateLastAuth":
                    User(usuarios, body)["ultimaAutenticacion"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    break;

                case "saveFingerprint":
                    JObject usuario = User(usuarios, body);
                    usuario["dedo"] = body["dedo"];
                    usuario["fingerprint_base64"] = body["fingerprint_base64"];
                    break;

                default:
                    status = 400;
                    return Reply(false, "Tipo desconocido: " + body["tipo"]);
            }
            File.WriteAllText(dataFile, data.ToString());
            return Reply(true, "OK");
        }

        /// <summary>The data file, with empty lists where it has none.</summary>
        private static JObject Load()
        {
            JObject data = File.Exists(dataFile) ? JObject.Parse(File.ReadAllText(dataFile)) : new JObject();
            foreach (string list in new[] { "usuarios", "candidatos" })
            {
                if (data[list] == null)
                    data[list] = new JArray();
            }
            return data;
        }

        /// <summary>The user that the request names, added to the list when new.</summary>
        private static JObject User(JArray usuarios, JObject body)
        {
            int id = (int)body["idUsuario"];
            JObject usuario = usuarios.Children<JObject>().FirstOrDefault(u => (int)u["idUsuario"] == id);
            if (usuario == null)
            {
                usuario = new JObject { ["idUsuario"] = id };
                usuarios.Add(usuario);
            }
            return usuario;
        }

        private static string List(System.Collections.Generic.IEnumerable<JObject> items)
        {
            return new JObject { ["success"] = true, ["data"] = new JArray(items) }.ToString(Formatting.None);
        }

        private static string Reply(bool success, string message)
        {
            return new JObject { ["success"] = success, ["message"] = message }.ToString(Formatting.None);
        }
    }
}
