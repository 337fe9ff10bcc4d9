// Stand-in for the fingerprint SDK's verification: a feature set matches the template that holds the
// same finger.
using System;

namespace DPFP.Verification
{
    public class Verification
    {
        public class Result
        {
            public bool Verified;
            public int FARAchieved;
        }

        public void Verify(FeatureSet FeatureSet, Template Template, ref Result Result)
        {
            if (FeatureSet == null || Template == null || Result == null)
                throw new ArgumentNullException(FeatureSet == null ? "FeatureSet" : Template == null ? "Template" : "Result");
            Result.Verified = FeatureSet.IsFrom(Template.Bytes);
            Result.FARAchieved = Result.Verified ? 0 : int.MaxValue;
        }
    }
}
