/*
 * Checks the installed release against a signed manifest, and any failure ends in an exception. It
 * reads the manifest and its signature from the app's base directory and verifies the signature
 * with an embedded certificate's RSA key. The manifest is parsed only after that check passes. It
 * then requires a non-empty file list and a channel that matches the local channel config. Each
 * listed file must resolve inside the base directory and hash to its recorded SHA-256 value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using DorreRio.App.Services;

namespace DorreRio.App.Services;

internal static class ReleaseManifestVerifier
{
    public static void Verify()
    {
        var root = Path.GetFullPath(AppContext.BaseDirectory);
        var manifest = File.ReadAllBytes(Path.Combine(root, "release-manifest.json"));
        var signature = File.ReadAllBytes(Path.Combine(root, "release-manifest.sig"));

        // Only the RSA public key of this embedded certificate is used.
        const string releaseCertificate = "MIIDBDCCAeygAwIBAgIQL1sjKtjUA6BOPoISptHINzANBgkqhkiG9w0BAQsFADAaMRgwFgYDVQQDDA9XaW5DYXJkIFJlbGVhc2UwHhcNMjYxMTAzMTYyMTA5WhcNMjcxMTAzMTY0MTA5WjAaMRgwFgYDVQQDDA9XaW5DYXJkIFJlbGVhc2UwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCzY+dzMNsoNo23E6/F0aN6LlvA86E7yetD3PbYpoNFLK1eidDsCgHVrIjfr/L2WS7Jqzk1lxXk63/xL5ilk6FxUXYZrlomoqbiZ5F3u0oeZh9zaQlEne7EDBD6HNxAApZNAqqcbXMJObCOO36niVbQol8nlPO0qaAgee5EHvxFgmSgaBFyKWeuUGVGvtQeqf9WSP7L3MAlBoxcZJx0qMKGGc7VXBd6okIaQ4TZ5uMq4TiSVA87XFqReVFAgk0dFWgY72PeFvfKUXYZCmwEXtCxB8waIFTSfFSLZAf+8VOrO3gWMrZIKT8NjKZ3N5tYuSLglF3X5mdyPhiFN7SJGvoFAgMBAAGjRjBEMA4GA1UdDwEB/wQEAwIHgDATBgNVHSUEDDAKBggrBgEFBQcDAzAdBgNVHQ4EFgQU6AqUsoBK1zlUUxvb3La42wQ5szIwDQYJKoZIhvcNAQELBQADggEBAKwql/uBP2EPPnsoCvIFi2bGw6IGDfDmME97KkVhh3idbmo3sj0a3MV5edEtd3pMrVn6NfoncnAhekfFMSWJw8TEaLTtE6pbmE+oB/c8tWJSMpWMWyhohmH1TYa9D0PGEld0g8umZim49WhuKNkqRJOj1bxJ02UQxyN/1hhctrRLE8J+vUDlmHXUpye4WQBnx79NIcrV75N2PORfedyWhdJ2nrWTh8bqSrRe/NNfGtUjbesciltoTnvseMHH6KEtiYYcpAXRjgImbW28epQd8URE0sxNfk717CyEV9fC1DcAvzN1S/tNt5n0WiOuE3dPj8FcurPQYjLHsq9yNl3NFns=";
        using var certificate = new X509Certificate2(Convert.FromBase64String(releaseCertificate));
        using var key = certificate.GetRSAPublicKey() ?? throw new CryptographicException("Release certificate has no RSA key.");
        // The signature covers the raw manifest bytes, so any edit to the JSON, even whitespace,
        // fails here.
        if (!key.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Release manifest signature is invalid.");

        using var document = JsonDocument.Parse(manifest);
        var element = document.RootElement;
        var channel = element.GetProperty("channel").GetString();
        var files = element.GetProperty("files");
        if (files.ValueKind != JsonValueKind.Array || files.GetArrayLength() == 0 || string.IsNullOrWhiteSpace(channel))
            throw new InvalidDataException("Release manifest is incomplete.");
        // A manifest signed for another channel is rejected even when its signature is valid.
        if (ChannelConfig.Load(root).Channel != channel)
            throw new InvalidDataException("Release channel does not match.");
        foreach (var item in files.EnumerateArray())
        {
            var relative = item.GetProperty("path").GetString()
                ?? throw new InvalidDataException("Release path is missing.");
            var expected = item.GetProperty("sha256").GetString()
                ?? throw new InvalidDataException("Release hash is missing.");
            var absolute = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The separator check stops prefix matches. For example, with root C:\App and a file
            // at C:\AppData\x, StartsWith succeeds, but the character at root.Length is 'D', so
            // the path is rejected.
            if (!absolute.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                absolute.Length > root.Length && root[^1] != Path.DirectorySeparatorChar && absolute[root.Length] != Path.DirectorySeparatorChar)
                throw new InvalidDataException("Release manifest path is invalid.");
            using var file = File.OpenRead(absolute);
            // Hex output is uppercase, so the comparison ignores case to accept either form in the
            // manifest.
            var actual = Convert.ToHexString(SHA256.HashData(file));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Release file has changed: {relative}");
        }
    }
}
