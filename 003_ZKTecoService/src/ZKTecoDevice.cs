/*
 * Wraps one zkem SDK object and keeps the service's single connection. isConnected, currentIP and
 * currentPort are the shared state: Connect sets them, Disconnect and RestartDevice clear them,
 * and the other methods check them. Each data method returns result -1 early when not connected,
 * then calls the SDK with the fixed machineNumber. An SDK false return becomes the SDK's last
 * error code in Result, and a thrown exception becomes result -1 with its message. Reads take two
 * steps: a Read call loads data into the SDK, then a Get call returns one entry per call until it
 * returns false.
 */
using System;
using System.Collections.Generic;
using zkemkeeper;

namespace ZKTecoService
{
    public class ZKTecoDevice
    {
        /// <summary>
        /// Created once in the constructor and reused across reconnects; Connect_Net and Disconnect
        /// both act on this same object.
        /// </summary>
        private CZKEM zkem;
        /// <summary>
        /// Records only what this class did: set after Connect_Net succeeds, cleared by Disconnect
        /// and RestartDevice, without asking the device.
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// Together with currentPort, this is the remembered target Connect uses to spot a repeat
        /// call, and it is reported by GetStatus and GetDeviceInfo.
        /// </summary>
        private string currentIP = "";
        private int currentPort = 4370;
        /// <summary>
        /// First argument of every per-device SDK call here; this class never assigns it again.
        /// </summary>
        private int machineNumber = 1;

        public ZKTecoDevice()
        {
            // Crear instancia del SDK ZKTeco
            zkem = new CZKEM();
        }

        /// <summary>
        /// Conectar al dispositivo ZKTeco
        /// </summary>
        public Models.ConnectResponse Connect(string ip, int port = 4370, int timeout = 10000)
        {
            // A repeat call for the same IP and port doesn't reconnect, while a call for a
            // different target drops the current link first, so this class holds at most one
            // connection.
            var response = new Models.ConnectResponse();

            try
            {
                // Example: connected to A on 4370 and called with A and 4370 returns "Ya
                // conectado" with freshly read device info. Called with B and 4370, it falls
                // through to a new Connect_Net.
                if (isConnected && currentIP == ip && currentPort == port)
                {
                    response.Success = true;
                    response.Result = 0;
                    response.Message = "Ya conectado al dispositivo";
                    response.DeviceInfo = GetDeviceInfo();
                    return response;
                }

                // Closing before Connect_Net means a failed attempt on the new target leaves the
                // service disconnected rather than still attached to the old device.
                if (isConnected)
                {
                    zkem.Disconnect();
                    isConnected = false;
                }

                // Conectar al dispositivo
                if (zkem.Connect_Net(ip, port))
                {
                    // State is recorded before GetDeviceInfo because that method copies currentIP
                    // and currentPort into the reply.
                    isConnected = true;
                    currentIP = ip;
                    currentPort = port;

                    response.Success = true;
                    response.Result = 0;
                    response.Message = "Conexión exitosa";
                    response.DeviceInfo = GetDeviceInfo();
                }
                else
                {
                    // The SDK signals failure only by returning false; GetLastError fetches the
                    // code that goes into Result.
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Success = false;
                    response.Result = error;
                    response.Message = string.Format("Error al conectar. Código: {0}", error);
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Result = -1;
                response.Message = "Error de conexión: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Desconectar del dispositivo
        /// </summary>
        public Models.BaseResponse Disconnect()
        {
            // Reports success even when nothing was connected, so Program and the exit command can
            // call it unconditionally.
            var response = new Models.BaseResponse();

            try
            {
                if (isConnected)
                {
                    zkem.Disconnect();
                    isConnected = false;
                    // currentIP is emptied but currentPort keeps its last value, so a later status
                    // shows an empty IP with the old port.
                    currentIP = "";
                }

                response.Success = true;
                response.Result = 0;
                response.Message = "Desconectado correctamente";
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Result = -1;
                response.Message = "Error al desconectar: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Verificar estado de conexión
        /// </summary>
        public Models.StatusResponse GetStatus()
        {
            // Built from the stored fields alone. No SDK call is made, so the device itself is not
            // queried.
            return new Models.StatusResponse
            {
                Success = true,
                Result = 0,
                IsConnected = isConnected,
                IP = currentIP,
                Port = currentPort,
                Message = isConnected ? "Conectado" : "Desconectado"
            };
        }

        /// <summary>
        /// Reads serial number, firmware version and product code. If any of the three SDK calls
        /// throws, no field is assigned and an empty DeviceInfo is returned, because the catch
        /// swallows the exception.
        /// </summary>
        private Models.DeviceInfo GetDeviceInfo()
        {
            var info = new Models.DeviceInfo();

            try
            {
                string serialNumber = "";
                string firmwareVersion = "";
                string productCode = "";

                zkem.GetSerialNumber(machineNumber, out serialNumber);
                // The firmware call takes its string by ref while the other two use out.
                zkem.GetFirmwareVersion(machineNumber, ref firmwareVersion);
                zkem.GetProductCode(machineNumber, out productCode);

                info.SerialNumber = serialNumber;
                info.FirmwareVersion = firmwareVersion;
                info.ProductCode = productCode;
                info.IPAddress = currentIP;
                info.Port = currentPort;
            }
            catch { }

            return info;
        }

        /// <summary>
        /// Obtener lista de usuarios
        /// </summary>
        public Models.UsersResponse GetUsers()
        {
            // Success starts false and the list starts empty, so every early return and failure
            // branch still serializes a users array.
            var response = new Models.UsersResponse();
            response.Success = false;
            response.Users = new List<Models.UserInfo>();

            if (!isConnected)
            {
                response.Message = "No hay conexión con el dispositivo";
                response.Result = -1;
                return response;
            }

            try
            {
                // Leer información de usuarios
                if (zkem.ReadAllUserID(machineNumber))
                {
                    string enrollNumber = "";
                    string name = "";
                    string password = "";
                    int privilege = 0;
                    bool enabled = false;

                    // ReadAllUserID has loaded the user table into the SDK. Each
                    // SSR_GetAllUserInfo call yields the next user until it returns false. The
                    // password is read but not copied into UserInfo.
                    while (zkem.SSR_GetAllUserInfo(machineNumber, out enrollNumber, out name, out password, out privilege, out enabled))
                    {
                        response.Users.Add(new Models.UserInfo
                        {
                            EnrollNumber = enrollNumber,
                            Name = name,
                            Privilege = privilege,
                            Enabled = enabled
                        });
                    }

                    response.Success = true;
                    response.Result = 0;
                    // Zero users still counts as success, giving "Se encontraron 0 usuarios".
                    response.Message = string.Format("Se encontraron {0} usuarios", response.Users.Count);
                }
                else
                {
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Message = string.Format("Error al leer usuarios. Código: {0}", error);
                    response.Result = error;
                }
            }
            catch (Exception ex)
            {
                response.Message = "Error: " + ex.Message;
                response.Result = -1;
            }

            return response;
        }

        /// <summary>
        /// Obtener información de huellas
        /// </summary>
        public Models.FingerprintsResponse GetFingerprints(string enrollNumber = null)
        {
            // Walks the user table the same way as GetUsers. For each user that passes the filter,
            // it asks for templates in finger slots 0 to 9.
            var response = new Models.FingerprintsResponse();
            response.Success = false;
            response.Fingerprints = new List<Models.FingerprintInfo>();

            if (!isConnected)
            {
                response.Message = "No hay conexión con el dispositivo";
                response.Result = -1;
                return response;
            }

            try
            {
                if (zkem.ReadAllUserID(machineNumber))
                {
                    string uid = "";
                    string name = "";
                    string password = "";
                    int privilege = 0;
                    bool enabled = false;

                    while (zkem.SSR_GetAllUserInfo(machineNumber, out uid, out name, out password, out privilege, out enabled))
                    {
                        // Null returns every user's templates. Otherwise the enroll number must
                        // match exactly as a string, so "12" does not match "012".
                        if (enrollNumber == null || uid == enrollNumber)
                        {
                            // Leer 10 dedos posibles
                            for (int i = 0; i < 10; i++)
                            {
                                string tmpData = "";
                                int tmpLength = 0;
                                int flag = 0;

                                // Only slots for which the SDK returns true produce an entry. For
                                // example, a user with templates in slots 0 and 6 yields two
                                // entries, and the other eight slots are skipped.
                                if (zkem.GetUserTmpExStr(machineNumber, uid, i, out flag, out tmpData, out tmpLength))
                                {
                                    response.Fingerprints.Add(new Models.FingerprintInfo
                                    {
                                        EnrollNumber = uid,
                                        Name = name,
                                        FingerIndex = i,
                                        TemplateData = tmpData,
                                        TemplateLength = tmpLength,
                                        Flag = flag
                                    });
                                }
                            }
                        }
                    }

                    // An enroll number that matches no user still gives success with zero
                    // fingerprints rather than an error.
                    response.Success = true;
                    response.Result = 0;
                    response.Message = string.Format("Se encontraron {0} huellas", response.Fingerprints.Count);
                }
                else
                {
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Message = string.Format("Error al leer huellas. Código: {0}", error);
                    response.Result = error;
                }
            }
            catch (Exception ex)
            {
                response.Message = "Error: " + ex.Message;
                response.Result = -1;
            }

            return response;
        }

        /// <summary>
        /// Obtener registros de asistencia
        /// </summary>
        public Models.AttendanceResponse GetAttendance(string startDate = null, string endDate = null)
        {
            // ReadGeneralLogData is called without the bounds; the date filter runs inside the
            // loop below on each record.
            var response = new Models.AttendanceResponse();
            response.Success = false;
            response.Records = new List<Models.AttendanceRecord>();

            if (!isConnected)
            {
                response.Message = "No hay conexión con el dispositivo";
                response.Result = -1;
                return response;
            }

            try
            {
                // Leer registros de asistencia
                if (zkem.ReadGeneralLogData(machineNumber))
                {
                    string enrollNumber = "";
                    int verifyMode = 0;
                    int inOutMode = 0;
                    int year = 0;
                    int month = 0;
                    int day = 0;
                    int hour = 0;
                    int minute = 0;
                    int second = 0;
                    int workCode = 0;

                    // Each call fills the out values with the next record until it returns false;
                    // workCode is passed by ref.
                    while (zkem.SSR_GetGeneralLogData(machineNumber,
                        out enrollNumber, out verifyMode, out inOutMode,
                        out year, out month, out day,
                        out hour, out minute, out second, ref workCode))
                    {
                        // A record with an impossible date is skipped, so the rest of the read
                        // still comes through.
                        DateTime dt;
                        try
                        {
                            dt = new DateTime(year, month, day, hour, minute, second);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            continue;
                        }
                        // The yyyy-MM-dd form makes text order follow date order, so the bounds
                        // are compared as strings and should use the same form.
                        string dateStr = dt.ToString("yyyy-MM-dd");

                        // Filtrar por fecha si se especificó
                        if (startDate != null && string.Compare(dateStr, startDate) < 0)
                            continue;
                        // Both bounds are inclusive: a record whose Date equals endDate compares
                        // as 0 and is kept. A bound with a time part such as "yyyy-MM-dd 23:59"
                        // sorts after the bare date of that day. That day's records therefore pass
                        // it as an end bound but fail it as a start bound.
                        if (endDate != null && string.Compare(dateStr, endDate) > 0)
                            continue;

                        // All three time strings come from the same DateTime value, so they always
                        // agree.
                        response.Records.Add(new Models.AttendanceRecord
                        {
                            EnrollNumber = enrollNumber,
                            VerifyMode = verifyMode,
                            InOutMode = inOutMode,
                            DateTime = dt.ToString("yyyy-MM-dd HH:mm:ss"),
                            Date = dateStr,
                            Time = dt.ToString("HH:mm:ss"),
                            WorkCode = workCode
                        });
                    }

                    response.Success = true;
                    response.Result = 0;
                    response.Message = string.Format("Se encontraron {0} registros", response.Records.Count);
                }
                else
                {
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Message = string.Format("Error al leer asistencia. Código: {0}", error);
                    response.Result = error;
                }
            }
            catch (Exception ex)
            {
                response.Message = "Error: " + ex.Message;
                response.Result = -1;
            }

            return response;
        }

        /// <summary>
        /// Registrar usuario
        /// </summary>
        public Models.BaseResponse SetUser(string enrollNumber, string name, string password = "", int privilege = 0)
        {
            // Creates or overwrites the user record for enrollNumber with enabled passed as true.
            // Unlike SetFingerprint, the name is passed through without cutting it to 24
            // characters.
            if (!isConnected)
                return new Models.BaseResponse { Success = false, Result = -1, Message = "No hay conexión con el dispositivo" };

            var response = new Models.BaseResponse();

            try
            {
                if (zkem.SSR_SetUserInfo(machineNumber, enrollNumber, name, password, privilege, true))
                {
                    response.Success = true;
                    response.Result = 0;
                    response.Message = "Usuario agregado/actualizado correctamente";
                }
                else
                {
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Success = false;
                    response.Result = error;
                    response.Message = string.Format("Error al agregar usuario. Código: {0}", error);
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Result = -1;
                response.Message = "Error: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Registrar huella digital
        /// </summary>
        public Models.BaseResponse SetFingerprint(string enrollNumber, int fingerIndex, string templateData, string userName = null, int flag = 1)
        {
            // Creates the user first when SSR_GetUserInfo doesn't find it, then writes the
            // template; an existing user's name, password and privilege are left untouched. flag
            // is the value CommandHandler reads as typeUser, default 1.
            if (!isConnected)
                return new Models.BaseResponse { Success = false, Result = -1, Message = "No hay conexión con el dispositivo" };

            var response = new Models.BaseResponse();

            try
            {
                // Verificar si el usuario existe, si no, crearlo
                string nameOut = "";
                string passOut = "";
                int privOut = 0;
                bool enabledOut = false;

                bool userExists = zkem.SSR_GetUserInfo(machineNumber, enrollNumber, out nameOut, out passOut, out privOut, out enabledOut);

                if (!userExists)
                {
                    // Crear usuario con nombre genérico si no se proporciona
                    string nameToUse = !string.IsNullOrEmpty(userName) ? userName : ("Emp_" + enrollNumber);
                    // ZKTeco tiene límite de 24 caracteres para nombre
                    if (nameToUse.Length > 24)
                        nameToUse = nameToUse.Substring(0, 24);

                    // The new user gets an empty password, privilege 0 and enabled true. If
                    // creation fails, the method returns before attempting the template write.
                    if (!zkem.SSR_SetUserInfo(machineNumber, enrollNumber, nameToUse, "", 0, true))
                    {
                        int error = 0;
                        zkem.GetLastError(ref error);
                        response.Success = false;
                        response.Result = error;
                        response.Message = string.Format("Error al crear usuario {0}. Código: {1}", enrollNumber, error);
                        return response;
                    }
                }

                // Registrar huella digital
                if (zkem.SetUserTmpExStr(machineNumber, enrollNumber, fingerIndex, flag, templateData))
                {
                    response.Success = true;
                    response.Result = 0;
                    response.Message = "Huella registrada correctamente para empleado " + enrollNumber;
                }
                else
                {
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Success = false;
                    response.Result = error;
                    response.Message = string.Format("Error al registrar huella. Código: {0}", error);
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Result = -1;
                response.Message = "Error: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Eliminar usuario
        /// </summary>
        public Models.BaseResponse DeleteUser(string enrollNumber)
        {
            // Like the other write methods, returns result -1 without any SDK call when no
            // connection is recorded.
            if (!isConnected)
                return new Models.BaseResponse { Success = false, Result = -1, Message = "No hay conexión con el dispositivo" };

            var response = new Models.BaseResponse();

            try
            {
                if (zkem.SSR_DeleteEnrollData(machineNumber, enrollNumber, 12))
                {
                    response.Success = true;
                    response.Result = 0;
                    response.Message = "Usuario eliminado correctamente";
                }
                else
                {
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Success = false;
                    response.Result = error;
                    response.Message = string.Format("Error al eliminar usuario. Código: {0}", error);
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Result = -1;
                response.Message = "Error: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Limpiar registros de asistencia
        /// </summary>
        public Models.BaseResponse ClearAttendance()
        {
            if (!isConnected)
                return new Models.BaseResponse { Success = false, Result = -1, Message = "No hay conexión con el dispositivo" };

            var response = new Models.BaseResponse();

            try
            {
                // Acts on the whole log; there is no date range here, unlike the filter in
                // GetAttendance.
                if (zkem.ClearGLog(machineNumber))
                {
                    response.Success = true;
                    response.Result = 0;
                    response.Message = "Registros de asistencia eliminados correctamente";
                }
                else
                {
                    int error = 0;
                    zkem.GetLastError(ref error);
                    response.Success = false;
                    response.Result = error;
                    response.Message = string.Format("Error al limpiar registros. Código: {0}", error);
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Result = -1;
                response.Message = "Error: " + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Reiniciar dispositivo
        /// </summary>
        public Models.BaseResponse RestartDevice()
        {
            if (!isConnected)
                return new Models.BaseResponse { Success = false, Result = -1, Message = "No hay conexión con el dispositivo" };

            var response = new Models.BaseResponse();

            try
            {
                // The call's return value isn't read, so success is reported whenever it returns
                // without throwing.
                zkem.RestartDevice(machineNumber);
                // Clearing isConnected makes every data method refuse until Connect runs again.
                // currentIP is kept, but the repeat-connect check also needs isConnected, so
                // connecting to the same address runs a full Connect_Net.
                isConnected = false;

                response.Success = true;
                response.Result = 0;
                response.Message = "Dispositivo reiniciado";
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Result = -1;
                response.Message = "Error: " + ex.Message;
            }

            return response;
        }
    }
}
