using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Mtp;
using Xunit;

namespace LanteZo.Tests.Windows;

public class MtpProviderTests
{
    [Fact]
    public void OnlyAStorageOrAFolderInItTakesTheTerminalsDeviceChanges()
    {
        // The terminal offers F7, F8, F2 and F5 onto a device where these capabilities are stated:
        // inside a storage, never on the device list or on a device's list of storages.
        var provider = new MtpProvider();
        var changes = LocationCapabilities.Write | LocationCapabilities.WriteChild | LocationCapabilities.CreateFolder
            | LocationCapabilities.Delete | LocationCapabilities.Rename | LocationCapabilities.NamingSafe;
        var folder = new Location("mtp", "Internal storage/DCIM", null, @"\\?\usb#vid_18d1&pid_4ee1#serial#{6ac27878-a6fa-4155-ba85-f98f491d4f33}");
        Assert.Equal(changes, provider.GetCapabilities(folder) & changes);
        Assert.True(provider.GetCapabilities(folder).HasFlag(LocationCapabilities.List));

        var storages = folder.WithPath("");
        Assert.Equal(LocationCapabilities.None, provider.GetCapabilities(storages) & changes);
        Assert.Equal(LocationCapabilities.None, provider.GetCapabilities(MtpProvider.Devices) & changes);
        Assert.Contains("storage", provider.ExplainUnavailable(storages, LocationCapabilities.WriteChild));
        Assert.Contains("devices", provider.ExplainUnavailable(MtpProvider.Devices, LocationCapabilities.Delete));
    }
}
