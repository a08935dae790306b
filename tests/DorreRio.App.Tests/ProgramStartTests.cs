/*
 * Checks that ReleaseManifestVerifier.Verify throws FileNotFoundException when no manifest sits
 * beside the test binaries. When a manifest is present but its 256-byte signature does not verify,
 * it throws CryptographicException. The finally block removes both files so later runs start
 * without them.
 */
using System.Security.Cryptography;
using DorreRio.App.Services;

namespace DorreRio.App.Tests;

public class ProgramStartTests
{
    [Fact]
    public void TheStartRefusesAMissingManifestAndOneWhoseSignatureFails()
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, "release-manifest.json");
        var signature = Path.Combine(AppContext.BaseDirectory, "release-manifest.sig");
        Assert.Throws<FileNotFoundException>(ReleaseManifestVerifier.Verify);
        try
        {
            // A channel and a file list that would pass, so only the signature refuses it.
            File.WriteAllText(manifest, """{"channel":"default","files":[{"path":"DorreRio.App.Tests.dll","sha256":"00"}]}""");
            File.WriteAllBytes(signature, new byte[256]);
            Assert.Throws<CryptographicException>(ReleaseManifestVerifier.Verify);
        }
        finally
        {
            File.Delete(manifest);
            File.Delete(signature);
        }
    }
}
