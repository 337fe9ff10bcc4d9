/*
 * Turns one JSON command line into one JSON reply. It parses an object with an "action" string and
 * an optional "data" object, then sends the lowercased action to the matching device method.
 * Values come from data or fall back to defaults, and whatever the method returns is serialized. A
 * parse error or any exception raised while reading fields or calling the device comes back as a
 * serialized object with success false, result -1 and a message, not as a thrown exception.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZKTecoService
{
    public class CommandHandler
    {
        /// <summary>
        /// The one device object whose connection state every command reads and changes. Program
        /// passes in the same instance it disconnects on shutdown.
        /// </summary>
        private ZKTecoDevice device;

        /// <summary>
        /// Only stores the device; nothing is connected until a connect command arrives.
        /// </summary>
        public CommandHandler(ZKTecoDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Actions are matched after ToLower, so "Get_Users" and "get_users" reach the same case.
        /// </summary>
        public string ProcessCommand(string commandJson)
        {
            try
            {
                var command = JObject.Parse(commandJson);
                // A missing action becomes the empty string, which matches no case and falls to
                // the unknown-action reply.
                string action = command["action"]?.ToString()?.ToLower() ?? "";
                // The as-cast leaves data null when the key is missing or holds something other
                // than an object. The ?. chains below then fall back to each field's default.
                var data = command["data"] as JObject;

                object response;

                switch (action)
                {
                    case "connect":
                        // Missing fields take these defaults: {"action":"connect"} with no data
                        // uses the built-in IP, port 4370 and timeout 10000.
                        string ip = data?["ip"]?.ToString() ?? "192.168.1.201";
                        // A port or timeout that can't convert to int throws, and the reply comes
                        // from one of the catch blocks below with success false.
                        int port = data?["port"]?.ToObject<int>() ?? 4370;
                        int timeout = data?["timeout"]?.ToObject<int>() ?? 10000;
                        response = device.Connect(ip, port, timeout);
                        break;

                    case "disconnect":
                        response = device.Disconnect();
                        break;

                    case "status":
                        response = device.GetStatus();
                        break;

                    case "get_users":
                        response = device.GetUsers();
                        break;

                    case "get_fingerprints":
                        // Left null when absent, which makes GetFingerprints return templates for
                        // every user instead of one.
                        string enrollNumber = data?["enrollNumber"]?.ToString();
                        response = device.GetFingerprints(enrollNumber);
                        break;

                    case "get_attendance":
                        // Either bound may be null, and GetAttendance's filter skips a null bound.
                        string startDate = data?["startDate"]?.ToString();
                        string endDate = data?["endDate"]?.ToString();
                        response = device.GetAttendance(startDate, endDate);
                        break;

                    case "set_user":
                        // Absent fields become empty strings and privilege 0 before reaching
                        // SetUser.
                        string userId = data?["enrollNumber"]?.ToString() ?? "";
                        string userName = data?["name"]?.ToString() ?? "";
                        string userPassword = data?["password"]?.ToString() ?? "";
                        int privilege = data?["privilege"]?.ToObject<int>() ?? 0;
                        response = device.SetUser(userId, userName, userPassword, privilege);
                        break;

                    case "set_fingerprint":
                        string fpEnrollNumber = data?["enrollNumber"]?.ToString() ?? "";
                        int fingerIndex = data?["fingerIndex"]?.ToObject<int>() ?? 0;
                        string templateData = data?["templateData"]?.ToString() ?? "";
                        // Unlike the other fields, the name stays null when absent, so
                        // SetFingerprint can build a default name for a new user. typeUser is
                        // passed on as the template flag, default 1.
                        string fpUserName = data?["userName"]?.ToString();
                        int typeUser = data?["typeUser"]?.ToObject<int>() ?? 1;
                        response = device.SetFingerprint(fpEnrollNumber, fingerIndex, templateData, fpUserName, typeUser);
                        break;

                    case "delete_user":
                        string delEnrollNumber = data?["enrollNumber"]?.ToString() ?? "";
                        response = device.DeleteUser(delEnrollNumber);
                        break;

                    case "clear_attendance":
                        response = device.ClearAttendance();
                        break;

                    case "restart":
                        response = device.RestartDevice();
                        break;

                    case "exit":
                        // The connection is closed first because Environment.Exit ends the process
                        // without returning to Program's shutdown Disconnect.
                        device.Disconnect();
                        Environment.Exit(0);
                        response = new { success = true, message = "Servicio terminado" };
                        break;

                    case "ping":
                        // Answered without touching the device, so it replies whether or not a
                        // connection exists.
                        response = new { success = true, result = 0, message = "pong" };
                        break;

                    default:
                        response = new { success = false, result = -1, message = "Acción desconocida: " + action };
                        break;
                }

                // Model types serialize under their JsonProperty names. The anonymous replies use
                // the same success/result/message keys, so callers can read either shape the same
                // way.
                return JsonConvert.SerializeObject(response);
            }
            catch (JsonException ex)
            {
                // Malformed input rejected by JObject.Parse is reported as a format error; the
                // general catch below covers every other exception.
                return JsonConvert.SerializeObject(new { 
                    success = false, 
                    result = -1, 
                    message = "Error de formato JSON: " + ex.Message 
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { 
                    success = false, 
                    result = -1, 
                    message = "Error: " + ex.Message 
                });
            }
        }
    }
}
