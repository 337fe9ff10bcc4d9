// Stand-in for the fingerprint SDK's verification control: while Active on a shown window it reads
// fingers from the reader (see Capture.cs) and reports each one's verification features.
using System;
using System.Windows.Forms;
using DPFP.Capture;
using DPFP.Processing;

namespace DPFP.Gui
{
    public enum EventHandlerStatus
    {
        Success,
        Failure
    }
}

namespace DPFP.Gui.Verification
{
    public class VerificationControl : UserControl, Capture.EventHandler
    {
        public delegate void _OnComplete(object Control, FeatureSet FeatureSet, ref EventHandlerStatus Status);

        public event _OnComplete OnComplete;

        private readonly Capture.Capture reader = new Capture.Capture();
        private bool active;

        public VerificationControl()
        {
            reader.EventHandler = this;
        }

        public bool Active
        {
            get { return active; }
            set
            {
                active = value;
                Follow();
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Follow();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            reader.StopCapture();
            base.OnHandleDestroyed(e);
        }

        /// <summary>Reads fingers exactly while the control is active on a shown window.</summary>
        private void Follow()
        {
            if (active && IsHandleCreated && Visible)
                reader.StartCapture();
            else
                reader.StopCapture();
        }

        void Capture.EventHandler.OnComplete(object Capture, string ReaderSerialNumber, Sample Sample)
        {
            var feedback = CaptureFeedback.None;
            FeatureSet features = null;
            new FeatureExtraction().CreateFeatureSet(Sample, DataPurpose.Verification, ref feedback, ref features);
            // The status the handler sets is dropped here, whereas the SDK control shows it to the
            // user as success or failure.
            var status = EventHandlerStatus.Success;
            if (features != null && OnComplete != null)
                OnComplete(this, features, ref status);
        }

        void Capture.EventHandler.OnFingerGone(object Capture, string ReaderSerialNumber)
        {
        }

        void Capture.EventHandler.OnFingerTouch(object Capture, string ReaderSerialNumber)
        {
        }

        void Capture.EventHandler.OnReaderConnect(object Capture, string ReaderSerialNumber)
        {
        }

        void Capture.EventHandler.OnReaderDisconnect(object Capture, string ReaderSerialNumber)
        {
        }

        void Capture.EventHandler.OnSampleQuality(object Capture, string ReaderSerialNumber, CaptureFeedback CaptureFeedback)
        {
        }
    }
}
