/*
 * Saves the template that the inherited enrollment produces to the API and then passes it on. The
 * constructor subscribes SaveFingerprint to OnTemplateReady, so each template the base raises is
 * posted as a JSON saveFingerprint request with the user id and finger. After that, the template
 * goes to this window's own OnTemplate subscribers.
 */
using System;
using System.Net;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Ventana de /enroll: enrola como EnrollmentReturnForm y guarda la plantilla del usuario en la API.
    /// </summary>
    public class EnrollmentForm : EnrollmentReturnForm
    {
        public event OnTemplateReadyHandler OnTemplate;

        private readonly int UserId;
        private readonly string Dedo;

        public EnrollmentForm(int userId, string dedo)
        {
            UserId = userId;
            Dedo = dedo;
            OnTemplateReady += SaveFingerprint;
        }

        protected override void Init()
        {
            base.Init();
            // A null Dedo leaves the finger out of the title. This runs when the window loads,
            // after base.Init.
            Text = "Registro de Huella - Usuario " + UserId + (Dedo != null ? " - Dedo " + Dedo : "");
        }

        private void SaveFingerprint(string base64Template)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers["Content-Type"] = "application/json";

                    // Doubled braces are literal braces in string.Format. The three values are
                    // inserted as they are, so a null Dedo is written as an empty string.
                    string postData = string.Format("{{\"tipo\":\"saveFingerprint\",\"idUsuario\":{0},\"dedo\":\"{1}\",\"fingerprint_base64\":\"{2}\"}}",
                        UserId, Dedo, base64Template);

                    string response = client.UploadString(Program.ApiUrl, "POST", postData);
                    Console.WriteLine($"[ENROLL] Huella guardada para usuario {UserId}: {response}");
                }
            }
            catch (Exception ex)
            {
                // A failed request is only logged. The template still reaches OnTemplate below, so
                // subscribers cannot tell whether it was stored.
                Console.WriteLine($"[ERROR] Error guardando huella: {ex.Message}");
            }

            if (OnTemplate != null)
            {
                OnTemplate(base64Template);
            }
        }
    }
}
