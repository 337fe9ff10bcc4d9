/*
 * Each test launches ZKTecoService.exe against a fake clock, a JSON file named after the device's
 * address and port in the folder that ZKTECO_DEVICES points to. Commands go in as one compact JSON
 * line on stdin, and each one is expected to get exactly one JSON line back on stdout. A command
 * that gets no reply would leave Read blocked. Writes made through the service are checked both
 * through later reads and in the clock file itself.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// 003_ZKTecoService: the built exe driven through stdin and stdout, on a clock file in the
    /// folder that ZKTECO_DEVICES names.
    /// </summary>
    public class ZKTecoServiceTests : IDisposable
    {
        /// <summary>
        /// The fake clock holds two users, one template each, and five attendance records, one of
        /// them with a day that does not exist.
        /// </summary>
        private const string ClockJson = @"{
  ""serialNumber"": ""SN-1"", ""firmwareVersion"": ""Ver 6.60"", ""productCode"": ""K40"",
  ""users"": [
    { ""enrollNumber"": ""1"", ""name"": ""Ana"", ""password"": ""123"", ""privilege"": 0, ""enabled"": true },
    { ""enrollNumber"": ""2"", ""name"": ""Luis"", ""password"": """", ""privilege"": 14, ""enabled"": false } ],
  ""templates"": [
    { ""enrollNumber"": ""1"", ""fingerIndex"": 6, ""data"": ""ANA6"", ""flag"": 1 },
    { ""enrollNumber"": ""2"", ""fingerIndex"": 0, ""data"": ""LUIS00"", ""flag"": 3 } ],
  ""records"": [
    { ""enrollNumber"": ""2"", ""verifyMode"": 1, ""inOutMode"": 0, ""dateTime"": ""2024-02-30T08:00:00"", ""workCode"": 0 },
    { ""enrollNumber"": ""1"", ""verifyMode"": 1, ""inOutMode"": 0, ""dateTime"": ""2024-04-30T23:59:59"", ""workCode"": 0 },
    { ""enrollNumber"": ""1"", ""verifyMode"": 1, ""inOutMode"": 0, ""dateTime"": ""2024-05-01T08:05:09"", ""workCode"": 0 },
    { ""enrollNumber"": ""2"", ""verifyMode"": 15, ""inOutMode"": 1, ""dateTime"": ""2024-05-31T17:30:00"", ""workCode"": 4 },
    { ""enrollNumber"": ""2"", ""verifyMode"": 1, ""inOutMode"": 1, ""dateTime"": ""2024-06-01T00:00:00"", ""workCode"": 0 } ]
}";

        private readonly string folder = Harness.NewFolder();
        private readonly string clockFile;
        private readonly Child service;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, clock file
        /// and service process.
        /// </summary>
        public ZKTecoServiceTests()
        {
            clockFile = Path.Combine(folder, "127.0.0.1_4370.json");
            File.WriteAllText(clockFile, ClockJson);
            service = new Child("ZKTecoService.exe", folder, "", "ZKTECO_DEVICES", folder);
            // The first line the service prints must be its startup notice; reading it here keeps
            // later replies in step with their commands.
            Assert.Equal("service_started", (string)Read()["type"]);
        }

        public void Dispose()
        {
            service.Dispose();
        }

        private JObject Read()
        {
            // The byte order mark is trimmed because the first line of UTF-8 output can begin with
            // one, which JObject.Parse would reject.
            return JObject.Parse(service.Process.StandardOutput.ReadLine().Trim('\uFEFF'));
        }

        private JObject Send(string action, object data = null)
        {
            // Data is optional; when it is given, the anonymous object is serialized into a nested
            // "data" object.
            var command = new JObject { ["action"] = action };
            if (data != null)
                command["data"] = JObject.FromObject(data);
            service.Process.StandardInput.WriteLine(command.ToString(Newtonsoft.Json.Formatting.None));
            return Read();
        }

        private JObject Connect()
        {
            return Send("connect", new { ip = "127.0.0.1", port = 4370 });
        }

        private static void AssertSucceeded(JObject reply)
        {
            Assert.True((bool)reply["success"], reply.ToString());
        }

        [Fact]
        public void AnswersPingUnknownActionsBadJsonAndEndsOnExit()
        {
            Assert.Equal("pong", (string)Send("ping")["message"]);
            // Actions are matched without regard to case, and the unknown one is echoed back in
            // lower case.
            Assert.Equal("Acción desconocida: volar", (string)Send("VOLAR")["message"]);
            service.Process.StandardInput.WriteLine("esto no es json");
            Assert.StartsWith("Error de formato JSON: ", (string)Read()["message"]);
            // A blank line gets no reply; the next ping returning pong, rather than some other
            // reply, proves that.
            service.Process.StandardInput.WriteLine("   ");
            Assert.Equal("pong", (string)Send("ping")["message"]);
            service.Process.StandardInput.WriteLine("{\"action\":\"exit\"}");
            Assert.True(service.Process.WaitForExit(10000));
            Assert.Equal(0, service.Process.ExitCode);
        }

        [Fact]
        public void ClosingStdinEndsTheService()
        {
            AssertSucceeded(Connect());
            // End of input ends the service even while it is connected to a clock.
            service.Process.StandardInput.Close();
            Assert.True(service.Process.WaitForExit(10000));
        }

        [Fact]
        public void ConnectsReportsStatusAndDisconnects()
        {
            JObject reply = Connect();
            AssertSucceeded(reply);
            // Serial number, firmware and product code come from the clock file; address and port
            // are the ones that were sent.
            Assert.Equal(JObject.Parse("{'serialNumber':'SN-1','firmwareVersion':'Ver 6.60','productCode':'K40','ipAddress':'127.0.0.1','port':4370}"),
                reply["deviceInfo"]);
            // A second connect does not reconnect; it answers that the service is already
            // connected.
            Assert.Equal("Ya conectado al dispositivo", (string)Connect()["message"]);
            JObject status = Send("status");
            Assert.True((bool)status["isConnected"]);
            Assert.Equal("127.0.0.1", (string)status["ip"]);
            Assert.Equal(4370, (int)status["port"]);
            AssertSucceeded(Send("disconnect"));
            Assert.False((bool)Send("status")["isConnected"]);

            // No clock file exists for this port, so the connect fails with a negative result code
            // that also appears inside the message.
            JObject noClock = Send("connect", new { ip = "127.0.0.1", port = 4371 });
            Assert.False((bool)noClock["success"]);
            Assert.True((int)noClock["result"] < 0);
            Assert.Contains(noClock["result"].ToString(), (string)noClock["message"]);
        }

        [Fact]
        public void GetUsersAnswersTheClocksUsersWithoutPasswords()
        {
            Connect();
            JObject reply = Send("get_users");
            AssertSucceeded(reply);
            // Passwords are stored in the clock file but are left out of the reply.
            Assert.Equal(JArray.Parse("[{'enrollNumber':'1','name':'Ana','privilege':0,'enabled':true},{'enrollNumber':'2','name':'Luis','privilege':14,'enabled':false}]"),
                reply["users"]);
        }

        [Fact]
        public void GetFingerprintsAnswersAllTemplatesOrOneUsers()
        {
            Connect();
            JObject all = Send("get_fingerprints");
            AssertSucceeded(all);
            // templateLength is the length of the data string: four characters give 4, six give 6.
            Assert.Equal(new[] { "1:6:ANA6:4:1", "2:0:LUIS00:6:3" }, all["fingerprints"].Select(f =>
                string.Join(":", f["enrollNumber"], f["fingerIndex"], f["templateData"], f["templateLength"], f["flag"])));
            // Filtered by enroll number, each entry also carries the owner's name.
            JArray luis = (JArray)Send("get_fingerprints", new { enrollNumber = "2" })["fingerprints"];
            Assert.Equal("Luis", (string)luis.Single()["name"]);
        }

        [Fact]
        public void GetAttendanceAnswersOnlyTheRecordsInTheRange()
        {
            Connect();
            // Both bounds cover whole days: the record at the last second before the start day and
            // the one at midnight after the end day are both left out.
            JObject reply = Send("get_attendance", new { startDate = "2024-05-01", endDate = "2024-05-31" });
            AssertSucceeded(reply);
            Assert.Equal(new[] { "2024-05-01 08:05:09", "2024-05-31 17:30:00" }, reply["records"].Select(r => (string)r["dateTime"]));
            // The timestamp is returned with a space instead of the T, along with separate date
            // and time fields.
            Assert.Equal(JObject.Parse("{'enrollNumber':'2','verifyMode':15,'inOutMode':1,'dateTime':'2024-05-31 17:30:00','date':'2024-05-31','time':'17:30:00','workCode':4}"),
                reply["records"][1]);
            // The damaged record of 30 February is left out; the others still come.
            Assert.Equal(4, Send("get_attendance")["records"].Count());
        }

        [Fact]
        public void SetUserStoresTheUserOnTheClock()
        {
            Connect();
            // An existing user is updated in place, including the privilege.
            AssertSucceeded(Send("set_user", new { enrollNumber = "1", name = "Ana María", password = "9", privilege = 3 }));
            // A new user without a privilege gets 0 and is listed after the existing ones.
            AssertSucceeded(Send("set_user", new { enrollNumber = "30", name = "Nuevo" }));
            Assert.Equal(new[] { "1 Ana María 3", "2 Luis 14", "30 Nuevo 0" },
                Send("get_users")["users"].Select(u => u["enrollNumber"] + " " + u["name"] + " " + u["privilege"]));
            // The change is written to the clock file, not kept in memory only.
            Assert.Contains("Ana María", File.ReadAllText(clockFile));
        }

        [Fact]
        public void SetFingerprintCreatesAnUnknownUserThenStoresTheTemplate()
        {
            Connect();
            // An unknown user without a userName is created under the name Emp_ followed by the
            // enroll number.
            AssertSucceeded(Send("set_fingerprint", new { enrollNumber = "40", fingerIndex = 3, templateData = "T40" }));
            // A longer name is cut to its first 24 characters, which here ends after "de".
            AssertSucceeded(Send("set_fingerprint", new { enrollNumber = "41", fingerIndex = 0, templateData = "T41", userName = "Maximiliano Bartolomé de las Casas" }));
            // For an existing user, the userName is ignored and the template for that finger is
            // replaced, with typeUser becoming its flag.
            AssertSucceeded(Send("set_fingerprint", new { enrollNumber = "1", fingerIndex = 6, templateData = "NEW", userName = "Otro", typeUser = 3 }));
            Assert.Equal(new[] { "Ana", "Luis", "Emp_40", "Maximiliano Bartolomé de" }, Send("get_users")["users"].Select(u => (string)u["name"]));
            // Without typeUser the stored flag is 1.
            Assert.Equal(new[] { "3:T40:1" }, Send("get_fingerprints", new { enrollNumber = "40" })["fingerprints"].Select(f =>
                f["fingerIndex"] + ":" + f["templateData"] + ":" + f["flag"]));
            Assert.Equal("NEW:3", Send("get_fingerprints", new { enrollNumber = "1" })["fingerprints"].Select(f => f["templateData"] + ":" + f["flag"]).Single());
        }

        [Fact]
        public void DeletesUsersClearsAttendanceAndRestarts()
        {
            Connect();
            AssertSucceeded(Send("delete_user", new { enrollNumber = "2" }));
            Assert.Equal("1", (string)Send("get_users")["users"].Single()["enrollNumber"]);
            // Deleting a user also removes that user's templates, leaving one.
            Assert.Single(Send("get_fingerprints")["fingerprints"]);
            // A second delete of the same user fails, since the user is gone.
            Assert.False((bool)Send("delete_user", new { enrollNumber = "2" })["success"]);
            AssertSucceeded(Send("clear_attendance"));
            Assert.Empty(Send("get_attendance")["records"]);
            // The removed template is gone from the clock file as well.
            Assert.DoesNotContain("LUIS00", File.ReadAllText(clockFile));
            AssertSucceeded(Send("restart"));
            // Restart drops the connection, so reads fail until the next connect.
            Assert.False((bool)Send("status")["isConnected"]);
            Assert.Equal("No hay conexión con el dispositivo", (string)Send("get_users")["message"]);
        }

        [Fact]
        public void EveryReadAndWriteBeforeConnectAnswersNoConnection()
        {
            foreach (string action in new[] { "get_users", "get_fingerprints", "get_attendance", "set_user", "set_fingerprint", "delete_user", "clear_attendance", "restart" })
            {
                // Every action gets the same data, so the only thing each one can fail on is the
                // missing connection.
                JObject reply = Send(action, new { enrollNumber = "1" });
                Assert.False((bool)reply["success"]);
                // Without a connection, each of these actions answers with result -1 and the same
                // message.
                Assert.Equal(-1, (int)reply["result"]);
                Assert.Equal("No hay conexión con el dispositivo", (string)reply["message"]);
            }
        }
    }
}
