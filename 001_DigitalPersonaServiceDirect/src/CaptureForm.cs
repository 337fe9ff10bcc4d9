/*
 * Runs one fingerprint capture in a base window for subclasses to build on. Loading the window
 * calls Init, which creates the capture and registers the window as its event handler, and then
 * Start; closing the window calls Stop. The reader's events come back through the EventHandler
 * methods, and each adds a line to a report that the window shows and the console echoes.
 * OnComplete also passes the sample to the overridable Process, which subclasses fill in,
 * typically by calling ExtractFeatures. Init must run before Start or Stop, because both use the
 * Capture object it creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DPFP;
using DPFP.Capture;
using DPFP.Processing;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Ventana base de captura: recibe los eventos del lector, muestra un mensaje, una línea de
    /// estado y un informe, y entrega cada muestra a Process.
    /// </summary>
    public class CaptureForm : Form, DPFP.Capture.EventHandler
    {
        /// <summary>
        /// Null until Init runs when the window loads. Start and Stop dereference it.
        /// </summary>
        private Capture Capturer;
        private readonly Label Prompt = new Label();
        private readonly Label StatusLine = new Label();
        private readonly Label Report = new Label();
        /// <summary>
        /// Holds every report line since the window opened. Only the last ten are displayed, and
        /// nothing in this class removes entries.
        /// </summary>
        private readonly List<string> Reports = new List<string>();

        public CaptureForm()
        {
            Prompt.SetBounds(12, 12, 360, 23);
            StatusLine.SetBounds(12, 40, 360, 23);
            Report.SetBounds(12, 68, 360, 150);
            Report.BorderStyle = BorderStyle.Fixed3D;
            Controls.AddRange(new Control[] { Prompt, StatusLine, Report });
            ClientSize = new Size(384, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Text = "Captura de Huella";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Init must come first, because Start calls StartCapture on the object Init creates. A
            // subclass's override of Init runs here too.
            Init();
            Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping before the base handling means the capture no longer reports to this window
            // once it is closed.
            Stop();
            base.OnFormClosed(e);
        }

        protected virtual void Init()
        {
            Capturer = new Capture();
            Capturer.EventHandler = this;
        }

        /// <summary>
        /// Empty here. OnComplete calls it with each captured sample, on the thread that raised
        /// that event.
        /// </summary>
        protected virtual void Process(Sample Sample)
        {
        }

        protected void Start()
        {
            Capturer.StartCapture();
            SetPrompt("Coloca tu dedo en el lector.");
        }

        protected void Stop()
        {
            Capturer.StopCapture();
        }

        /// <summary>
        /// Returns the features for the purpose, or null when the sample is not good enough.
        /// </summary>
        protected FeatureSet ExtractFeatures(Sample Sample, DataPurpose Purpose)
        {
            FeatureExtraction extractor = new FeatureExtraction();
            CaptureFeedback feedback = CaptureFeedback.None;
            FeatureSet features = new FeatureSet();
            // Both values are passed by reference so the extractor can replace them: feedback
            // starts as None, and features starts as an empty set.
            extractor.CreateFeatureSet(Sample, Purpose, ref feedback, ref features);
            // Any feedback other than Good, such as Poor or an unchanged None, gives null, so
            // callers must test for null before using the features.
            return feedback == CaptureFeedback.Good ? features : null;
        }

        protected void SetPrompt(string prompt)
        {
            Prompt.Text = prompt;
        }

        protected void SetStatus(string status)
        {
            StatusLine.Text = status;
        }

        /// <summary>
        /// Adds a line to the report, of which the window shows the latest; a label, because a
        /// scrolling text box hangs Mono when windows run on several threads.
        /// </summary>
        protected void MakeReport(string message)
        {
            Reports.Add(message);
            Report.Text = string.Join(Environment.NewLine, Reports.Skip(Math.Max(0, Reports.Count - 10)));
            Console.WriteLine("[CAPTURE] " + message);
        }

        public void OnComplete(object Capture, string ReaderSerialNumber, Sample Sample)
        {
            MakeReport("La huella fue capturada.");
            // The report line is added before Process runs, so the capture appears in the report
            // even if Process throws.
            Process(Sample);
        }

        public void OnFingerGone(object Capture, string ReaderSerialNumber)
        {
            MakeReport("El dedo fue retirado del lector.");
        }

        public void OnFingerTouch(object Capture, string ReaderSerialNumber)
        {
            MakeReport("El lector fue tocado.");
        }

        public void OnReaderConnect(object Capture, string ReaderSerialNumber)
        {
            MakeReport("El lector fue conectado.");
        }

        public void OnReaderDisconnect(object Capture, string ReaderSerialNumber)
        {
            MakeReport("El lector fue desconectado.");
        }

        public void OnSampleQuality(object Capture, string ReaderSerialNumber, CaptureFeedback CaptureFeedback)
        {
            // Any value other than Good, None included, is reported as poor with the enum's name
            // appended.
            if (CaptureFeedback == CaptureFeedback.Good)
                MakeReport("La calidad de la muestra es buena.");
            else
                MakeReport("La calidad de la muestra es pobre: " + CaptureFeedback);
        }
    }
}
