/*
 * Tests ReceiptVerifier against receipts the test builds itself: a base64url JSON payload, a dot,
 * and a base64url RSA PKCS#1 v1.5 SHA-256 signature over the payload bytes. Each test creates
 * fresh 2048-bit keys and gives the verifier the public key as a hand-written PKCS#1 PEM. The
 * cases cover malformed strings, empty, zeroed and foreign signatures, another fingerprint, an
 * issue time outside the hour window, and the key from the shipped settings.
 */
using System.Security.Cryptography;
using System.Text;
using BelteNex.Licensing;
using Xunit;

namespace BelteNex.Tests;

/// <summary>
/// Keys here are made by the test and trusted by no setting; the shipped appsettings.json has none.
/// </summary>
public sealed class ReceiptVerifierTests
{
    private const string Machine = "3f2a9c";

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not-a-receipt")]
    [InlineData("a.b.c")]
    [InlineData("%%%.%%%")]
    public void Malformed_receipts_are_refused(string? receipt)
    {
        using var key = RSA.Create(2048);
        // The same inputs must also yield no features from ReadFeatures.
        Assert.False(new ReceiptVerifier(PublicPem(key)).IsValid(receipt, Machine, 72));
        Assert.Empty(ReceiptVerifier.ReadFeatures(receipt));
    }

    [Fact]
    public void Unsigned_and_foreign_signed_receipts_are_refused()
    {
        using var trusted = RSA.Create(2048);
        using var foreign = RSA.Create(2048);
        var verifier = new ReceiptVerifier(PublicPem(trusted));
        var payload = Payload(Machine, DateTimeOffset.UtcNow.AddHours(-1));
        // A payload followed by an empty signature.
        Assert.False(verifier.IsValid(Base64Url(payload) + ".", Machine, 72));
        // 256 zero bytes, the length a 2048-bit RSA signature has, which still must not verify.
        Assert.False(verifier.IsValid(Base64Url(payload) + "." + Base64Url(new byte[256]), Machine, 72));
        Assert.False(verifier.IsValid(Sign(payload, foreign), Machine, 72));
    }

    [Fact]
    public void A_signed_receipt_for_another_machine_or_past_the_outage_window_is_refused()
    {
        using var trusted = RSA.Create(2048);
        var verifier = new ReceiptVerifier(PublicPem(trusted));
        Assert.False(verifier.IsValid(Sign(Payload("other-machine", DateTimeOffset.UtcNow.AddHours(-1)), trusted), Machine, 72));
        // Worked case: issued 73 hours ago against a 72-hour window, so it is refused even though
        // the fingerprint matches.
        Assert.False(verifier.IsValid(Sign(Payload(Machine, DateTimeOffset.UtcNow.AddHours(-73)), trusted), Machine, 72));
    }

    [Fact]
    public void The_shipped_settings_trust_no_receipt()
    {
        using var key = RSA.Create(2048);
        var settings = AppSettings.Load();
        var receipt = Sign(Payload(Machine, DateTimeOffset.UtcNow), key);
        // The shipped key and window are used, so a receipt signed with any freshly made key is
        // refused.
        Assert.False(new ReceiptVerifier(settings.ReceiptPublicKeyPem).IsValid(receipt, Machine, settings.OutageCacheHours));
    }

    /// <summary>
    /// Doubled braces escape the JSON braces in the interpolated string; issuedAt uses the
    /// round-trip "O" format.
    /// </summary>
    private static byte[] Payload(string machine, DateTimeOffset issuedAt) => Encoding.UTF8.GetBytes(
        $"{{\"fingerprint\":\"{machine}\",\"issuedAt\":\"{issuedAt:O}\",\"features\":[\"visual.faixa\",\"visual.banner\"],\"companyName\":\"Gráfica Teste\"}}");

    private static string Sign(byte[] payload, RSA key) =>
        Base64Url(payload) + "." + Base64Url(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    /// <summary>
    /// Base64url: the trailing '=' padding is dropped, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// PKCS#1 RSAPublicKey in PEM, written by hand since net48 has no PEM export.
    /// </summary>
    private static string PublicPem(RSA key)
    {
        var parameters = key.ExportParameters(false);
        // SEQUENCE (0x30) of two INTEGERs (0x02), the modulus then the exponent, which is the
        // PKCS#1 RSAPublicKey layout.
        var body = Der(0x30, [.. Der(0x02, Unsigned(parameters.Modulus!)), .. Der(0x02, Unsigned(parameters.Exponent!))]);
        return "-----BEGIN RSA PUBLIC KEY-----\n" + Convert.ToBase64String(body, Base64FormattingOptions.InsertLineBreaks) + "\n-----END RSA PUBLIC KEY-----";
    }

    /// <summary>
    /// DER INTEGERs are signed, so a leading byte of 0x80 or more would read as negative; a zero is
    /// prepended. A 2048-bit modulus always has its top bit set, so it becomes 257 bytes.
    /// </summary>
    private static byte[] Unsigned(byte[] value) => value[0] >= 0x80 ? [0, .. value] : value;

    private static byte[] Der(byte tag, byte[] content)
    {
        // DER length encoding: short form below 128, 0x81 plus one byte below 256, otherwise 0x82
        // plus two big-endian bytes. Example: a 257-byte modulus is encoded as 82 01 01.
        var length = content.Length < 0x80 ? [(byte)content.Length]
            : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
            : [0x82, (byte)(content.Length >> 8), (byte)content.Length];
        return [tag, .. length, .. content];
    }
}
