/*
 * Places an installer and a version file in the update folder that the replacement server serves,
 * then runs a manual check and reads the resulting state of the UpdateService singleton. One test
 * publishes the installer's real SHA-256 and expects a verified, complete download; the other
 * publishes a non-matching hash and expects a failure with the user-facing message.
 */
using System.Security.Cryptography;
using Teltalin.Core;
using Xunit;

namespace Teltalin.Tests;

/// <summary>Update checks against the replacement file host; AutoUpdate stays off, so no installer starts.</summary>
public class UpdateServiceTests : ServerTest
{
    /// <summary>
    /// The random content gives every installer a different hash, and the first two bytes give it
    /// the MZ signature.
    /// </summary>
    private static byte[] Installer()
    {
        // At least 1 MiB and an MZ header, as a real Windows program has.
        var bytes = new byte[1024 * 1024 + 10];
        Random.Shared.NextBytes(bytes);
        bytes[0] = (byte)'M';
        bytes[1] = (byte)'Z';
        return bytes;
    }

    private static void Publish(string version, byte[] installer, string hash)
    {
        File.WriteAllBytes(Path.Combine(TestSetup.UpdateDir, "teltalin.exe"), installer);
        // The version goes on the first line, then the hash line, then the release notes that the
        // service exposes as Notes.
        File.WriteAllText(Path.Combine(TestSetup.UpdateDir, "version.txt"), $"{version}\nsha256={hash}\nOpravy chýb.\n");
    }

    [Fact]
    public async Task NewVersionIsFoundDownloadedAndVerified()
    {
        var installer = Installer();
        // Hex of the installer's real SHA-256 digest, so verification of the download succeeds.
        Publish("90.1.0", installer, Convert.ToHexString(SHA256.HashData(installer)));
        string? ready = null;
        // Raised on the singleton with the version once the verified download is ready.
        UpdateService.Instance.UpdateReady += v => ready = v;

        await UpdateService.Instance.CheckAsync(manual: true);

        Assert.Equal(UpdateState.Ready, UpdateService.Instance.State);
        Assert.Equal("90.1.0", ready);
        Assert.Equal("Opravy chýb.", UpdateService.Instance.Notes);
        Assert.Equal(100, UpdateService.Instance.Progress);
    }

    [Fact]
    public async Task AnInstallerWithTheWrongHashIsRefused()
    {
        // The published hash differs from the installer's digest, so the downloaded file fails
        // verification.
        Publish("90.2.0", Installer(), new string('0', 64));

        await UpdateService.Instance.CheckAsync(manual: true);

        Assert.Equal(UpdateState.Failed, UpdateService.Instance.State);
        Assert.Equal("Stiahnutý inštalátor je poškodený. Skúsi sa to znova neskôr.", UpdateService.Instance.Error);
    }
}
