/*
 * Receives reader and capture events from the DigitalPersona capture API and writes each one to
 * the console. Only a completed capture does more: its Sample is passed to the callback given to
 * the constructor. That step is skipped when the callback is null. The callback is the only state
 * kept.
 */
using System;
using DPFP;
using DPFP.Capture;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Handler de eventos de captura - siguiendo el patrón oficial de DigitalPersona
    /// </summary>
    public class DirectCaptureHandler : DPFP.Capture.EventHandler
    {
        /// <summary>
        /// Invoked from OnComplete with the raw captured sample. If it is null, samples are only
        /// logged.
        /// </summary>
        private Action<Sample> OnSampleCaptured;

        public DirectCaptureHandler(Action<Sample> onSampleCaptured)
        {
            OnSampleCaptured = onSampleCaptured;
        }

        public void OnComplete(object Capture, string ReaderSerialNumber, Sample Sample)
        {
            Console.WriteLine("[CAPTURE] Huella capturada, procesando...");
            
            if (OnSampleCaptured != null)
            {
                OnSampleCaptured(Sample);
            }
        }

        public void OnFingerGone(object Capture, string ReaderSerialNumber)
        {
            Console.WriteLine("[CAPTURE] Dedo retirado del lector");
        }

        public void OnFingerTouch(object Capture, string ReaderSerialNumber)
        {
            Console.WriteLine("[CAPTURE] Dedo detectado en el lector");
        }

        public void OnReaderConnect(object Capture, string ReaderSerialNumber)
        {
            Console.WriteLine("[CAPTURE] Lector conectado: " + ReaderSerialNumber);
        }

        public void OnReaderDisconnect(object Capture, string ReaderSerialNumber)
        {
            Console.WriteLine("[CAPTURE] Lector desconectado: " + ReaderSerialNumber);
        }

        /// <summary>
        /// Any feedback other than Good is logged with its enum name, so the reason for a poor
        /// sample shows in the console.
        /// </summary>
        public void OnSampleQuality(object Capture, string ReaderSerialNumber, CaptureFeedback CaptureFeedback)
        {
            if (CaptureFeedback == CaptureFeedback.Good)
                Console.WriteLine("[CAPTURE] Calidad de huella: Buena");
            else
                Console.WriteLine("[CAPTURE] Calidad de huella: Insuficiente - " + CaptureFeedback.ToString());
        }
    }
}
