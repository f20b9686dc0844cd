/*
 * Checks settings kept in the per-user settings file: the capture policy, the cleanup settings
 * with their enabled switch, and the device id, which is stored once. It also checks that an
 * identity file is recreated when unreadable and then read back unchanged. Tests that change
 * shared settings restore the defaults in finally blocks. The collection name groups this class
 * with SyncTests, which also reads the file.
 */
using System.Text.Json.Nodes;
using AnyPaste.Core.Sync;
using Xunit;

namespace AnyPaste.Core.Tests;

[Collection("Settings file")]
public sealed class SettingsTests
{
    [Fact]
    public void CapturePolicyRoundTripsAndFiltersByTypeAndSize()
    {
        try
        {
            // The test starts from the defaults, which refuse File items.
            Assert.Equal(new CapturePolicy(), CapturePolicy.Load());
            Assert.False(CapturePolicy.Load().Allows(PasteType.File));

            new CapturePolicy { AllowText = false, AllowFiles = true, MaxItemBytes = 4 }.Store();
            var policy = CapturePolicy.Load();

            Assert.Equal(new CapturePolicy { AllowText = false, AllowFiles = true, MaxItemBytes = 4 }, policy);
            // With text turned off and a 4-byte limit, only the "a.b" URL passes: "hi" is text,
            // and "long.example" is over the limit.
            var kept = policy.Filter([PasteItem.MakeText("hi"), PasteItem.MakeUrl("a.b"), PasteItem.MakeUrl("long.example")]);
            Assert.Equal(["a.b"], kept.Select(i => i.Url));

            // A partly written entry keeps the defaults of the keys it lacks.
            SettingsStore.Update(o => o["capturePolicy"] = new JsonObject { ["files"] = true });
            Assert.Equal(new CapturePolicy { AllowFiles = true }, CapturePolicy.Load());
        }
        finally
        {
            // Restores the default policy for the tests and runs that follow.
            new CapturePolicy().Store();
        }
    }

    [Fact]
    public void CleanupSettingsReportZeroLimitsWhileDisabled()
    {
        try
        {
            new CleanupSettings { MaxAgeDays = 3, MaxStorageBytes = 1000 }.Store(enabled: true);
            Assert.True(CleanupSettings.IsEnabled);
            Assert.Equal(new CleanupSettings { MaxAgeDays = 3, MaxStorageBytes = 1000 }, CleanupSettings.Load());

            new CleanupSettings { MaxAgeDays = 3, MaxStorageBytes = 1000 }.Store(enabled: false);
            Assert.False(CleanupSettings.IsEnabled);
            // While cleanup is disabled, Load reports zero limits even though 3 and 1000 were
            // stored.
            Assert.Equal(new CleanupSettings { MaxAgeDays = 0, MaxStorageBytes = 0 }, CleanupSettings.Load());
        }
        finally
        {
            // Leaves cleanup enabled with its default limits.
            new CleanupSettings().Store(enabled: true);
        }
    }

    [Fact]
    public void DeviceIdentityIsStoredOnceInTheSettingsFile()
    {
        var id = DeviceIdentity.AppInstanceId;

        // Reading the id twice gives the same value, so it is made once and then kept.
        Assert.Equal(id, DeviceIdentity.AppInstanceId);
        Assert.Equal(id, SettingsStore.Load()["appInstanceId"]!.GetValue<string>());
        Assert.True(Guid.TryParse(id, out _));
        Assert.Equal(id.ToUpperInvariant(), id);

        // An update that can't read the file leaves it as it is.
        using (new FileStream(AppPaths.SettingsPath, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => SettingsStore.Update(o => o["unsaved"] = 1));
        // The id written earlier survives the failed update.
        Assert.Equal(id, SettingsStore.Load()["appInstanceId"]!.GetValue<string>());
    }

    [Fact]
    public void IdentityIsKeptAcrossLoadsAndMintedAfreshOverAnUnreadableFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "identity.json");
        // One content is truncated JSON and the other has keys of the wrong type; both count as
        // unreadable.
        foreach (var content in new[] { "{", """{"sign":1,"crypt":2}""" })
        {
            File.WriteAllText(path, content);
            // The first load replaces the bad file with a new identity, and the second must read
            // that same identity back.
            using var minted = SecureIdentity.LoadOrCreate(path);
            using var loaded = SecureIdentity.LoadOrCreate(path);
            Assert.Equal(minted.SignPublicKeyDer, loaded.SignPublicKeyDer);
        }
    }
}
