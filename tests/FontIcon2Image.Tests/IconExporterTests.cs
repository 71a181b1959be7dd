/*
 * Checks that export file names are lowered, hyphenated and get a fallback when blank, and that
 * IcoSizes drops repeats and sizes above the 256 an ICO can hold.
 */
using FontIcon2Image.Services;

namespace FontIcon2Image.Tests;

public class IconExporterTests
{
    [Fact]
    public void SizedFileName_MakesTheNameSafeForAFile() =>
        Assert.Equal("arrow-up-right-32.png", IconExporter.SizedFileName(" Arrow up/right ", 32, "png"));

    [Fact]
    public void IcoFileName_NamesANamelessIcon() => Assert.Equal("icon.ico", IconExporter.IcoFileName("  "));

    [Fact]
    public void IcoSizes_KeepsEachSizeAnIcoCanHoldOnce() =>
        Assert.Equal([16, 256], IconExporter.IcoSizes([16, 512, 256, 16]));
}
