/*
 * Runs a hidden Windows Forms window that hosts a local HTTP server on port 8585 and, per request,
 * opens fingerprint enrollment or verification windows and replies with JSON. A listener thread
 * accepts each connection and hands it to the thread pool. There ProcessRequest checks the Origin
 * header, routes by path and method, and writes one JSON body. User enrollment is shown on the
 * hidden form's UI thread through Invoke and answered at once. The candidate and verification
 * routes each run a modal window on a new STA thread and block on a ManualResetEvent until a
 * result, a close or a timeout. Stored templates arrive as text from HTTP APIs, are picked out by
 * string search and regular expressions, then base64-decoded and deserialized into DPFP Template
 * objects.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.IO;
using System.Collections.Generic;
using DPFP;
using DPFP.Capture;
using DPFP.Processing;
using DPFP.Verification;

namespace DigitalPersonaServiceDirect
{
    public class FingerprintService : Form
    {
        /// <summary>
        /// Shared by StartHttpServer and the accept thread; GetContext on it blocks until the next
        /// request arrives.
        /// </summary>
        private static HttpListener listener;
        private static Thread listenerThread;
        /// <summary>
        /// Checked together with IsListening on each pass of the accept loop; the loop ends as soon
        /// as either is false.
        /// </summary>
        private static bool isRunning = true;
        /// <summary>
        /// The hidden form whose UI thread /enroll marshals onto; it is set in the constructor, so
        /// it refers to the most recently constructed instance.
        /// </summary>
        private static FingerprintService serviceInstance;

        public FingerprintService()
        {
            InitializeComponent();
            serviceInstance = this;
            
            // MANTENER EL FORMULARIO OCULTO AL USUARIO
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            // Hidden and kept off the taskbar, the form only provides a UI thread and handle; the
            // windows opened per request are what the user sees.
            this.Visible = false;
            
            // FORZAR CREACION DEL HANDLE PARA INVOKE
            _ = this.Handle;
        }

        /// <summary>
        /// Sets only window metadata; no controls are added because the form stays hidden.
        /// </summary>
        private void InitializeComponent()
        {
            // NO AGREGAR NINGUN CONTROL VISUAL
            this.SuspendLayout();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = "FingerprintService";
            this.Text = "DigitalPersona Service Direct";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Runs when Application.Run first loads this form, so the HTTP server starts only once the
        /// UI thread's message loop exists to process the Invoke calls made by /enroll.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            
            Console.WriteLine("=== DigitalPersona Service Direct v1.0 ===");
            Console.WriteLine("[INFO] Servicio con ventana de enrollment directa");
            
            StartHttpServer();
            Console.WriteLine("[INFO] Servicio listo - http://localhost:8585");
        }

        /// <summary>
        /// Registers the fixed loopback prefix on port 8585 and starts the accept thread; if the
        /// prefix cannot be registered, the exception is only logged and the form keeps running
        /// with no server.
        /// </summary>
        private static void StartHttpServer()
        {
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add("http://localhost:8585/");
                listener.Start();

                // Accepting on a separate thread keeps the blocking GetContext off the UI thread.
                listenerThread = new Thread(HandleRequests);
                listenerThread.Start();

                Console.WriteLine("[INFO] Servidor HTTP activo en http://localhost:8585");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error iniciando servidor: {ex.Message}");
            }
        }

        /// <summary>
        /// GetContext blocks until a request arrives, and the context is queued to the thread pool
        /// at once, so a verification that waits up to 30 or 60 seconds does not hold up accepting
        /// other requests. Any exception, including the one GetContext raises when the listener
        /// stops, is swallowed and the loop re-checks its condition.
        /// </summary>
        private static void HandleRequests()
        {
            while (listener.IsListening && isRunning)
            {
                try
                {
                    var context = listener.GetContext();
                    // The lambda captures this iteration's context local, so each work item
                    // handles its own request.
                    ThreadPool.QueueUserWorkItem((o) => ProcessRequest(context));
                }
                catch { }
            }
        }

        /// <summary>
        /// Handles one request on a pool thread: it sets CORS and JSON headers, picks one branch by
        /// Origin, method and path to fill responseString and maybe a status code, then writes the
        /// body in a separate step so a branch that throws still gets an answer. Uncaught errors,
        /// including the ArgumentException from ExtractUserId or ExtractCandidatoId, become status
        /// 500 with the message in an error field.
        /// </summary>
        private static void ProcessRequest(HttpListenerContext context)
        {
            string responseString = "";
            
            try
            {
                // Configurar CORS: solo para la aplicacion web (el origen de la API) o paginas de este equipo
                string origin = context.Request.Headers["Origin"];
                // Allow-Origin echoes the caller's origin only when it passes IsAllowedOrigin; the
                // method and header lists are sent on every response, rejected and 404 ones
                // included.
                if (origin != null && IsAllowedOrigin(origin))
                {
                    context.Response.Headers.Add("Access-Control-Allow-Origin", origin);
                }
                context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
                context.Response.ContentType = "application/json";

                string path = context.Request.Url.LocalPath;
                
                // A request with no Origin header, as from a non-browser client, skips this check;
                // a present but rejected origin gets 403 before any route, OPTIONS included, is
                // considered.
                if (origin != null && !IsAllowedOrigin(origin))
                {
                    context.Response.StatusCode = 403;
                    responseString = "{\"error\":\"Origin not allowed\"}";
                }
                else if (context.Request.HttpMethod == "OPTIONS")
                {
                    // Preflight gets 200 with an empty body; the write step then sets length 0 and
                    // skips the write.
                    context.Response.StatusCode = 200;
                    responseString = "";
                }
                else if (path == "/status")
                {
                    // A constant reply that touches no device or SDK object.
                    responseString = "{\"status\":\"ready\",\"device\":\"connected\",\"version\":\"direct-enrollment\"}";
                }
                else if (path == "/" || path == "")
                {
                    responseString = "{\"success\":true,\"message\":\"Service running\",\"version\":\"direct-enrollment\"}";
                }
                else if (path == "/enroll" && context.Request.HttpMethod == "POST")
                {
                    // Only POST reaches this branch; any other method on /enroll falls through to
                    // 404.
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        // Throws when neither id key yields an integer; the outer catch turns that
                        // into a 500, so no window opens.
                        int userId = ExtractUserId(body);
                        // Optional: null when the body has no quoted dedo value, in which case it
                        // is left out of the log line and passed to the form as null.
                        string dedo = ExtractStringField(body, "dedo");

                        Console.WriteLine($"[ENROLL] Abriendo ventana de enrollment para usuario: {userId}" +
                            (dedo != null ? $" dedo: {dedo}" : ""));

                        // Invoke runs the window creation on the hidden form's UI thread, whose
                        // message loop the modeless form needs, and blocks this pool thread until
                        // that code finishes; the HTTP reply does not wait for any capture.
                        serviceInstance.Invoke(new MethodInvoker(() =>
                        {
                            var enrollmentForm = new EnrollmentForm(userId, dedo);
                            enrollmentForm.WindowState = FormWindowState.Normal;
                            enrollmentForm.StartPosition = FormStartPosition.CenterScreen;
                            // This handler only logs; the reply for the request does not depend on
                            // it.
                            enrollmentForm.OnTemplate += template =>
                            {
                                if (template != null)
                                {
                                    Console.WriteLine($"[SUCCESS] Template capturado para usuario: {userId}");
                                }
                            };
                            enrollmentForm.Shown += (sender, e) =>
                            {
                                WindowHelper.ForceWindowToFront(enrollmentForm);
                            };
                            enrollmentForm.Show();
                            
                            // Forzar ventana al frente inmediatamente
                            WindowHelper.ForceWindowToFront(enrollmentForm);
                        }));

                        // Sent once the window is shown, whether or not a template is captured
                        // later.
                        responseString = "{\"success\":true,\"message\":\"Enrollment window opened\"}";
                    }
                }
                else if (path == "/verify" && context.Request.HttpMethod == "POST")
                {
                    Console.WriteLine("[VERIFY] Abriendo ventana oficial de verificación1");

                    try
                    {
                        // ABRIR VENTANA OFICIAL DE VERIFICACIÓN CON DPFP
                        bool verificationSuccess = false;
                        // Written by handlers on the dialog's thread and read here after the wait;
                        // false and -1 remain when nothing was reported.
                        int verifiedUserId = -1;
                        bool verificationCompleted = false;

                        // Signaled by whichever of the result event or a close without result
                        // comes first; it is never reset, so later signals change nothing.
                        var resetEvent = new ManualResetEvent(false);
                        VerificationForm verificationForm = null;
                        
                        // The dialog gets its own thread, whose message loop ShowDialog runs,
                        // because this pool thread must block on the event while the window stays
                        // responsive.
                        Thread t = new Thread(() =>
                        {
                            // USAR LA VENTANA OFICIAL DE VERIFICACIÓN CON DPFP
                            verificationForm = new VerificationForm();
                            verificationForm.TopMost = true;
                            verificationForm.WindowState = FormWindowState.Normal;
                            verificationForm.StartPosition = FormStartPosition.CenterScreen;
                            
                            verificationForm.OnVerificationResult += (success, userId) =>
                            {
                                verificationSuccess = success;
                                verifiedUserId = userId;
                                verificationCompleted = true;
                                resetEvent.Set();
                                Console.WriteLine($"[VERIFY] Resultado recibido - Success: {success}, UserId: {userId}");
                            };

                            verificationForm.FormClosed += (sender, e) =>
                            {
                                // The flag set by the result handler keeps a close after a result
                                // from logging a missing result; a close with no result still
                                // wakes the waiting thread.
                                if (!verificationCompleted)
                                {
                                    verificationCompleted = true;
                                    resetEvent.Set();
                                    Console.WriteLine("[VERIFY] Ventana cerrada sin resultado");
                                }
                            };

                            verificationForm.Shown += (sender, e) =>
                            {
                                WindowHelper.ForceWindowToFront(verificationForm);
                            };

                            verificationForm.ShowDialog();
                        });
                        
                        // Windows Forms dialogs need a single-threaded apartment, and it must be
                        // set before Start.
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();
                        
                        // Esperar máximo 30 segundos
                        Console.WriteLine("[INFO] Esperando resultado de verificación (máximo 30 segundos)...");
                        // True when signaled within 30000 ms, false on timeout.
                        bool completed = resetEvent.WaitOne(30000);
                        
                        // Three outcomes: a signaled success with a positive id passes; any other
                        // signal, such as the user closing the window, gives the not-recognized
                        // reply; no signal within 30 s closes the window and reports a timeout. A
                        // success reported with id 0 or below counts as a failure.
                        if (completed && verificationSuccess && verifiedUserId > 0)
                        {
                            Console.WriteLine($"[SUCCESS] Huella verificada para usuario: {verifiedUserId}");
                            
                            // ACTUALIZAR FECHA DE ÚLTIMA AUTENTICACIÓN
                            UpdateLastAuth(verifiedUserId);
                            
                            // UpdateLastAuth logs its own errors, so this success reply is sent
                            // even when the update did not go through.
                            responseString = $"{{\"success\":true,\"userId\":{verifiedUserId},\"message\":\"Verification successful\"}}";
                        }
                        else if (completed && verificationCompleted)
                        {
                            Console.WriteLine("[INFO] Verificación completada sin éxito");
                            responseString = "{\"success\":false,\"message\":\"Fingerprint not recognized or verification cancelled\"}";
                        }
                        else
                        {
                            Console.WriteLine("[TIMEOUT] Timeout en verificación - cerrando ventana");
                            // CloseWindow posts Close to the dialog's own thread; closing ends
                            // ShowDialog, which lets that thread finish.
                            CloseWindow(verificationForm);
                            responseString = "{\"success\":false,\"message\":\"Verification timeout - please try again\"}";
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ERROR] Error en verificación: {ex.Message}");
                        // Backslashes are escaped before quotes: a message a"b becomes a\"b, while
                        // the reverse order would double the newly added backslash into a\\"b and
                        // end the JSON string early.
                        responseString = $"{{\"success\":false,\"message\":\"Verification error: {ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";
                    }
                }
                else if (path == "/enroll-candidato" && context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        // Throws when the body lacks an integer candidatoId, giving a 500 before
                        // any window or wait.
                        int candidatoId = ExtractCandidatoId(body);

                        Console.WriteLine($"[ENROLL-CANDIDATO] Enrollment sincrono para candidato: {candidatoId}");

                        string capturedTemplate = null;
                        bool enrollmentDone = false;
                        // Same handshake as /verify with a 60 s limit: the template handler or a
                        // close without a template signals once.
                        var enrollEvent = new ManualResetEvent(false);
                        EnrollmentReturnForm enrollForm = null;

                        Thread t = new Thread(() =>
                        {
                            enrollForm = new EnrollmentReturnForm();
                            enrollForm.TopMost = true;
                            enrollForm.WindowState = FormWindowState.Normal;
                            enrollForm.StartPosition = FormStartPosition.CenterScreen;

                            // The template is stored before signaling, so it is in place when the
                            // wait ends.
                            enrollForm.OnTemplateReady += (base64Template) =>
                            {
                                capturedTemplate = base64Template;
                                enrollmentDone = true;
                                enrollEvent.Set();
                                Console.WriteLine($"[ENROLL-CANDIDATO] Template capturado para candidato: {candidatoId}");
                            };

                            enrollForm.FormClosed += (sender, e) =>
                            {
                                if (!enrollmentDone)
                                {
                                    enrollmentDone = true;
                                    enrollEvent.Set();
                                    Console.WriteLine($"[ENROLL-CANDIDATO] Ventana cerrada sin template");
                                }
                            };

                            enrollForm.Shown += (sender, e) =>
                            {
                                WindowHelper.ForceWindowToFront(enrollForm);
                            };

                            enrollForm.ShowDialog();
                        });

                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();

                        Console.WriteLine($"[ENROLL-CANDIDATO] Esperando captura de huella (max 60s)...");
                        bool completed = enrollEvent.WaitOne(60000);

                        // A close without a template signals with capturedTemplate still null, so
                        // it takes the failure branch without closing anything; only a timeout
                        // closes a window that is still open.
                        if (completed && !string.IsNullOrEmpty(capturedTemplate))
                        {
                            // The reply carries the template text from the form and the id parsed
                            // from the request.
                            responseString = $"{{\"success\":true,\"template\":\"{capturedTemplate}\",\"candidatoId\":{candidatoId}}}";
                        }
                        else
                        {
                            if (!completed)
                            {
                                CloseWindow(enrollForm);
                            }
                            responseString = "{\"success\":false,\"message\":\"Enrollment cancelled or timeout\"}";
                        }
                    }
                }
                else if (path == "/verify-candidato" && context.Request.HttpMethod == "POST")
                {
                    Console.WriteLine($"[VERIFY-CANDIDATO] Verificacion contra candidatos...");

                    try
                    {
                        bool verificationSuccess = false;
                        int verifiedCandidatoId = -1;
                        string verifiedNombre = "";
                        bool verificationCompleted = false;

                        var resetEvent = new ManualResetEvent(false);
                        CandidatoVerificationForm verForm = null;

                        // Loaded on the pool thread before any window opens; a failed fetch or
                        // parse yields an empty dictionary and so the no-candidates reply.
                        var candidatoTemplates = LoadCandidatoTemplates();

                        if (candidatoTemplates.Count == 0)
                        {
                            responseString = "{\"success\":false,\"message\":\"No hay candidatos con huella registrada\"}";
                        }
                        else
                        {
                            Thread t = new Thread(() =>
                            {
                                // The form receives the whole id to name-and-template map and
                                // reports back the matched id and name.
                                verForm = new CandidatoVerificationForm(candidatoTemplates);
                                verForm.TopMost = true;
                                verForm.WindowState = FormWindowState.Normal;
                                verForm.StartPosition = FormStartPosition.CenterScreen;

                                verForm.OnVerificationResult += (success, candidatoId, nombre) =>
                                {
                                    verificationSuccess = success;
                                    verifiedCandidatoId = candidatoId;
                                    verifiedNombre = nombre;
                                    verificationCompleted = true;
                                    resetEvent.Set();
                                };

                                verForm.FormClosed += (sender, e) =>
                                {
                                    if (!verificationCompleted)
                                    {
                                        verificationCompleted = true;
                                        resetEvent.Set();
                                    }
                                };

                                verForm.Shown += (sender, e) =>
                                {
                                    WindowHelper.ForceWindowToFront(verForm);
                                };

                                verForm.ShowDialog();
                            });

                            t.SetApartmentState(ApartmentState.STA);
                            t.Start();

                            bool completed = resetEvent.WaitOne(30000);

                            // Same success rule as /verify, but a close, a failed match and a
                            // timeout share one failure message, and no last-authentication update
                            // is sent.
                            if (completed && verificationSuccess && verifiedCandidatoId > 0)
                            {
                                responseString = $"{{\"success\":true,\"candidatoId\":{verifiedCandidatoId},\"nombre\":\"{verifiedNombre.Replace("\"", "\\\"")}\",\"message\":\"Candidato verificado por huella\"}}";
                            }
                            else
                            {
                                if (!completed)
                                {
                                    CloseWindow(verForm);
                                }
                                responseString = "{\"success\":false,\"message\":\"Huella no reconocida o verificacion cancelada\"}";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        responseString = $"{{\"success\":false,\"message\":\"Error: {ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";
                    }
                }
                else
                {
                    // Any other path, or a known POST path called with another method, ends here.
                    context.Response.StatusCode = 404;
                    responseString = "{\"error\":\"Not found\"}";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error en request: {ex.Message}");
                responseString = $"{{\"error\":\"{ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"}}";
                context.Response.StatusCode = 500;
            }
            
            try
            {
                // ContentLength64 must be set before the first write; an empty body, as for
                // OPTIONS, sends length 0 and skips the write.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                context.Response.ContentLength64 = buffer.Length;
                
                if (buffer.Length > 0)
                {
                    context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                }
                
                // Closing the output stream completes the response to the client.
                context.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                // When writing fails, for example after the client disconnected, closing the
                // response is still attempted, and a failure there is ignored.
                Console.WriteLine($"[ERROR] Error al enviar respuesta: {ex.Message}");
                try 
                { 
                    context.Response.Close(); 
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the integer after the first "candidatoId": key by plain text search, with no JSON
        /// parser. The value ends at the next comma or closing brace, or at the end of the text,
        /// and quotes are stripped, so 42 and "42" both work: for {"candidatoId": 42} the slice is
        /// " 42", trimmed to 42. A missing key or a value int.Parse rejects ends in
        /// ArgumentException.
        /// </summary>
        private static int ExtractCandidatoId(string json)
        {
            try
            {
                int idIndex = json.IndexOf("\"candidatoId\":");
                if (idIndex != -1)
                {
                    int colonIndex = json.IndexOf(":", idIndex);
                    int startIndex = colonIndex + 1;
                    int endIndex = json.IndexOfAny(new char[] { ',', '}' }, startIndex);
                    if (endIndex == -1) endIndex = json.Length;
                    string idStr = json.Substring(startIndex, endIndex - startIndex).Trim().Replace("\"", "");
                    return int.Parse(idStr);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error extrayendo candidatoId: {ex.Message}");
            }
            // Sin un candidatoId valido no se abre ninguna ventana
            throw new ArgumentException("Missing or invalid candidatoId");
        }

        /// <summary>
        /// Fetches candidates with stored fingerprints from a fixed local API with a blocking GET,
        /// picks fields out of each object in the data array by regex, and turns each base64
        /// template into a Template keyed by candidate id along with the full name. Request or
        /// outer-level errors are logged, and whatever was loaded so far is returned, possibly
        /// nothing.
        /// </summary>
        private static Dictionary<int, KeyValuePair<string, Template>> LoadCandidatoTemplates()
        {
            var result = new Dictionary<int, KeyValuePair<string, Template>>();

            try
            {
                Console.WriteLine("[CANDIDATOS] Cargando templates de candidatos...");

                using (var client = new System.Net.Http.HttpClient())
                {
                    // .Result blocks this pool thread until the response arrives; a non-success
                    // status leaves the dictionary empty.
                    var response = client.GetAsync("http://localhost/ApiNUevosCandidatos/api/candidatos/con-huella").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        string responseJson = response.Content.ReadAsStringAsync().Result;
                        Console.WriteLine($"[CANDIDATOS] Respuesta recibida, parseando...");

                        int dataStart = responseJson.IndexOf("\"data\":");
                        if (dataStart > -1)
                        {
                            int arrayStart = responseJson.IndexOf("[", dataStart);
                            // The slice runs from the first [ after the data key to the last ]
                            // anywhere in the response.
                            int arrayEnd = responseJson.LastIndexOf("]");
                            if (arrayStart > -1 && arrayEnd > arrayStart)
                            {
                                string itemsStr = responseJson.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                                // Splitting on the exact text },{ yields one item per object only
                                // when objects are flat and written with no whitespace between
                                // them; every brace is then removed, leaving each item as a flat
                                // run of key-value pairs.
                                string[] items = itemsStr.Split(new string[] { "},{" }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (string item in items)
                                {
                                    string cleanItem = item.Replace("{", "").Replace("}", "");

                                    // The id may be quoted or bare; the name parts and the
                                    // template must be quoted, non-empty strings.
                                    var matchId = System.Text.RegularExpressions.Regex.Match(cleanItem, "\"id\":\"?([^,\"]+)\"?");
                                    var matchNombre = System.Text.RegularExpressions.Regex.Match(cleanItem, "\"nombre\":\"([^\"]+)\"");
                                    var matchApellidos = System.Text.RegularExpressions.Regex.Match(cleanItem, "\"apellidos\":\"([^\"]+)\"");
                                    var matchTemplate = System.Text.RegularExpressions.Regex.Match(cleanItem, "\"fingerprint_template\":\"([^\"]+)\"");

                                    if (matchId.Success && matchTemplate.Success)
                                    {
                                        // int.Parse is outside the per-template try, so a
                                        // non-numeric id ends the whole loop through the outer
                                        // catch.
                                        int candId = int.Parse(matchId.Groups[1].Value);
                                        // A candidate with neither name part ends up with an empty
                                        // name after Trim; one with only nombre keeps it without
                                        // the trailing space.
                                        string nombreCompleto = (matchNombre.Success ? matchNombre.Groups[1].Value : "") + " " + (matchApellidos.Success ? matchApellidos.Groups[1].Value : "");
                                        // Undoes the JSON escaping of forward slashes, which
                                        // base64 text can contain.
                                        string templateB64 = matchTemplate.Groups[1].Value.Replace("\\/", "/");

                                        try
                                        {
                                            byte[] templateBytes = Convert.FromBase64String(templateB64);
                                            var tmpl = new Template();
                                            using (var ms = new MemoryStream(templateBytes))
                                            {
                                                tmpl.DeSerialize(ms);
                                                // A repeated id replaces the earlier entry, so the
                                                // last one listed wins.
                                                result[candId] = new KeyValuePair<string, Template>(nombreCompleto.Trim(), tmpl);
                                                Console.WriteLine($"[CANDIDATOS] Template cargado para candidato {candId}: {nombreCompleto.Trim()}");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Bad base64, or a template DeSerialize rejects, skips
                                            // only this candidate.
                                            Console.WriteLine($"[ERROR] Error cargando template candidato {candId}: {ex.Message}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                Console.WriteLine($"[CANDIDATOS] Total templates cargados: {result.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error cargando templates de candidatos: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Same text scan as ExtractCandidatoId; when both keys are present userId is used, since
        /// idUsuario is searched only if userId is absent. A key written with a space before its
        /// colon is not found.
        /// </summary>
        private static int ExtractUserId(string json)
        {
            try
            {
                // ACEPTAR TANTO userId COMO idUsuario PARA COMPATIBILIDAD
                int idIndex = json.IndexOf("\"userId\":");
                if (idIndex == -1)
                {
                    idIndex = json.IndexOf("\"idUsuario\":");
                }
                
                if (idIndex != -1)
                {
                    int colonIndex = json.IndexOf(":", idIndex);
                    int startIndex = colonIndex + 1;
                    int endIndex = json.IndexOfAny(new char[] { ',', '}' }, startIndex);
                    if (endIndex == -1) endIndex = json.Length;
                    string idStr = json.Substring(startIndex, endIndex - startIndex).Trim().Replace("\"", "");
                    return int.Parse(idStr);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error extrayendo userId: {ex.Message}");
            }
            // Sin un userId valido no se abre ninguna ventana: no se enrola la huella de otra persona
            throw new ArgumentException("Missing or invalid userId");
        }

        /// <summary>
        /// Cierra, desde su propio hilo, una ventana cuyo tiempo de espera termino: no captura nada despues.
        /// </summary>
        private static void CloseWindow(Form form)
        {
            // A null form means the dialog thread had not created it yet, and a form without a
            // handle cannot take BeginInvoke; in both cases nothing is closed. BeginInvoke returns
            // without waiting, so the pool thread goes on to send its reply.
            if (form != null && form.IsHandleCreated)
            {
                form.BeginInvoke(new MethodInvoker(form.Close));
            }
        }

        /// <summary>
        /// Accepts an absolute origin whose host is loopback, on any port, or whose scheme, host
        /// and port, compared through GetLeftPart(Authority), equal those of Program.ApiUrl. An
        /// origin that is not an absolute URI fails; an ApiUrl that does not parse leaves only the
        /// loopback case.
        /// </summary>
        private static bool IsAllowedOrigin(string origin)
        {
            Uri uri, api;
            return Uri.TryCreate(origin, UriKind.Absolute, out uri)
                && (uri.IsLoopback || (Uri.TryCreate(Program.ApiUrl, UriKind.Absolute, out api)
                    && api.GetLeftPart(UriPartial.Authority) == uri.GetLeftPart(UriPartial.Authority)));
        }

        /// <summary>
        /// Returns the first quoted string value for the key; a missing key, a non-string value or
        /// an empty string gives null. The field name goes into the pattern unescaped, so it must
        /// contain no regex metacharacters.
        /// </summary>
        private static string ExtractStringField(string json, string fieldName)
        {
            try
            {
                var match = System.Text.RegularExpressions.Regex.Match(json, "\"" + fieldName + "\":\"([^\"]+)\"");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Captures one sample straight from the reader with no window and matches it against every
        /// template from LoadTemplatesFromDatabase, returning the first verified user id. It
        /// returns -1 when there are no templates, no sample arrives in 10 s, feedback is not Good,
        /// nothing matches or any exception occurs, which keeps failure apart from positive ids.
        /// </summary>
        private static int PerformSilentVerification()
        {
            try
            {
                Console.WriteLine("[VERIFY] Iniciando verificación silenciosa...");
                
                // Cargar todos los templates desde la base de datos
                var templates = LoadTemplatesFromDatabase();
                if (templates.Count == 0)
                {
                    Console.WriteLine("[ERROR] No se encontraron templates en la base de datos");
                    return -1;
                }
                
                Console.WriteLine($"[VERIFY] {templates.Count} templates cargados, iniciando captura silenciosa...");
                
                // Capturar huella silenciosamente en el mismo proceso
                var capture = new Capture();
                Sample sample = null;
                // Set by the capture callback, so the wait below ends on the first sample.
                var captureEvent = new ManualResetEvent(false);
                
                // Usar handler directo para captura en vivo
                capture.EventHandler = new DirectCaptureHandler((capturedSample) => {
                    sample = capturedSample;
                    captureEvent.Set();
                });
                
                capture.StartCapture();
                
                Console.WriteLine("[VERIFY] Lector activo - esperando huella (10 segundos)...");
                
                // Esperar hasta 10 segundos por captura
                bool success = captureEvent.WaitOne(10000);
                // Capture is stopped whether or not a sample arrived.
                capture.StopCapture();
                
                if (!success || sample == null)
                {
                    Console.WriteLine("[TIMEOUT] No se detectó huella en 10 segundos");
                    return -1;
                }
                
                Console.WriteLine("[VERIFY] Huella capturada, procesando...");
                
                // Procesar la huella capturada
                var extractor = new FeatureExtraction();
                CaptureFeedback feedback = CaptureFeedback.None;
                FeatureSet features = new FeatureSet();
                // Features are extracted for verification; feedback reports sample quality, and
                // only Good continues.
                extractor.CreateFeatureSet(sample, DataPurpose.Verification, ref feedback, ref features);
                
                if (feedback != CaptureFeedback.Good)
                {
                    Console.WriteLine($"[ERROR] Calidad de huella insuficiente: {feedback}");
                    return -1;
                }
                
                // Comparar contra todos los templates
                var verificator = new Verification();
                
                // Stops at the first template that verifies; if several users match, dictionary
                // enumeration order decides which id is returned.
                foreach (var kvp in templates)
                {
                    int userId = kvp.Key;
                    Template template = kvp.Value;
                    
                    Verification.Result result = new Verification.Result();
                    verificator.Verify(features, template, ref result);
                    
                    if (result.Verified)
                    {
                        Console.WriteLine($"[SUCCESS] ✓ Huella verificada para usuario ID: {userId}");
                        return userId;
                    }
                }
                
                Console.WriteLine("[FAILED] Huella no coincide con ningún usuario registrado");
                return -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error en verificación silenciosa: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Posts a JSON request with tipo getUsuariosConHuella to Program.ApiUrl, takes id and
        /// base64 pairs from the reply, and deserializes each into a Template keyed by user id. A
        /// user whose template fails to decode is logged and skipped; a failed request is logged
        /// and leaves the dictionary empty.
        /// </summary>
        internal static Dictionary<int, Template> LoadTemplatesFromDatabase()
        {
            var templates = new Dictionary<int, Template>();
            
            try
            {
                Console.WriteLine("[DB] Cargando templates desde base de datos...");
                
                using (var client = new WebClient())
                {
                    client.Headers["Content-Type"] = "application/json";
                    
                    // Consultar todos los usuarios con finger print data
                    string apiUrl = Program.ApiUrl;
                    string postData = "{\"tipo\":\"getUsuariosConHuella\"}";
                    
                    // UploadString blocks until the whole reply is read and throws on an HTTP
                    // error status, which the outer catch logs.
                    string response = client.UploadString(apiUrl, "POST", postData);
                    
                    // Parsear respuesta JSON y extraer templates
                    var usuarios = ParseUsuariosFromJson(response);
                    
                    foreach (var usuario in usuarios)
                    {
                        if (!string.IsNullOrEmpty(usuario.Value))
                        {
                            try
                            {
                                // Decodificar base64 y deserializar template
                                byte[] templateBytes = Convert.FromBase64String(usuario.Value);
                                
                                var template = new Template();
                                using (var ms = new MemoryStream(templateBytes))
                                {
                                    template.DeSerialize(ms);
                                    templates[usuario.Key] = template;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[ERROR] Error cargando template para usuario {usuario.Key}: {ex.Message}");
                            }
                        }
                    }
                }
                
                Console.WriteLine($"[DB] Templates cargados: {templates.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error cargando templates desde DB: {ex.Message}");
            }
            
            return templates;
        }

        /// <summary>
        /// Returns user id to base64 fingerprint pairs from the data array, with the same slicing
        /// and },{ splitting as LoadCandidatoTemplates. Here ids go through TryParse, so an item
        /// with a non-numeric idUsuario is skipped instead of ending the loop, and items without
        /// fingerprint_base64 are left out. A repeated id keeps the last value.
        /// </summary>
        private static Dictionary<int, string> ParseUsuariosFromJson(string json)
        {
            var usuarios = new Dictionary<int, string>();
            
            try
            {
                // Buscar sección "data" en JSON
                int dataStart = json.IndexOf("\"data\":");
                if (dataStart > -1)
                {
                    int arrayStart = json.IndexOf("[", dataStart);
                    int arrayEnd = json.LastIndexOf("]");
                    
                    if (arrayStart > -1 && arrayEnd > arrayStart)
                    {
                        string itemsStr = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                        
                        // Dividir por objetos
                        string[] items = itemsStr.Split(new string[] { "},{" }, StringSplitOptions.RemoveEmptyEntries);
                        
                        foreach (string item in items)
                        {
                            // Extraer idUsuario y fingerprint_base64
                            string cleanItem = item.Replace("{", "").Replace("}", "");
                            
                            int userId = 0;
                            string fingerprint = "";
                            
                            // Extraer idUsuario
                            var matchId = System.Text.RegularExpressions.Regex.Match(cleanItem, "\"idUsuario\":\"?([^,\"]+)\"?");
                            if (matchId.Success && int.TryParse(matchId.Groups[1].Value, out userId))
                            {
                                // Extraer fingerprint_base64
                                var matchFingerprint = System.Text.RegularExpressions.Regex.Match(cleanItem, "\"fingerprint_base64\":\"([^\"]+)\"");
                                if (matchFingerprint.Success)
                                {
                                    fingerprint = matchFingerprint.Groups[1].Value.Replace("\\/", "/");
                                    usuarios[userId] = fingerprint;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error parseando JSON: {ex.Message}");
            }
            
            return usuarios;
        }

        /// <summary>
        /// Delegates to PerformSilentVerification and returns its user id or -1.
        /// </summary>
        private static int PerformDirectVerification()
        {
            return PerformSilentVerification();
        }

        /// <summary>
        /// Reads templates from .fpt files in database/fingerprints, two directories above the
        /// executable's folder, using each file name as the user id: 15.fpt loads as user 15, while
        /// abc.fpt is skipped with no log. A missing directory returns an empty dictionary; a file
        /// that fails to open or deserialize is logged and skipped.
        /// </summary>
        private static Dictionary<int, Template> LoadAllUserTemplates()
        {
            var templates = new Dictionary<int, Template>();
            
            try
            {
                string fingerprintsPath = Path.Combine(Application.StartupPath, "..", "..", "database", "fingerprints");
                
                if (!Directory.Exists(fingerprintsPath))
                {
                    Console.WriteLine($"[ERROR] Directorio de templates no encontrado: {fingerprintsPath}");
                    return templates;
                }
                
                // Cargar todos los archivos .fpt en el directorio
                string[] templateFiles = Directory.GetFiles(fingerprintsPath, "*.fpt");
                
                Console.WriteLine($"[INFO] Encontrados {templateFiles.Length} archivos de templates");
                
                foreach (string file in templateFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileNameWithoutExtension(file);
                        int userId;
                        
                        if (int.TryParse(fileName, out userId))
                        {
                            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                            {
                                var template = new Template();
                                template.DeSerialize(fs);
                                templates[userId] = template;
                                Console.WriteLine($"[INFO] Template cargado para usuario {userId}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ERROR] Error cargando template {file}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error general cargando templates: {ex.Message}");
            }
            
            return templates;
        }

        /// <summary>
        /// Posts tipo updateLastAuth with the numeric id to Program.ApiUrl and logs the reply;
        /// errors are logged and not passed on, so the caller's result is unaffected.
        /// </summary>
        private static void UpdateLastAuth(int userId)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers["Content-Type"] = "application/json";
                    
                    string apiUrl = Program.ApiUrl;
                    string postData = string.Format("{{\"tipo\":\"updateLastAuth\",\"idUsuario\":{0}}}", userId);
                    
                    string response = client.UploadString(apiUrl, "POST", postData);
                    Console.WriteLine($"[AUTH] Last auth updated for user {userId}: {response}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Error updating last auth: {ex.Message}");
            }
        }
    }
}
