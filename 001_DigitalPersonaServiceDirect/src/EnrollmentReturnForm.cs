/*
 * Runs fingerprint enrollment on top of CaptureForm and hands the finished template back as a
 * Base64 string instead of storing it. Each sample reaching Process adds its enrollment features
 * to a single Enrollment object, which Init must create before any sample arrives. When the
 * enroller reports Ready, the template is serialized, capture stops, OnTemplateReady fires with
 * the string, and the form closes after 1.5 seconds. When it reports Failed, the enroller is
 * cleared and capture restarts from zero samples.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DPFP;
using DPFP.Capture;
using DPFP.Processing;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Form personalizado que SOLO retorna el template sin guardarlo en SQL Server
    /// </summary>
    public class EnrollmentReturnForm : CaptureForm
    {
        public delegate void OnTemplateReadyHandler(string base64Template);
        /// <summary>
        /// Not raised if serialization fails, so subscribers hear nothing in that case, while the
        /// form still stops and closes.
        /// </summary>
        public event OnTemplateReadyHandler OnTemplateReady;

        private Enrollment Enroller;

        public EnrollmentReturnForm()
        {
        }

        protected override void Init()
        {
            base.Init();
            base.Text = "Captura de Huella - Candidato";
            Enroller = new Enrollment();
            UpdateStatus();
        }

        protected override void Process(Sample Sample)
        {
            base.Process(Sample);

            // Procesar la muestra
            FeatureSet features = ExtractFeatures(Sample, DataPurpose.Enrollment);
            if (features != null)
            {
                try
                {
                    MakeReport("Muestra de huella capturada.");
                    Enroller.AddFeatures(features);
                }
                finally
                {
                    // Inside finally so the remaining-samples count and the status check run even
                    // when AddFeatures throws. The exception still propagates afterwards.
                    UpdateStatus();

                    // Verificar si el enrollment está completo
                    switch (Enroller.TemplateStatus)
                    {
                        case Enrollment.Status.Ready:
                            // ¡Template completo! Convertir a Base64 y retornar
                            string base64Template = ConvertTemplateToBase64(Enroller.Template);

                            SetPrompt("Huella capturada exitosamente!");
                            Stop();

                            // Disparar evento con el template
                            if (OnTemplateReady != null && base64Template != null)
                            {
                                OnTemplateReady(base64Template);
                            }

                            // Cerrar formulario automáticamente después de éxito
                            Timer timer = new Timer();
                            timer.Interval = 1500;
                            timer.Tick += (s, e) =>
                            {
                                timer.Stop();
                                this.Close();
                            };
                            timer.Start();
                            break;

                        // Failed discards every collected feature before capture restarts.
                        // Statuses other than Ready and Failed match no case and simply wait for
                        // the next sample.
                        case Enrollment.Status.Failed:
                            Enroller.Clear();
                            Stop();
                            UpdateStatus();
                            Start();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Convierte un DPFP.Template a Base64
        /// </summary>
        private string ConvertTemplateToBase64(Template template)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    template.Serialize(ms);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                MakeReport("Error convirtiendo template: " + ex.Message);
                // Null tells Process that serialization failed, so it skips the event but still
                // stops and closes.
                return null;
            }
        }

        private void UpdateStatus()
        {
            SetStatus(String.Format("Muestras necesarias: {0}", Enroller.FeaturesNeeded));
        }
    }
}
