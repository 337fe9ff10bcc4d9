using DPFP;
using DPFP.Capture;
using DPFP.Processing;
using DPFP.Verification;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Enrollment que además identifica MIENTRAS enrola: compara cada lectura
    /// contra las huellas ya guardadas que se le pasan al crearlo y va
    /// marcando cuáles coinciden con lo que el usuario está escaneando.
    /// </summary>
    public class EnrollIdentifyForm : EnrollmentReturnForm
    {
        private readonly Dictionary<string, Template> Plantillas;
        // Claves de las plantillas guardadas que ya coincidieron con alguna lectura
        public readonly HashSet<string> Coincidencias = new HashSet<string>();

        public EnrollIdentifyForm(Dictionary<string, Template> plantillas)
        {
            Plantillas = plantillas ?? new Dictionary<string, Template>();
        }

        protected override void Process(Sample Sample)
        {
            // With no stored prints, the scan skips matching and goes straight to enrollment, so
            // an empty or null dictionary never costs an extraction.
            if (Plantillas.Count > 0)
            {
                // Features are extracted for verification here, separately from whatever
                // enrollment extracts in the base class; null means the sample was unusable for
                // matching.
                FeatureSet features = ExtractFeatures(Sample, DataPurpose.Verification);
                if (features != null)
                {
                    Verification verifier = new Verification();
                    foreach (var p in Plantillas)
                    {
                        // A fresh result per template keeps a previous template's verdict from
                        // carrying over.
                        var resultado = new Verification.Result();
                        try
                        {
                            verifier.Verify(features, p.Value, ref resultado);
                            // Add returns false for keys already matched, so each stored print is
                            // logged once even across repeated scans.
                            if (resultado.Verified && Coincidencias.Add(p.Key))
                            {
                                Console.WriteLine($"[ENROLL-IDENTIFICAR] Coincide con {p.Key} (FAR: {resultado.FARAchieved})");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing template is logged and skipped so the remaining ones are
                            // still compared.
                            Console.WriteLine($"[ENROLL-IDENTIFICAR] Error comparando {p.Key}: {ex.Message}");
                        }
                    }
                }
            }

            // Enrollment always proceeds after matching, whether or not anything matched.
            base.Process(Sample);
        }
    }
}
