using System.Text;
using System.Security.Cryptography;

namespace DigitalPersonaServiceDirect
{
    /// <summary>
    /// Firma mensajes con HMAC-SHA256 usando un secreto compartido y devuelve
    /// la firma en hexadecimal.
    /// </summary>
    internal static class HuellaFirma
    {
        private const string Secreto = "<HMAC_SHARED_SECRET>";

        public static string Firmar(string mensaje)
        {
            // Key and message are both encoded as UTF-8; the receiver must encode identically or
            // signatures will differ.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secreto)))
            {
                var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(mensaje));
                var hex = new StringBuilder(bytes.Length * 2);
                // Lowercase two-digit hex per byte, so the 32-byte hash yields 64 characters.
                foreach (byte b in bytes) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
