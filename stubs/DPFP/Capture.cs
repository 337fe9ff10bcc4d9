// Stand-in for the fingerprint reader (a USB device) and the SDK's capture API. The reader is a
// folder: DPFP_READER, or "reader" under the working folder. Each file that appears there while a
// capture runs is one finger on the reader; its bytes are the sample, and the file is deleted once
// the finger has been handled. A finger goes to the capture started last among those still running.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace DPFP.Capture
{
    public enum CaptureFeedback
    {
        None,
        Good,
        Poor
    }

    /// <summary>What a capture reports to.</summary>
    public interface EventHandler
    {
        void OnComplete(object Capture, string ReaderSerialNumber, Sample Sample);
        void OnFingerGone(object Capture, string ReaderSerialNumber);
        void OnFingerTouch(object Capture, string ReaderSerialNumber);
        void OnReaderConnect(object Capture, string ReaderSerialNumber);
        void OnReaderDisconnect(object Capture, string ReaderSerialNumber);
        void OnSampleQuality(object Capture, string ReaderSerialNumber, CaptureFeedback CaptureFeedback);
    }

    public class Capture
    {
        private const string SerialNumber = "reader";
        private static readonly List<Capture> Running = new List<Capture>();
        private static Thread watcher;

        public EventHandler EventHandler { get; set; }

        public void StartCapture()
        {
            Directory.CreateDirectory(Folder());
            lock (Running)
            {
                Running.Remove(this);
                Running.Add(this);
                if (watcher == null)
                {
                    watcher = new Thread(Watch) { IsBackground = true, Name = "Reader" };
                    watcher.Start();
                }
            }
        }

        public void StopCapture()
        {
            lock (Running)
                Running.Remove(this);
        }

        private static string Folder()
        {
            return Environment.GetEnvironmentVariable("DPFP_READER") ?? Path.Combine(Environment.CurrentDirectory, "reader");
        }

        private static void Watch()
        {
            while (true)
            {
                Thread.Sleep(100);
                try
                {
                    Capture target;
                    lock (Running)
                        target = Running.LastOrDefault();
                    string finger = target == null ? null : Directory.GetFiles(Folder()).OrderBy(f => f).FirstOrDefault();
                    if (finger != null)
                    {
                        target.Take(new Sample(File.ReadAllBytes(finger)));
                        File.Delete(finger);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[READER] " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Raises a finger's events and returns once they have been handled: on the window's thread
        /// when the handler is a window, where the real reader's events arrive, else on this thread.
        /// </summary>
        private void Take(Sample sample)
        {
            CaptureFeedback feedback = Processing.FeatureExtraction.Judge(sample);
            EventHandler handler = EventHandler;
            Action raise = () =>
            {
                handler.OnFingerTouch(this, SerialNumber);
                handler.OnComplete(this, SerialNumber, sample);
                handler.OnSampleQuality(this, SerialNumber, feedback);
                handler.OnFingerGone(this, SerialNumber);
            };
            var window = handler as ISynchronizeInvoke;
            if (window != null && window.InvokeRequired)
                window.BeginInvoke(raise, null).AsyncWaitHandle.WaitOne(10000);
            else
                raise();
        }
    }
}
