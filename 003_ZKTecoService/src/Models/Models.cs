/*
 * Defines the reply shapes that the device methods fill and CommandHandler serializes. Each
 * JsonProperty fixes the lower camel-case key written to the output JSON, whatever the C# property
 * is called. BaseResponse carries success, result and message, and each typed reply inherits it
 * and adds one payload: device info, connection status, or a list of users, fingerprint templates
 * or attendance records. Item classes such as UserInfo and AttendanceRecord hold one entry each.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZKTecoService.Models
{
    /// <summary>
    /// Shared head of every reply; anonymous replies built in CommandHandler and Program mirror
    /// these three keys.
    /// </summary>
    public class BaseResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// 0 on success. On failure the device methods store the SDK's last error code here, or -1
        /// when they caught an exception or found no connection.
        /// </summary>
        [JsonProperty("result")]
        public int Result { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class ConnectResponse : BaseResponse
    {
        /// <summary>
        /// Filled from GetDeviceInfo, which swallows exceptions, so its string fields can stay null
        /// when the SDK read failed.
        /// </summary>
        [JsonProperty("deviceInfo")]
        public DeviceInfo DeviceInfo { get; set; }
    }

    public class StatusResponse : BaseResponse
    {
        [JsonProperty("isConnected")]
        public bool IsConnected { get; set; }

        /// <summary>
        /// Last target of a successful Connect; Disconnect empties it but leaves Port at its
        /// previous value.
        /// </summary>
        [JsonProperty("ip")]
        public string IP { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }
    }

    public class DeviceInfo
    {
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("firmwareVersion")]
        public string FirmwareVersion { get; set; }

        [JsonProperty("productCode")]
        public string ProductCode { get; set; }

        /// <summary>
        /// Copied from the service's own connection state, not read back from the device.
        /// </summary>
        [JsonProperty("ipAddress")]
        public string IPAddress { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }
    }

    public class UsersResponse : BaseResponse
    {
        [JsonProperty("users")]
        public List<UserInfo> Users { get; set; }
    }

    public class UserInfo
    {
        [JsonProperty("enrollNumber")]
        public string EnrollNumber { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("privilege")]
        public int Privilege { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }

    public class FingerprintsResponse : BaseResponse
    {
        [JsonProperty("fingerprints")]
        public List<FingerprintInfo> Fingerprints { get; set; }
    }

    public class FingerprintInfo
    {
        [JsonProperty("enrollNumber")]
        public string EnrollNumber { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Range 0 to 9: the device code probes these ten slots per user and adds one entry for
        /// each slot that holds a template.
        /// </summary>
        [JsonProperty("fingerIndex")]
        public int FingerIndex { get; set; }

        /// <summary>
        /// Template in the string form the SDK returns, the same form SetFingerprint writes back.
        /// </summary>
        [JsonProperty("templateData")]
        public string TemplateData { get; set; }

        /// <summary>
        /// Length reported by the SDK alongside the template string.
        /// </summary>
        [JsonProperty("templateLength")]
        public int TemplateLength { get; set; }

        [JsonProperty("flag")]
        public int Flag { get; set; }
    }

    public class AttendanceResponse : BaseResponse
    {
        [JsonProperty("records")]
        public List<AttendanceRecord> Records { get; set; }
    }

    public class AttendanceRecord
    {
        [JsonProperty("enrollNumber")]
        public string EnrollNumber { get; set; }

        [JsonProperty("verifyMode")]
        public int VerifyMode { get; set; }

        [JsonProperty("inOutMode")]
        public int InOutMode { get; set; }

        /// <summary>
        /// Formatted yyyy-MM-dd HH:mm:ss. Date and Time below are the two halves of the same
        /// instant, and Date is also the string the date filter compares.
        /// </summary>
        [JsonProperty("dateTime")]
        public string DateTime { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("time")]
        public string Time { get; set; }

        [JsonProperty("workCode")]
        public int WorkCode { get; set; }
    }
}
