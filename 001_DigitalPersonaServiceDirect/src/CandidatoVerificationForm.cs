/*
 * Shows a small dialog with a DigitalPersona verification control and checks each captured
 * fingerprint against a set of candidate templates, one at a time. The control's OnComplete
 * callback walks the dictionary, skips entries that have no template, and stops at the first
 * template that verifies. When several templates match, the dictionary's enumeration order decides
 * which candidate wins. On a match the form raises OnVerificationResult with the candidate's id
 * and name, then closes itself two seconds later. On no match it marks the capture as failed and
 * asks for another try.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DPFP;
using DPFP.Capture;
using DPFP.Verification;
using DPFP.Gui.Verification;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Form que verifica una huella contra múltiples templates de candidatos
    /// </summary>
    public class CandidatoVerificationForm : Form
    {
        /// <summary>
        /// This event is raised only on a match, always with success true. A failed attempt changes
        /// the label but raises nothing.
        /// </summary>
        public delegate void OnVerificationResultHandler(bool success, int candidatoId, string nombre);
        public event OnVerificationResultHandler OnVerificationResult;

        private Dictionary<int, KeyValuePair<string, DPFP.Template>> CandidatoTemplates;
        
        private VerificationControl VerificationControl;
        private Button CloseButton;
        private Label lblPrompt;
        /// <summary>
        /// Set on the first match so that captures arriving before the delayed close are ignored.
        /// </summary>
        private bool verificationCompleted = false;

        public CandidatoVerificationForm(Dictionary<int, KeyValuePair<string, DPFP.Template>> templates)
        {
            CandidatoTemplates = templates;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.VerificationControl = new VerificationControl();
            this.CloseButton = new Button();
            this.lblPrompt = new Label();
            
            this.SuspendLayout();
            
            // CloseButton
            this.CloseButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.CloseButton.DialogResult = DialogResult.OK;
            this.CloseButton.Location = new System.Drawing.Point(220, 75);
            this.CloseButton.Size = new System.Drawing.Size(75, 23);
            this.CloseButton.Text = "Cerrar";
            
            // lblPrompt
            this.lblPrompt.Location = new System.Drawing.Point(67, 13);
            this.lblPrompt.Size = new System.Drawing.Size(228, 43);
            this.lblPrompt.Text = "Coloca tu dedo en el lector para verificar.";
            
            // VerificationControl
            this.VerificationControl.Active = true;
            this.VerificationControl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.VerificationControl.Location = new System.Drawing.Point(13, 13);
            this.VerificationControl.Size = new System.Drawing.Size(48, 47);
            this.VerificationControl.OnComplete += new VerificationControl._OnComplete(this.OnComplete);
            
            // Form
            this.AcceptButton = this.CloseButton;
            this.ClientSize = new System.Drawing.Size(307, 110);
            this.Controls.Add(this.VerificationControl);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.CloseButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Text = "Verificacion de Huella - Candidatos";
            this.StartPosition = FormStartPosition.CenterScreen;
            
            this.ResumeLayout(false);
        }

        public void OnComplete(object Control, DPFP.FeatureSet FeatureSet, ref DPFP.Gui.EventHandlerStatus Status)
        {
            if (verificationCompleted) return;

            Verification Verificator = new Verification();
            Verification.Result result = new Verification.Result();

            // Comparar contra cada candidato
            foreach (var kvp in CandidatoTemplates)
            {
                if (kvp.Value.Value != null)
                {
                    // One Result instance is reused for every candidate: it is passed by ref and
                    // read right after each Verify call for the current template.
                    Verificator.Verify(FeatureSet, kvp.Value.Value, ref result);
                    
                    if (result.Verified)
                    {
                        int candidatoId = kvp.Key;
                        string nombre = kvp.Value.Key;
                        
                        Console.WriteLine($"[VERIFY-CANDIDATO] Verificado! Candidato: {candidatoId} - {nombre}");
                        lblPrompt.Text = "Verificado: " + nombre;
                        
                        verificationCompleted = true;
                        
                        if (OnVerificationResult != null)
                        {
                            OnVerificationResult(true, candidatoId, nombre);
                        }
                        
                        // A WinForms timer delays closing by 2000 ms so the matched name stays
                        // visible. The timer stops itself before closing so Close runs once.
                        Timer timer = new Timer();
                        timer.Interval = 2000;
                        timer.Tick += (s, e) =>
                        {
                            timer.Stop();
                            this.Close();
                        };
                        timer.Start();
                        return;
                    }
                }
            }
            
            // No se encontró coincidencia
            Status = DPFP.Gui.EventHandlerStatus.Failure;
            lblPrompt.Text = "Huella no reconocida. Intenta de nuevo.";
        }
    }
}
