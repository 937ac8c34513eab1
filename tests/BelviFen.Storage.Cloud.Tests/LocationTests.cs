/*
 * Checks that OneDrive and Google Drive locations come back unchanged from their opaque id string,
 * and that each Parse refuses malformed or foreign ids with InvalidDataException.
 */
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Storage.Cloud.Tests;

public sealed class LocationTests
{
    [Fact]
    public void LocationsRoundTrip()
    {
        // The drive id is lower case and the item id upper case, so the round trip must keep each
        // case as given.
        var oneDrive = OneDriveLocation.Create("5a7d1e0c0ffee001", "5A7D1E0C0FFEE001!104");
        Assert.Equal(oneDrive, OneDriveLocation.Parse(oneDrive.OpaqueId));
        Assert.Equal("1AbC-_x", GoogleDriveLocation.Parse(new GoogleDriveLocation("1AbC-_x").OpaqueId).FileId);
    }

    /// <summary>
    /// Each value fails on its own: an empty string, a Google Drive id, and OneDrive ids with one
    /// part, three parts or a '*' in a part.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("gdrive:YQ")]
    [InlineData("onedrive:YQ")]
    [InlineData("onedrive:YQ.IA")]
    [InlineData("onedrive:YQ.YQ.YQ")]
    [InlineData("onedrive:Y*.YQ")]
    public void OneDriveLocationRefusesBadInput(string value)
        => Assert.Throws<InvalidDataException>(() => OneDriveLocation.Parse(value));

    /// <summary>
    /// The Google Drive parser refuses a OneDrive id as well as a malformed Google Drive id.
    /// </summary>
    [Theory]
    [InlineData("onedrive:YQ.YQ")]
    [InlineData("gdrive:IA")]
    public void GoogleDriveLocationRefusesBadInput(string value)
        => Assert.Throws<InvalidDataException>(() => GoogleDriveLocation.Parse(value));
}
