/*
 * Runs a local HTTP service on port 8586 that answers `/enroll`, `/verify` and `/status` with
 * JSON, keeping fingerprint templates in memory and in files under `database/fingerprints`.
 * Startup first probes a COM control to choose simple or GUI mode, then loads saved templates,
 * then starts the listener, and finally parks the STA main thread in a hidden form's message loop.
 * A background thread accepts connections and hands each one to the thread pool. All pool threads
 * share the `UserTemplates` dictionary and the `lastTicks` counter, and they only touch them under
 * a lock on the dictionary. Both enroll and verify paths, GUI or not, end in `HandleEnrollSimple`
 * or `HandleVerifySimple`, which sleep to imitate a capture.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Servicio robusto que maneja errores COM automáticamente
public class DigitalPersonaServiceRobust : Form
{
    private static readonly int PORT = 8586;
    private static HttpListener httpListener;
    // Se lee y escribe desde los hilos del pool que atienden las peticiones: siempre bajo lock
    private static Dictionary<string, string> UserTemplates = new Dictionary<string, string>();
    /// <summary>
    /// Last id handed out by enrollment, read and written only inside `lock (UserTemplates)` so ids
    /// stay strictly increasing across threads.
    /// </summary>
    private static long lastTicks;
    /// <summary>
    /// Written only by `CheckActiveXAvailability` during startup, before the listener exists, and
    /// read afterwards by request handlers and the status endpoint.
    /// </summary>
    private static bool useSimpleMode = false;

    [STAThread]
    public static void Main(string[] args)
    {
        Console.WriteLine("=== DigitalPersona Service Robust v1.0 ===");
        Console.WriteLine("[INFO] Servicio robusto con detección automática de errores");

        // Must run before any window is created in the process, so it precedes the form
        // constructed below.
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            // Verificar disponibilidad de ActiveX
            CheckActiveXAvailability();

            // Templates load before `StartHttpServer`, so `LoadAllTemplates` can fill the
            // dictionary without the lock while no request thread exists yet.
            LoadAllTemplates();
            StartHttpServer();

            Console.WriteLine("[INFO] Servidor HTTP activo en http://localhost:" + PORT);
            Console.WriteLine("[INFO] Servicio listo - http://localhost:" + PORT);
            
            if (useSimpleMode)
            {
                Console.WriteLine("[WARNING] Ejecutándose en modo simplificado (sin ventanas GUI)");
                Console.WriteLine("[INFO] Use la API HTTP para enrollment y verificación");
            }
            else
            {
                Console.WriteLine("[SUCCESS] Ejecutándose en modo completo con ventanas GUI");
            }

            // The form is never shown (see `SetVisibleCore`); `Application.Run` keeps the STA
            // thread alive with a message loop while the background listener thread serves
            // requests.
            DigitalPersonaServiceRobust form = new DigitalPersonaServiceRobust();
            form.WindowState = FormWindowState.Minimized;
            form.ShowInTaskbar = false;
            form.Visible = false;
            Application.Run(form);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ERROR] Error crítico: " + ex.Message);
            Console.WriteLine("[ERROR] Stack trace: " + ex.StackTrace);
            
            // Determinar si ejecutándose interactivamente o no
            string[] safeArgs = args ?? new string[0];
            // Interactive if either flag is passed or the process has a user desktop, so a
            // service-style launch skips waiting for a key.
            bool isInteractive = Array.IndexOf(safeArgs, "--interactive") >= 0 || 
                                Array.IndexOf(safeArgs, "-i") >= 0 || 
                                Environment.UserInteractive;
            
            if (isInteractive)
            {
                Console.WriteLine("[INFO] Presione cualquier tecla para salir...");
                try
                {
                    // Throws when standard input is redirected or absent, which the catch turns
                    // into a fixed two-second pause.
                    Console.ReadKey();
                }
                catch
                {
                    // Si no se puede leer la consola, esperar unos segundos
                    Thread.Sleep(2000);
                }
            }
            else
            {
                Console.WriteLine("[INFO] Saliendo en 2 segundos...");
                Thread.Sleep(2000);
            }
        }
    }

    /// <summary>
    /// Chooses the mode by activating the COM control once and discarding the instance. Only a
    /// non-null instance keeps GUI mode. An unregistered ProgID yields a null type and falls
    /// through, and any exception is logged and also falls through to simple mode.
    /// </summary>
    private static void CheckActiveXAvailability()
    {
        try
        {
            Console.WriteLine("[INFO] Verificando disponibilidad de controles ActiveX...");
            
            Type verificationType = Type.GetTypeFromProgID("DPFP.Gui.Verification.VerificationControl");
            if (verificationType != null)
            {
                object testControl = Activator.CreateInstance(verificationType);
                if (testControl != null)
                {
                    Console.WriteLine("[SUCCESS] Controles ActiveX disponibles");
                    useSimpleMode = false;
                    return;
                }
            }
        }
        catch (COMException comEx)
        {
            Console.WriteLine("[WARNING] Error COM detectado: 0x" + comEx.HResult.ToString("X"));
            // The code reports this HRESULT as an unavailable RPC server; any other COM code is
            // only logged by its hex value.
            if (comEx.HResult == unchecked((int)0x800706BA))
            {
                Console.WriteLine("[WARNING] Servidor RPC no disponible");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[WARNING] Controles ActiveX no disponibles: " + ex.Message);
        }
        
        Console.WriteLine("[INFO] Cambiando a modo simplificado");
        useSimpleMode = true;
    }

    private static void StartHttpServer()
    {
        httpListener = new HttpListener();
        httpListener.Prefixes.Add("http://localhost:" + PORT + "/");
        httpListener.Start();

        // Background thread, so it never keeps the process alive once the form's message loop
        // ends.
        Thread httpThread = new Thread(ProcessHttpRequests);
        httpThread.IsBackground = true;
        httpThread.Start();
    }

    private static void ProcessHttpRequests()
    {
        while (httpListener.IsListening)
        {
            try
            {
                HttpListenerContext context = httpListener.GetContext();
                // `GetContext` blocks for one connection at a time; handing each context to the
                // pool lets slow handlers (which sleep 1.5 to 2 seconds) run concurrently without
                // stalling the accept loop.
                ThreadPool.QueueUserWorkItem(o => HandleRequest((HttpListenerContext)o), context);
            }
            catch (Exception ex)
            {
                // Errors from accepting or queuing are logged and the loop retries, ending only
                // once the listener stops listening.
                Console.WriteLine("[ERROR] Error procesando request: " + ex.Message);
            }
        }
    }

    private static void HandleRequest(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url.AbsolutePath;
            string method = context.Request.HttpMethod;
            
            Console.WriteLine("[REQUEST] " + method + " " + path);

            string response = "";

            // Solo páginas servidas desde este equipo pueden usar el servicio
            string origin = context.Request.Headers["Origin"];
            if (origin != null && !IsAllowedOrigin(origin))
            {
                SendResponse(context, "{\"success\":false,\"message\":\"Origen no permitido\"}", 403);
                return;
            }

            // Routing looks only at the path, not the HTTP method, so any verb on a known path
            // runs that handler.
            switch (path)
            {
                case "/enroll":
                    response = HandleEnroll();
                    break;
                case "/verify":
                    response = HandleVerify();
                    break;
                case "/status":
                    response = HandleStatus();
                    break;
                default:
                    response = "{\"success\":false,\"message\":\"Endpoint no encontrado\"}";
                    break;
            }

            SendResponse(context, response);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ERROR] Error manejando request: " + ex.Message);
            // Reached only if something before `SendResponse` throws, since the handlers catch
            // their own errors and return JSON.
            SendResponse(context, "{\"success\":false,\"message\":\"Error interno del servidor\"}", 500);
        }
    }

    /// <summary>
    /// Writes the body and closes the response; if writing fails the response is aborted so the
    /// connection is not left open. The allow-origin header echoes the caller's origin only when it
    /// passes `IsAllowedOrigin`, so browsers reject responses to other pages.
    /// </summary>
    private static void SendResponse(HttpListenerContext context, string json, int statusCode = 200)
    {
        try
        {
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = statusCode;
            context.Response.ContentLength64 = buffer.Length;
            context.Response.ContentType = "application/json";
            string origin = context.Request.Headers["Origin"];
            if (origin != null && IsAllowedOrigin(origin))
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", origin);
            }
            context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
            
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ERROR] Error enviando respuesta: " + ex.Message);
            context.Response.Abort();
        }
    }

    private static bool IsAllowedOrigin(string origin)
    {
        Uri uri;
        // Non-absolute strings such as `null` or `localhost` fail `TryCreate` and are rejected.
        return Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback;
    }

    private static string HandleEnroll()
    {
        try
        {
            Console.WriteLine("[ENROLL] Iniciando proceso de registro");
            
            if (useSimpleMode)
            {
                return HandleEnrollSimple();
            }
            else
            {
                return HandleEnrollGUI();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ENROLL] Error: " + ex.Message);
            // Backslashes are doubled before quotes are escaped so the backslash added for a quote
            // is not doubled again: a message `a"b` becomes `a\"b` inside the JSON string.
            return "{\"success\":false,\"message\":\"Error en registro: " + ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
        }
    }

    private static string HandleEnrollSimple()
    {
        Console.WriteLine("[ENROLL] Usando modo simplificado");
        Console.WriteLine("[ENROLL] Simulando captura de huella...");
        
        // Simular captura exitosa
        Thread.Sleep(2000);
        
        // Un id por registro, aunque dos lleguen en el mismo tic del reloj
        string templateUserId;
        lock (UserTemplates)
        {
            // Uses the clock, but never less than one above the previous id: two calls at tick `T`
            // yield `T` and `T+1`, and a clock that moves back still gives `lastTicks + 1`.
            lastTicks = Math.Max(DateTime.Now.Ticks, lastTicks + 1);
            templateUserId = lastTicks.ToString();
        }
        // The stored template is base64 of a fixed prefix plus the id, so each id gets distinct
        // content.
        string base64Template = Convert.ToBase64String(Encoding.UTF8.GetBytes("SIMULATED_TEMPLATE_" + templateUserId));
        
        // Throws on a disk error, which `HandleEnroll` turns into a failure response instead of
        // reporting the id.
        SaveTemplate(templateUserId, base64Template);
        
        Console.WriteLine("[ENROLL] Template simulado guardado para usuario: " + templateUserId);
        return "{\"success\":true,\"message\":\"Huella registrada (modo simulado)\",\"userId\":\"" + templateUserId + "\"}";
    }

    private static string HandleEnrollGUI()
    {
        Console.WriteLine("[ENROLL] Intentando usar GUI oficial de DigitalPersona");
        
        try
        {
            // Both the try and the fallback call the same simple handler, so the GUI mode
            // currently answers exactly like simple mode.
            return HandleEnrollSimple();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ENROLL] Error con GUI, usando modo simple: " + ex.Message);
            return HandleEnrollSimple();
        }
    }

    private static string HandleVerify()
    {
        try
        {
            Console.WriteLine("[VERIFY] Iniciando proceso de verificación");
            
            if (useSimpleMode)
            {
                return HandleVerifySimple();
            }
            else
            {
                return HandleVerifyGUI();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[VERIFY] Error: " + ex.Message);
            return "{\"success\":false,\"message\":\"Error en verificación: " + ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
        }
    }

    private static string HandleVerifySimple()
    {
        Console.WriteLine("[VERIFY] Usando modo simplificado");
        Console.WriteLine("[VERIFY] Simulando verificación de huella...");
        
        // Simular verificación exitosa
        Thread.Sleep(1500);
        
        lock (UserTemplates)
        {
            // The reported user is whichever key the dictionary enumerates first; the lock covers
            // both the emptiness check and the key copy, so a concurrent enroll cannot change the
            // dictionary in between.
            if (UserTemplates.Count > 0)
            {
                // Obtener el primer usuario registrado
                var firstUser = new List<string>(UserTemplates.Keys)[0];
                Console.WriteLine("[VERIFY] Verificación simulada exitosa para usuario: " + firstUser);
                return "{\"success\":true,\"message\":\"Verificación exitosa (modo simulado)\",\"userId\":\"" + firstUser + "\"}";
            }
            else
            {
                Console.WriteLine("[VERIFY] No hay usuarios registrados");
                return "{\"success\":false,\"message\":\"No hay usuarios registrados\"}";
            }
        }
    }

    private static string HandleVerifyGUI()
    {
        Console.WriteLine("[VERIFY] Intentando usar GUI oficial de DigitalPersona");
        
        try
        {
            return HandleVerifySimple();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[VERIFY] Error con GUI, usando modo simple: " + ex.Message);
            return HandleVerifySimple();
        }
    }

    private static string HandleStatus()
    {
        int templateCount;
        lock (UserTemplates)
        {
            templateCount = UserTemplates.Count;
        }
        // Read without the lock, which is sound only because the flag is fixed before the listener
        // starts.
        string mode = useSimpleMode ? "simple" : "gui";
        return "{\"success\":true,\"message\":\"Servicio activo\",\"mode\":\"" + mode + "\",\"templatesLoaded\":" + templateCount + "}";
    }

    private static void SaveTemplate(string userId, string templateData)
    {
        try
        {
            // The path is relative to the process working directory, and its
            // `user_<id>_base64.txt` shape is what `LoadAllTemplates` reverses to recover the id.
            string filename = "database/fingerprints/user_" + userId + "_base64.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            File.WriteAllText(filename, templateData);
            // Solo un template guardado en disco cuenta como registrado
            lock (UserTemplates)
            {
                // Added only after the file write succeeds, so a failed write leaves no in-memory
                // entry and status counts only persisted templates.
                UserTemplates[userId] = templateData;
            }
            Console.WriteLine("[SAVE] Template guardado: " + filename);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SAVE] Error guardando template: " + ex.Message);
            throw;
        }
    }

    private static void LoadAllTemplates()
    {
        try
        {
            string dbPath = "database/fingerprints";
            if (Directory.Exists(dbPath))
            {
                // Only files ending in `_base64.txt` are read; a missing folder simply leaves the
                // dictionary empty.
                string[] files = Directory.GetFiles(dbPath, "*_base64.txt");
                foreach (string file in files)
                {
                    try
                    {
                        string content = File.ReadAllText(file);
                        string fileName = Path.GetFileNameWithoutExtension(file);
                        // Strips every occurrence of both markers, e.g. `user_638_base64.txt`
                        // gives name `user_638_base64` and id `638`.
                        string userId = fileName.Replace("user_", "").Replace("_base64", "");
                        UserTemplates[userId] = content;
                        Console.WriteLine("[LOAD] Template cargado: " + userId);
                    }
                    catch (Exception ex)
                    {
                        // A bad file is skipped so the remaining templates still load.
                        Console.WriteLine("[LOAD] Error cargando " + file + ": " + ex.Message);
                    }
                }
                Console.WriteLine("[LOAD] Total templates cargados: " + UserTemplates.Count);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[LOAD] Error cargando templates: " + ex.Message);
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // Ignores the requested value and always passes false, keeping the message-loop form
        // invisible even when `Application.Run` tries to show it.
        base.SetVisibleCore(false);
    }
}
