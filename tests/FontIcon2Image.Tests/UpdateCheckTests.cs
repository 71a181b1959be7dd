/*
 * Checks that UpdateCheck.Read accepts a leading v, fills a missing build with 0, falls back to
 * ProductPage for a page host that merely begins with the site's, and throws FormatException for a
 * non-numeric version. It also checks that IsNewer ignores the revision.
 */
using FontIcon2Image.Services;

namespace FontIcon2Image.Tests;

public class UpdateCheckTests
{
    [Fact]
    public void Read_TakesTheVersionWithOrWithoutAV()
    {
        var (tagged, page) = UpdateCheck.Read("""{"version": "v1.4", "page": "https://vendor.example/iconalive/1.4"}""");
        // "v1.4" reads as 1.4.0, with the build filled in as zero.
        Assert.Equal(new Version(1, 4, 0), tagged);
        Assert.Equal("https://vendor.example/iconalive/1.4", page);
        Assert.Equal(new Version(2, 0, 1), UpdateCheck.Read("""{"version": "2.0.1"}""").Version);
    }

    [Fact]
    public void Read_IgnoresAPageOffTheSite() =>
        Assert.Equal(UpdateCheck.ProductPage,
            UpdateCheck.Read("""{"version": "1.4", "page": "https://vendor.example.evil.test/"}""").PageUrl);

    [Fact]
    public void Read_RefusesAFileThatNamesNoVersion() =>
        Assert.Throws<FormatException>(() => UpdateCheck.Read("""{"version": "latest"}"""));

    [Fact]
    public void IsNewer_LooksOnlyAtMajorMinorAndBuild()
    {
        Assert.True(UpdateCheck.IsNewer(new Version(1, 1), new Version(1, 0, 9)));
        Assert.False(UpdateCheck.IsNewer(new Version(1, 0, 0, 7), new Version(1, 0)));
    }
}
