/*
 * Each test starts the simulated fingerprint HTTP service in a fresh folder, drives it with plain
 * HTTP requests, and checks the exact JSON replies and the template files it writes under
 * database/fingerprints in that folder. The service always listens on the same port, so a service
 * from one test must be killed, which disposing the Child does, before the next one can start.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// 002_part: the simulated service on localhost:8586, started in a folder of its own.
    /// </summary>
    public class RobustServiceTests
    {
        private const string Url = "http://localhost:8586/";

        private static Child Start(string folder)
        {
            // The child's stdout is drained in the background while it serves requests.
            var service = new Child("DigitalPersonaServiceRobust.exe", folder).Collect();
            // Start returns only once the service answers on status, so no request in a test races
            // its startup.
            Harness.WaitUntilServing(Url + "status");
            return service;
        }

        private static string Enroll()
        {
            // The body is an empty JSON object; the simulated service enrolls without any real
            // capture data.
            var reply = Harness.Http("POST", Url + "enroll", "{}");
            // Groups[1].Value is an empty string when the reply is not a success carrying a
            // numeric userId, so callers check for "" rather than null.
            return Regex.Match(reply.Item2, "\"success\":true,.*\"userId\":\"(\\d+)\"").Groups[1].Value;
        }

        [Fact]
        public void StatusAnswersSimpleModeAndTemplateCount()
        {
            using (Start(Harness.NewFolder()))
            {
                Assert.Equal("{\"success\":true,\"message\":\"Servicio activo\",\"mode\":\"simple\",\"templatesLoaded\":0}",
                    Harness.Http("GET", Url + "status").Item2);
            }
        }

        [Fact]
        public void EnrollWritesTheTemplateFileOfTheUserItAnswers()
        {
            string folder = Harness.NewFolder();
            using (Start(folder))
            {
                // A page of another site is refused; one served from this machine is answered.
                var foreign = Harness.Http("POST", Url + "enroll", "{}", "http://pagina.example");
                // The service refuses a foreign origin with 403 and sends no CORS header back.
                Assert.Equal(403, foreign.Item1);
                Assert.Null(foreign.Item3["Access-Control-Allow-Origin"]);
                // The missing database folder shows that the refusal happens before anything is
                // written.
                Assert.False(Directory.Exists(Path.Combine(folder, "database")));
                // A page from this machine gets its own origin echoed in the CORS header.
                Assert.Equal("http://localhost:3000", Harness.Http("GET", Url + "status", null, "http://localhost:3000").Item3["Access-Control-Allow-Origin"]);
                string userId = Enroll();
                Assert.NotEqual("", userId);
                string file = Path.Combine(folder, "database", "fingerprints", "user_" + userId + "_base64.txt");
                Assert.True(File.Exists(file));
                Assert.NotEmpty(File.ReadAllText(file));
            }
        }

        [Fact]
        public void VerifyAnswersARegisteredUserAndRefusesWhenNoneIs()
        {
            using (Start(Harness.NewFolder()))
            {
                // With no enrolled user, verify refuses with this exact body instead of matching
                // anything.
                Assert.Equal("{\"success\":false,\"message\":\"No hay usuarios registrados\"}",
                    Harness.Http("POST", Url + "verify", "{}").Item2);
                string userId = Enroll();
                // The same empty body now matches the one enrolled user, whose id must appear in
                // the reply.
                string reply = Harness.Http("POST", Url + "verify", "{}").Item2;
                Assert.Contains("\"success\":true,", reply);
                Assert.Contains("\"userId\":\"" + userId + "\"", reply);
            }
        }

        [Fact]
        public void SavedTemplatesAreLoadedAfterARestart()
        {
            string folder = Harness.NewFolder();
            string userId;
            // Leaving this using kills the first service, so only the template file on disk
            // carries over to the second run.
            using (Start(folder))
                userId = Enroll();
            using (Start(folder))
            {
                // The second run counts the one saved template at startup and can match its user
                // without a new enroll.
                Assert.Contains("\"templatesLoaded\":1}", Harness.Http("GET", Url + "status").Item2);
                Assert.Contains("\"userId\":\"" + userId + "\"", Harness.Http("POST", Url + "verify", "{}").Item2);
            }
        }

        [Fact]
        public void UnknownPathAnswersEndpointNotFound()
        {
            using (Start(Harness.NewFolder()))
            {
                Assert.Equal("{\"success\":false,\"message\":\"Endpoint no encontrado\"}",
                    Harness.Http("GET", Url + "nada").Item2);
            }
        }
    }
}
