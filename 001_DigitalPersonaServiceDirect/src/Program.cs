/*
 * Takes an optional API URL from the first argument, sets up Windows Forms and runs the hidden
 * service form, whose message loop keeps the process alive.
 */
using System;
using System.Windows.Forms;

namespace DigitalPersonaServiceDirect
{
    class Program
    {
        /// <summary>
        /// Default API endpoint, replaced by a non-empty first argument; used for API posts and for
        /// the origin match in IsAllowedOrigin.
        /// </summary>
        public static string ApiUrl = "http://127.0.0.1/api_pos/reportes/funciones_php/api.php";

        [STAThread]
        static void Main(string[] args)
        {
            // Configurar URL de API desde argumentos
            if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
            {
                ApiUrl = args[0];
            }

            // Inicializar aplicacion Windows Forms
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Console.WriteLine("=== DigitalPersona Service Direct v1.0 ===");
            Console.WriteLine("[INFO] API URL: " + ApiUrl);
            Console.WriteLine("[INFO] Abrirá ventana de enrollment directa como en los ejemplos oficiales");

            // Ejecutar la aplicación Windows Forms
            FingerprintService form = new FingerprintService();
            Application.Run(form);
        }
    }
}
