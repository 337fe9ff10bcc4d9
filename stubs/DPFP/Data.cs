// Stand-in for the fingerprint SDK's data types. A finger is the bytes of a file put on the reader
// (see Capture.cs); its features are those bytes, and a template holds them.
using System.IO;
using System.Linq;
using System.Text;

namespace DPFP
{
    /// <summary>One finger as the reader took it.</summary>
    public class Sample
    {
        internal readonly byte[] Bytes;

        internal Sample(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    /// <summary>The features extracted from a sample.</summary>
    public class FeatureSet
    {
        internal byte[] Bytes = new byte[0];

        internal bool IsFrom(byte[] finger)
        {
            return finger != null && Bytes.SequenceEqual(finger);
        }
    }

    /// <summary>An enrolled finger, kept as a short fixed header, the length and the finger's bytes.</summary>
    public class Template
    {
        private static readonly byte[] Header = Encoding.ASCII.GetBytes("FPTPL1");

        internal byte[] Bytes;

        public void Serialize(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(Header);
            writer.Write(Bytes.Length);
            writer.Write(Bytes);
            writer.Flush();
        }

        public void DeSerialize(Stream stream)
        {
            var reader = new BinaryReader(stream);
            try
            {
                if (reader.ReadBytes(Header.Length).SequenceEqual(Header))
                {
                    int length = reader.ReadInt32();
                    byte[] bytes = reader.ReadBytes(length);
                    if (length > 0 && bytes.Length == length && stream.Position == stream.Length)
                    {
                        Bytes = bytes;
                        return;
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
            throw new InvalidDataException("Not a fingerprint template");
        }
    }
}
