/*
 * Loads the users' templates through FingerprintService, keys each by user id with the label
 * "Usuario " plus that id for the base candidate window, and re-raises the base window's result
 * without the name.
 */
using System.Collections.Generic;
using System.Linq;
using DPFP;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Ventana de /verify: la de candidatos, contra las plantillas de los usuarios que da la API.
    /// </summary>
    public class VerificationForm : CandidatoVerificationForm
    {
        public new delegate void OnVerificationResultHandler(bool success, int userId);
        public new event OnVerificationResultHandler OnVerificationResult;

        public VerificationForm()
            : base(FingerprintService.LoadTemplatesFromDatabase().ToDictionary(
                u => u.Key, u => new KeyValuePair<string, Template>("Usuario " + u.Key, u.Value)))
        {
            Text = "Verificacion de Huella - Usuarios";
            // The base event's name argument is dropped, so only success and the user id reach
            // subscribers, and nothing happens while none is attached.
            base.OnVerificationResult += (success, userId, nombre) =>
            {
                if (OnVerificationResult != null)
                {
                    OnVerificationResult(success, userId);
                }
            };
        }
    }
}
