// Stand-in for the fingerprint SDK's feature extraction and enrollment: a sample's features are its
// bytes, and enrollment takes four feature sets of one finger.
using System.Linq;
using DPFP.Capture;

namespace DPFP.Processing
{
    public enum DataPurpose
    {
        Enrollment,
        Verification
    }

    public class FeatureExtraction
    {
        /// <summary>Good for a sample with a finger in it, Poor for an empty one.</summary>
        internal static CaptureFeedback Judge(Sample Sample)
        {
            return Sample.Bytes.Length > 0 ? CaptureFeedback.Good : CaptureFeedback.Poor;
        }

        public void CreateFeatureSet(Sample Sample, DataPurpose Purpose, ref CaptureFeedback Feedback, ref FeatureSet FeatureSet)
        {
            Feedback = Judge(Sample);
            FeatureSet = Feedback == CaptureFeedback.Good ? new FeatureSet { Bytes = Sample.Bytes.ToArray() } : null;
        }
    }

    public class Enrollment
    {
        private const int SamplesNeeded = 4;

        public enum Status
        {
            Collecting,
            Ready,
            Failed
        }

        private byte[] finger;

        public Enrollment()
        {
            Clear();
        }

        public int FeaturesNeeded { get; private set; }

        public Status TemplateStatus { get; private set; }

        public Template Template { get; private set; }

        /// <summary>Counts one more sample of the finger; a different finger fails the enrollment.</summary>
        public void AddFeatures(FeatureSet FeatureSet)
        {
            if (TemplateStatus != Status.Collecting)
                return;
            if (finger != null && !FeatureSet.IsFrom(finger))
            {
                TemplateStatus = Status.Failed;
                return;
            }
            finger = FeatureSet.Bytes;
            FeaturesNeeded--;
            if (FeaturesNeeded == 0)
            {
                Template = new Template { Bytes = finger };
                TemplateStatus = Status.Ready;
            }
        }

        public void Clear()
        {
            finger = null;
            FeaturesNeeded = SamplesNeeded;
            TemplateStatus = Status.Collecting;
            Template = null;
        }
    }
}
