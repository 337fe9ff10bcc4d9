// Stand-in for a ZKTeco time clock and the maker's Windows-only SDK that talks to it. It opens no
// socket: the clock's memory is kept in a JSON file per clock, <ip>_<port>.json, in the folder named
// by ZKTECO_DEVICES (default: the working folder). Only the members that ZKTecoService calls are here.
// A record's date and time are kept as written ("2024-05-01T08:05:09"), so a clock can hold a damaged one.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace zkemkeeper
{
    public class CZKEM
    {
        private const int NoClock = -2;
        private const int NotConnected = -3;
        private const int NoData = -4;

        private Clock clock;
        private string file;
        private int lastError;
        private int userCursor;
        private int recordCursor;

        public bool Connect_Net(string IPAdd, int Portl)
        {
            string folder = Environment.GetEnvironmentVariable("ZKTECO_DEVICES") ?? Environment.CurrentDirectory;
            file = Path.Combine(folder, IPAdd + "_" + Portl + ".json");
            if (!File.Exists(file))
            {
                clock = null;
                return Fail(NoClock);
            }
            clock = JsonConvert.DeserializeObject<Clock>(File.ReadAllText(file), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            return true;
        }

        public void Disconnect()
        {
            clock = null;
        }

        public bool GetLastError(ref int dwErrorCode)
        {
            dwErrorCode = lastError;
            return true;
        }

        /// <summary>
        /// Every dwMachineNumber argument is ignored in this stub, whereas the ZKTeco SDK uses it
        /// to address the device.
        /// </summary>
        public bool GetSerialNumber(int dwMachineNumber, out string dwSerialNumber)
        {
            dwSerialNumber = clock?.SerialNumber ?? "";
            return Connected();
        }

        public bool GetFirmwareVersion(int dwMachineNumber, ref string strVersion)
        {
            strVersion = clock?.FirmwareVersion ?? "";
            return Connected();
        }

        public bool GetProductCode(int dwMachineNumber, out string lpszProductCode)
        {
            lpszProductCode = clock?.ProductCode ?? "";
            return Connected();
        }

        public bool ReadAllUserID(int dwMachineNumber)
        {
            userCursor = 0;
            return Connected();
        }

        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            User user = Connected() && userCursor < clock.Users.Count ? clock.Users[userCursor++] : null;
            return Give(user, out dwEnrollNumber, out Name, out Password, out Privilege, out Enabled);
        }

        public bool SSR_GetUserInfo(int dwMachineNumber, string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            User user = Connected() ? FindUser(dwEnrollNumber) : null;
            return Give(user, out _, out Name, out Password, out Privilege, out Enabled);
        }

        public bool SSR_SetUserInfo(int dwMachineNumber, string dwEnrollNumber, string Name, string Password, int Privilege, bool Enabled)
        {
            if (!Connected())
                return false;
            User user = FindUser(dwEnrollNumber);
            if (user == null)
            {
                user = new User { EnrollNumber = dwEnrollNumber };
                clock.Users.Add(user);
            }
            user.Name = Name;
            user.Password = Password;
            user.Privilege = Privilege;
            user.Enabled = Enabled;
            return Save();
        }

        /// <summary>
        /// This stub ignores dwBackupNumber and always removes the user together with all of their
        /// templates. In the SDK, that number picks what to delete, such as one finger's data or
        /// the whole user.
        /// </summary>
        public bool SSR_DeleteEnrollData(int dwMachineNumber, string dwEnrollNumber, int dwBackupNumber)
        {
            if (!Connected())
                return false;
            if (clock.Users.RemoveAll(u => u.EnrollNumber == dwEnrollNumber) == 0)
                return Fail(NoData);
            clock.Templates.RemoveAll(t => t.EnrollNumber == dwEnrollNumber);
            return Save();
        }

        public bool GetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, out int Flag, out string TmpData, out int TmpLength)
        {
            Template template = Connected() ? FindTemplate(dwEnrollNumber, dwFingerIndex) : null;
            Flag = template?.Flag ?? 0;
            TmpData = template?.Data ?? "";
            TmpLength = TmpData.Length;
            return template != null || Fail(NoData);
        }

        public bool SetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, int Flag, string TmpData)
        {
            if (!Connected())
                return false;
            if (FindUser(dwEnrollNumber) == null)
                return Fail(NoData);
            Template template = FindTemplate(dwEnrollNumber, dwFingerIndex);
            if (template == null)
            {
                template = new Template { EnrollNumber = dwEnrollNumber, FingerIndex = dwFingerIndex };
                clock.Templates.Add(template);
            }
            template.Flag = Flag;
            template.Data = TmpData;
            return Save();
        }

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
            recordCursor = 0;
            return Connected();
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode,
            out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            Record record = Connected() && recordCursor < clock.Records.Count ? clock.Records[recordCursor++] : null;
            int[] at = record == null ? new int[6] : Array.ConvertAll(record.DateTime.Split('-', 'T', ':'), int.Parse);
            dwEnrollNumber = record?.EnrollNumber ?? "";
            dwVerifyMode = record?.VerifyMode ?? 0;
            dwInOutMode = record?.InOutMode ?? 0;
            dwYear = at[0];
            dwMonth = at[1];
            dwDay = at[2];
            dwHour = at[3];
            dwMinute = at[4];
            dwSecond = at[5];
            dwWorkCode = record?.WorkCode ?? dwWorkCode;
            return record != null || Fail(NoData);
        }

        public bool ClearGLog(int dwMachineNumber)
        {
            if (!Connected())
                return false;
            clock.Records.Clear();
            return Save();
        }

        /// <summary>
        /// In the SDK this reboots the clock. Here it only drops the loaded data, so later calls
        /// fail with NotConnected until Connect_Net runs again. The return value tells whether a
        /// clock was connected.
        /// </summary>
        public bool RestartDevice(int dwMachineNumber)
        {
            bool connected = Connected();
            clock = null;
            return connected;
        }

        private bool Connected()
        {
            return clock != null || Fail(NotConnected);
        }

        private bool Fail(int code)
        {
            lastError = code;
            return false;
        }

        private bool Save()
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(clock, Formatting.Indented));
            return true;
        }

        private User FindUser(string enrollNumber)
        {
            return clock.Users.Find(u => u.EnrollNumber == enrollNumber);
        }

        private Template FindTemplate(string enrollNumber, int fingerIndex)
        {
            return clock.Templates.Find(t => t.EnrollNumber == enrollNumber && t.FingerIndex == fingerIndex);
        }

        private bool Give(User user, out string enrollNumber, out string name, out string password, out int privilege, out bool enabled)
        {
            enrollNumber = user?.EnrollNumber ?? "";
            name = user?.Name ?? "";
            password = user?.Password ?? "";
            privilege = user?.Privilege ?? 0;
            enabled = user?.Enabled ?? false;
            return user != null || Fail(NoData);
        }

        /// <summary>What the clock holds, as its JSON file has it.</summary>
        private class Clock
        {
            public string SerialNumber { get; set; }
            public string FirmwareVersion { get; set; }
            public string ProductCode { get; set; }
            public List<User> Users { get; set; } = new List<User>();
            public List<Template> Templates { get; set; } = new List<Template>();
            public List<Record> Records { get; set; } = new List<Record>();
        }

        private class User
        {
            public string EnrollNumber { get; set; }
            public string Name { get; set; }
            public string Password { get; set; }
            public int Privilege { get; set; }
            public bool Enabled { get; set; }
        }

        private class Template
        {
            public string EnrollNumber { get; set; }
            public int FingerIndex { get; set; }
            public string Data { get; set; }
            public int Flag { get; set; }
        }

        private class Record
        {
            public string EnrollNumber { get; set; }
            public int VerifyMode { get; set; }
            public int InOutMode { get; set; }
            public string DateTime { get; set; }
            public int WorkCode { get; set; }
        }
    }
}
