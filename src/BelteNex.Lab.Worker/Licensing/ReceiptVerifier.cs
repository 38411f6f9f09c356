/*
 * Proves a receipt came from the licence server and still applies to this machine, and also reads
 * two payload fields without that proof. IsValid splits the receipt, checks the signature, then
 * reads the JSON fields. VerifySignature pulls DER bytes out of the PEM text, unwraps a
 * SubjectPublicKeyInfo when the label asks for it, turns the RSAPublicKey into RSAParameters and
 * hands them to RSA.VerifyData. DerReader is a forward-only cursor, so its reads must follow the
 * structure's field order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelteNex.Licensing;

/// <summary>
/// Checks the offline receipt the licence server hands out with a successful validation. A receipt
/// is "base64url(payload JSON).base64url(signature)", the signature made over the payload bytes
/// with the server's RSA key (PKCS#1 v1.5, SHA-256), whose public half ReceiptPublicKeyPem holds
/// ("RSA PUBLIC KEY" or "PUBLIC KEY"). The payload carries "fingerprint", "issuedAt", "features" and
/// "companyName". Anything that cannot be read or checked is refused.
/// </summary>
internal sealed class ReceiptVerifier
{
    private readonly string _publicKeyPem;

    /// <summary>
    /// A null key becomes an empty string, which has no BEGIN marker, so ReadPem returns null and
    /// IsValid then returns false for every receipt.
    /// </summary>
    public ReceiptVerifier(string? publicKeyPem) => _publicKeyPem = publicKeyPem ?? "";

    /// <summary>
    /// True only when the receipt is signed by the configured key, names this machine and was
    /// issued no more than outageHours ago.
    /// </summary>
    public bool IsValid(string? receipt, string machineHash, int outageHours)
    {
        try
        {
            // A blank machineHash is refused before any signature work is done.
            if (!TrySplit(receipt, out var payload, out var signature) || string.IsNullOrWhiteSpace(machineHash)) return false;
            if (!VerifySignature(payload, signature)) return false;
            // The payload is parsed only after its signature has been verified.
            using var json = JsonDocument.Parse(payload);
            var root = json.RootElement;
            // The fingerprint is compared ignoring case; a fingerprint that is not a string makes
            // GetString throw, and the catch turns that into false.
            if (!root.TryGetProperty("fingerprint", out var fingerprint) || !string.Equals(fingerprint.GetString(), machineHash, StringComparison.OrdinalIgnoreCase)) return false;
            if (!root.TryGetProperty("issuedAt", out var issuedValue) || !DateTimeOffset.TryParse(issuedValue.GetString(), out var issuedAt)) return false;
            var age = DateTimeOffset.UtcNow - issuedAt;
            // Age may be up to five minutes negative, for a receipt dated slightly ahead of this
            // clock. With outageHours 48, a receipt issued 50 hours ago fails. A negative
            // outageHours clamps to 0, so only that five-minute window is accepted.
            return age >= TimeSpan.FromMinutes(-5) && age <= TimeSpan.FromHours(Math.Max(0, outageHours));
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the features without checking the signature; an unreadable receipt gives none.
    /// </summary>
    public static IReadOnlyList<string> ReadFeatures(string? receipt)
    {
        try
        {
            if (!TrySplit(receipt, out var payload, out _)) return Array.Empty<string>();
            using var json = JsonDocument.Parse(payload);
            // A null item is filtered out, but a number or object item makes GetString throw, so
            // the whole call returns no features.
            return json.RootElement.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array
                ? features.EnumerateArray().Select(item => item.GetString()).Where(item => !string.IsNullOrWhiteSpace(item)).Cast<string>().ToArray()
                : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    public static string? ReadCompanyName(string? receipt)
    {
        try
        {
            if (!TrySplit(receipt, out var payload, out _)) return null;
            using var json = JsonDocument.Parse(payload);
            return json.RootElement.TryGetProperty("companyName", out var company) && company.ValueKind == JsonValueKind.String ? company.GetString() : null;
        }
        catch { return null; }
    }

    private static bool TrySplit(string? receipt, out byte[] payload, out byte[] signature)
    {
        payload = signature = Array.Empty<byte>();
        // There must be exactly one dot, so "a.b.c" or a receipt with no dot is refused.
        var parts = (receipt ?? "").Trim().Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
        payload = FromBase64Url(parts[0]);
        signature = FromBase64Url(parts[1]);
        return payload.Length > 0 && signature.Length > 0;
    }

    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Padding restores the length to a multiple of 4: 6 characters get 2 '=', and 8 get none.
        // A length of 5 gets 3 '=', FromBase64String throws, and the callers' catch handles it.
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }

    private bool VerifySignature(byte[] payload, byte[] signature)
    {
        var der = ReadPem(_publicKeyPem, out var label);
        if (der is null) return false;
        if (label == "RSA PUBLIC KEY") return VerifyRsa(ReadRsaPublicKey(der), payload, signature);
        if (label != "PUBLIC KEY") return false;
        // SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { algorithm OID, parameters }, BIT STRING key }
        var spki = new DerReader(der).Sequence();
        // The algorithm sequence must be read before the bit string, because the reader only moves
        // forward.
        var oid = spki.Sequence().Oid();
        var key = spki.BitString();
        // The OID must be rsaEncryption; any other algorithm is refused even when the key bytes
        // parse.
        return oid == "1.2.840.113549.1.1.1" && VerifyRsa(ReadRsaPublicKey(key), payload, signature);
    }

    private static RSAParameters ReadRsaPublicKey(byte[] der)
    {
        // RSAPublicKey: SEQUENCE { modulus INTEGER, publicExponent INTEGER }
        var sequence = new DerReader(der).Sequence();
        // The modulus comes before the exponent, the order RSAPublicKey fixes.
        return new RSAParameters { Modulus = sequence.UnsignedInteger(), Exponent = sequence.UnsignedInteger() };
    }

    private static bool VerifyRsa(RSAParameters parameters, byte[] payload, byte[] signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportParameters(parameters);
        return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private static byte[]? ReadPem(string pem, out string label)
    {
        label = "";
        var begin = pem.IndexOf("-----BEGIN ", StringComparison.Ordinal);
        if (begin < 0) return null;
        // Adding 11 skips the text "-----BEGIN " to reach the label.
        var labelEnd = pem.IndexOf("-----", begin + 11, StringComparison.Ordinal);
        if (labelEnd < 0) return null;
        label = pem.Substring(begin + 11, labelEnd - begin - 11);
        // The END marker must carry the same label and is searched only after the BEGIN line.
        var end = pem.IndexOf("-----END " + label + "-----", labelEnd, StringComparison.Ordinal);
        if (end < 0) return null;
        var body = new StringBuilder();
        // Whitespace is dropped so line breaks inside the body do not break Base64 decoding.
        foreach (var c in pem.Substring(labelEnd + 5, end - labelEnd - 5)) if (!char.IsWhiteSpace(c)) body.Append(c);
        return body.Length == 0 ? null : Convert.FromBase64String(body.ToString());
    }

    /// <summary>
    /// Just enough DER to read a public key; any unexpected tag or length throws.
    /// </summary>
    private sealed class DerReader(byte[] data)
    {
        private int _position;

        /// <summary>
        /// The new reader covers only the sequence's contents, and this reader moves past the whole
        /// sequence.
        /// </summary>
        public DerReader Sequence() => new(Read(0x30));

        public byte[] BitString()
        {
            var value = Read(0x03);
            // The first byte counts unused bits, which a key never has.
            if (value.Length < 1 || value[0] != 0) throw new CryptographicException("Chave inválida.");
            return value.Skip(1).ToArray();
        }

        public byte[] UnsignedInteger()
        {
            var value = Read(0x02);
            // Leading zero bytes are stripped, but the last byte is kept: 00 C3 … becomes C3 …,
            // while a lone 00 stays 00.
            var skip = 0;
            while (skip < value.Length - 1 && value[skip] == 0) skip++;
            return value.Skip(skip).ToArray();
        }

        public string Oid()
        {
            var value = Read(0x06);
            if (value.Length == 0) throw new CryptographicException("OID inválido.");
            // The first byte packs two arcs as 40×first+second, so 42 gives 1 and 2.
            var parts = new List<string> { (value[0] / 40).ToString(), (value[0] % 40).ToString() };
            long current = 0;
            for (var i = 1; i < value.Length; i++)
            {
                // Each later byte adds 7 bits, and a clear high bit ends the arc.
                current = (current << 7) | (value[i] & 0x7fL);
                if ((value[i] & 0x80) == 0) { parts.Add(current.ToString()); current = 0; }
            }
            return string.Join(".", parts);
        }

        private byte[] Read(byte tag)
        {
            if (_position + 2 > data.Length || data[_position] != tag) throw new CryptographicException("Chave inválida.");
            _position++;
            // In short form this byte is the length itself. In long form 0x82 means two length
            // bytes follow, so 0x82 0x01 0x0A gives 266.
            int length = data[_position++];
            if (length >= 0x80)
            {
                var count = length & 0x7f;
                // One to three length bytes keep the length below 2^24, so the shifts cannot
                // overflow an int.
                if (count is 0 or > 3 || _position + count > data.Length) throw new CryptographicException("Chave inválida.");
                length = 0;
                for (var i = 0; i < count; i++) length = (length << 8) | data[_position++];
            }
            // A length that runs past the data is refused here instead of failing inside
            // Array.Copy.
            if (_position + length > data.Length) throw new CryptographicException("Chave inválida.");
            var value = new byte[length];
            Array.Copy(data, _position, value, 0, length);
            _position += length;
            return value;
        }
    }
}
