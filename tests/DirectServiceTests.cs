/*
 * Tests the built fingerprint service end to end. For each test, the service and an API process
 * run as child processes in a new folder, and fingers are simulated by dropping files into a
 * reader folder. Start must run before any request: it writes the API's data file, starts the API
 * and waits until it serves, then starts the service and waits for its /status. Scan returns only
 * after the finger file is gone, so scans are taken one at a time and in order. The tests check
 * HTTP answers, the service's console output and the data file the API writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DigitalPersonaServiceDirect;
using DPFP;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// 001_DigitalPersonaServiceDirect: the built service on localhost:8585 against the API stand-in
    /// on a data file of the test's, with fingers dropped as files into the reader folder.
    /// </summary>
    public class DirectServiceTests : IDisposable
    {
        private const string Url = "http://localhost:8585/";
        private const string ApiUrl = "http://localhost/api_pos/reportes/funciones_php/api.php";
        // The templates that four scans of the fingers "A" and "B" give.
        private const string TemplateA = "RlBUUEwxAQAAAEE=";
        private const string TemplateB = "RlBUUEwxAQAAAEI=";

        private readonly string folder = Harness.NewFolder();
        private readonly string reader;
        private readonly string dataFile;
        /// <summary>
        /// Set by Start. A test that never calls Start leaves both null, which Dispose handles with
        /// the ?. operator.
        /// </summary>
        private Child api;
        private Child service;

        public DirectServiceTests()
        {
            reader = Path.Combine(folder, "reader");
            dataFile = Path.Combine(folder, "data.json");
        }

        public void Dispose()
        {
            service?.Dispose();
            api?.Dispose();
        }

        private void Start(string data = "{}", string serviceApiUrl = ApiUrl)
        {
            File.WriteAllText(dataFile, data);
            api = new Child("FingerprintApi.exe", folder, "data.json").Collect();
            Harness.WaitUntilServing(ApiUrl);
            // Besides the API URL, the service gets the reader folder under the name DPFP_READER,
            // so it reads the fingers this test drops.
            service = new Child("DigitalPersonaServiceDirect.exe", folder, serviceApiUrl, "DPFP_READER", reader).Collect();
            Harness.WaitUntilServing(Url + "status");
        }

        /// <summary>Puts a finger on the reader and waits until the window that reads it has handled it.</summary>
        private void Scan(string finger)
        {
            Directory.CreateDirectory(reader);
            string file = Path.Combine(reader, "finger");
            // The finger is written outside the reader folder and then moved in, so it appears
            // there complete rather than half-written.
            File.WriteAllText(Path.Combine(folder, "finger"), finger);
            File.Move(Path.Combine(folder, "finger"), file);
            // The file name is always "finger", so the next Scan can only follow once this one has
            // been taken and deleted. If no window takes it, the test fails when WaitFor gives up.
            Assert.True(Harness.WaitFor(() => !File.Exists(file)), "no window took the finger " + finger);
        }

        private static Task<JObject> Post(string path, string body)
        {
            // Runs on the thread pool because some of these requests are answered only after scans
            // that the test supplies in the meantime.
            return Task.Run(() => JObject.Parse(Harness.Http("POST", Url + path, body).Item2));
        }

        private JObject Data()
        {
            return JObject.Parse(File.ReadAllText(dataFile));
        }

        [Fact]
        public void AnswersStatusRootOptionsAndUnknownPaths()
        {
            // The service is given an API URL on pos.example, which is why that site's origin is
            // allowed in the checks below.
            Start("{}", "http://pos.example/api_pos/reportes/funciones_php/api.php");
            Assert.Equal("{\"status\":\"ready\",\"device\":\"connected\",\"version\":\"direct-enrollment\"}", Harness.Http("GET", Url + "status").Item2);
            Assert.Equal("{\"success\":true,\"message\":\"Service running\",\"version\":\"direct-enrollment\"}", Harness.Http("GET", Url).Item2);
            // Pages of the API's site and of this machine are answered; a page of another site is refused.
            var options = Harness.Http("OPTIONS", Url + "enroll", null, "http://pos.example");
            Assert.Equal(200, options.Item1);
            Assert.Equal("http://pos.example", options.Item3["Access-Control-Allow-Origin"]);
            Assert.Equal("GET, POST, OPTIONS", options.Item3["Access-Control-Allow-Methods"]);
            Assert.Equal("http://localhost:3000", Harness.Http("OPTIONS", Url + "enroll", null, "http://localhost:3000").Item3["Access-Control-Allow-Origin"]);
            var foreign = Harness.Http("POST", Url + "enroll", "{\"userId\":7}", "http://pagina.example");
            Assert.Equal(403, foreign.Item1);
            Assert.Null(foreign.Item3["Access-Control-Allow-Origin"]);
            // The absence of an [ENROLL] line in the output shows that the refused request started
            // no enrollment.
            Assert.DoesNotContain("[ENROLL]", service.Output);
            var unknown = Harness.Http("GET", Url + "enroll");
            Assert.Equal(404, unknown.Item1);
            Assert.Equal("{\"error\":\"Not found\"}", unknown.Item2);
        }

        [Fact]
        public void EnrollStoresTheUsersTemplateThroughTheApi()
        {
            Start();
            // Without a user id no window opens, so no one else's finger is enrolled.
            Assert.Equal("Missing or invalid userId", (string)Post("enroll", "{\"dedo\":\"indice\"}").Result["error"]);
            Assert.Equal("Enrollment window opened", (string)Post("enroll", "{\"userId\":7,\"dedo\":\"indice\"}").Result["message"]);
            // Four scans of one finger complete this enrollment. The next request names the user
            // with idUsuario instead of userId, and user 8 is then stored, so both keys are
            // accepted.
            for (int i = 0; i < 4; i++)
                Scan("A");
            // The enroll request answers as soon as its window opens, so waiting here ensures user
            // 8's window is open before its scans.
            Post("enroll", "{\"idUsuario\":8}").Wait();
            for (int i = 0; i < 4; i++)
                Scan("B");
            // The save reaches the API only after the fourth scan has been handled, so the test
            // polls the data file instead of reading it once.
            Assert.True(Harness.WaitFor(() => Data()["usuarios"].Count() == 2));
            Assert.Equal("indice", (string)Data()["usuarios"][0]["dedo"]);
            // Queries the API directly, without the service, to see which templates it holds.
            JObject listed = JObject.Parse(Harness.Http("POST", ApiUrl, "{\"tipo\":\"getUsuariosConHuella\"}").Item2);
            Assert.Equal(JArray.Parse("[{'idUsuario':7,'fingerprint_base64':'" + TemplateA + "'},{'idUsuario':8,'fingerprint_base64':'" + TemplateB + "'}]"),
                listed["data"]);
        }

        [Fact]
        public void VerifyAnswersTheEnrolledUserAndRecordsTheAuthentication()
        {
            // User 7 is listed second. Checking index 1 against index 0 then shows that only the
            // matched user gets ultimaAutenticacion.
            Start("{'usuarios':[{'idUsuario':5,'fingerprint_base64':'" + TemplateB + "'},{'idUsuario':7,'fingerprint_base64':'" + TemplateA + "'}]}");
            Task<JObject> verify = Post("verify", "{}");
            Scan("A");
            Assert.Equal(7, (int)verify.Result["userId"]);
            Assert.True((bool)verify.Result["success"]);
            Assert.True(Harness.WaitFor(() => Data()["usuarios"][1]["ultimaAutenticacion"] != null));
            Assert.Null(Data()["usuarios"][0]["ultimaAutenticacion"]);
        }

        [Fact]
        public void VerifyOfAFingerNobodyEnrolledFailsWhenTheTimeIsUp()
        {
            Start("{'usuarios':[{'idUsuario':7,'fingerprint_base64':'" + TemplateA + "'}]}");
            Task<JObject> verify = Post("verify", "{}");
            Scan("Z");
            // A false result means the request is still pending after 25 seconds. Reading Result
            // then blocks until the service gives up and answers.
            Assert.False(verify.Wait(25000));
            Assert.False((bool)verify.Result["success"]);
            Assert.Null(Data()["usuarios"][0]["ultimaAutenticacion"]);
        }

        [Fact]
        public void EnrollCandidatoAnswersTheTemplateOfFourEqualScans()
        {
            Start();
            Task<JObject> enroll = Post("enroll-candidato", "{\"candidatoId\":3}");
            // The empty scan is not counted; the differing one starts the count over.
            foreach (string finger in new[] { "A", "", "A", "B", "A", "A", "A" })
                Scan(finger);
            Assert.False(enroll.Wait(500));
            Scan("A");
            Assert.Equal(JObject.Parse("{'success':true,'template':'" + TemplateA + "','candidatoId':3}"), enroll.Result);
            // This line comes from the empty scan, which is judged poor.
            Assert.Contains("[CAPTURE] La calidad de la muestra es pobre", service.Output);
        }

        [Fact]
        public void VerifyCandidatoAnswersTheMatchingCandidate()
        {
            // Candidate 4's template cannot be loaded, so the service logs an error for it and
            // still compares the others, finding Luis by finger B.
            Start("{'candidatos':[{'id':4,'nombre':'Roto','fingerprint_template':'QUJD'},{'id':3,'nombre':'Ana','apellidos':'Ruiz','fingerprint_template':'" + TemplateA + "'},"
                + "{'id':6,'nombre':'Luis','apellidos':'Paz','fingerprint_template':'" + TemplateB + "'}]}");
            Task<JObject> verify = Post("verify-candidato", "{}");
            Scan("B");
            Assert.Equal(JObject.Parse("{'success':true,'candidatoId':6,'nombre':'Luis Paz','message':'Candidato verificado por huella'}"), verify.Result);
            Assert.Contains("[ERROR] Error cargando template candidato 4", service.Output);

            // With the only candidate's template empty, the answer says that no candidate has a
            // fingerprint.
            File.WriteAllText(dataFile, "{'candidatos':[{'id':3,'nombre':'Ana','fingerprint_template':''}]}");
            Assert.Equal("No hay candidatos con huella registrada", (string)Post("verify-candidato", "{}").Result["message"]);
        }

        [Fact]
        public void EnrollIdentifyFormCollectsTheStoredPrintsThatMatchWhileEnrolling()
        {
            // The form runs inside this test process rather than in a child, so the variable is
            // set here to point its reader at the test's folder.
            Environment.SetEnvironmentVariable("DPFP_READER", reader);
            var plantillas = new Dictionary<string, Template>();
            foreach (var print in new[] { Tuple.Create("ana", TemplateA), Tuple.Create("luis", TemplateB), Tuple.Create("eva", "RlBUUEwxAQAAAEM=") })
            {
                plantillas[print.Item1] = new Template();
                plantillas[print.Item1].DeSerialize(new MemoryStream(Convert.FromBase64String(print.Item2)));
            }
            EnrollIdentifyForm form = null;
            string template = null;
            // ShowDialog blocks and needs a message loop of its own, so the form runs on a
            // separate thread while this thread supplies the scans.
            var window = new Thread(() =>
            {
                form = new EnrollIdentifyForm(plantillas);
                form.OnTemplateReady += t => template = t;
                form.ShowDialog();
            });
            window.Start();
            // The first scan is B and the rest are A. Both match stored prints, so ana and luis
            // are collected, while eva's print never matches. The enrolled template comes out as
            // A's, and the window must close by itself within ten seconds for Join to pass.
            foreach (string finger in new[] { "B", "A", "A", "A", "A", "A" })
                Scan(finger);
            Assert.True(window.Join(10000));
            Assert.Equal(TemplateA, template);
            Assert.Equal(new[] { "ana", "luis" }, form.Coincidencias.OrderBy(k => k));
        }
    }
}
