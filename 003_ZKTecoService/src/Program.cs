/*
 * Runs the service as a line-based JSON process. It writes a service_started message to stdout,
 * then reads commands from stdin one line at a time and writes each reply on its own line. Once
 * stdin closes it disconnects the device; blank lines get no reply.
 */
using System;
using Newtonsoft.Json;

namespace ZKTecoService
{
    class Program
    {
        /// <summary>
        /// Static so the same device and handler serve every line of the session.
        /// </summary>
        private static ZKTecoDevice device;
        private static CommandHandler handler;

        static void Main(string[] args)
        {
            // UTF-8 on both streams keeps accented text in names and messages intact across the
            // pipe.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.InputEncoding = System.Text.Encoding.UTF8;

            // Inicializar dispositivo y manejador de comandos
            device = new ZKTecoDevice();
            handler = new CommandHandler(device);

            // Enviar mensaje de inicio
            Console.WriteLine(JsonConvert.SerializeObject(new { 
                type = "service_started", 
                message = "ZKTeco Service iniciado correctamente",
                version = "1.0.0"
            }));

            // Procesar comandos desde stdin
            string line;
            // ReadLine returns null when the input stream closes, which ends the loop and leads to
            // the final Disconnect.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    string response = handler.ProcessCommand(line);
                    Console.WriteLine(response);
                }
                catch (Exception ex)
                {
                    // Fallback for exceptions that escape ProcessCommand, so each command line
                    // still gets one JSON reply.
                    Console.WriteLine(JsonConvert.SerializeObject(new { 
                        success = false, 
                        result = -1, 
                        message = "Error procesando comando: " + ex.Message 
                    }));
                }
            }

            // Limpiar al salir
            device.Disconnect();
        }
    }
}
