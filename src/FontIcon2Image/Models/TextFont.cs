using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Markup;
using System.Windows.Media;

namespace FontIcon2Image.Models;

/// <summary>
/// A typeface offered by the “Add text” picker. <paramref name="Family"/> is a resolved, directly
/// usable <see cref="System.Windows.Media.FontFamily"/> — bundled ones point into ./TextFonts/,
/// installed ones go through <see cref="System.Windows.Media.Fonts.SystemFontFamilies"/> — and
/// <paramref name="Bundled"/> tells the two apart. Built once; every lookup reuses it.
/// </summary>
public sealed record TextFont(string Name, FontFamily Family, bool Bundled)
{
    /// <summary>
    /// The trailing separator keeps the folder as the base URI, so "./#Name" resolves inside
    /// TextFonts rather than against its parent. When GetDirectoryName yields null, the app base
    /// directory is used instead.
    /// </summary>
    static readonly Uri FolderUri = new Uri(Path.Combine(Path.GetDirectoryName(typeof(TextFont).Assembly.Location) ?? AppContext.BaseDirectory, "TextFonts") + Path.DirectorySeparatorChar);

    /// <summary>
    /// Null until Installed is first read; after that, every read reuses the same list.
    /// </summary>
    static IReadOnlyList<TextFont> _installed;
    /// <summary>
    /// Built on first read from Included and Installed, so the installed fonts are enumerated at
    /// that point too.
    /// </summary>
    static IReadOnlyList<object> _menu;

    /// <summary>
    /// The bundled typefaces, loaded from the TextFonts folder, in name order.
    /// </summary>
    public static IReadOnlyList<TextFont> Included { get; } = new[] { "Poppins", "Lato", "DM Serif Display", "Abril Fatface", "Bebas Neue", "Anton", "Archivo Black", "Bangers", "Lobster", "Pacifico", "Permanent Marker", "Kalam", "Space Mono", "Press Start 2P" }
        .Order(System.StringComparer.CurrentCultureIgnoreCase)
        .Select(name => new TextFont(name, new FontFamily(FolderUri, "./#" + name), Bundled: true))
        .ToList();

    /// <summary>The typeface a fresh text box starts in.</summary>
    public static TextFont Default => Included.First(f => f.Name == "Poppins");

    /// <summary>
    /// The machine's installed typefaces, de-duplicated by name and sorted in current-culture
    /// case-insensitive order; built on first use. Whether one may be bundled
    /// with the app is on its foundry's license — hence the “Your installed fonts (check each
    /// one's license)” header <see cref="MenuItems"/> puts above this group.
    /// </summary>
    public static IReadOnlyList<TextFont> Installed => _installed ??= System.Windows.Media.Fonts.SystemFontFamilies
        .Select(f => new TextFont(DisplayName(f), f, Bundled: false))
        .Where(f => f.Name.Length > 0)
        .DistinctBy(f => f.Name)
        .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>
    /// The font dropdown's flat list: a header row (a <see cref="FontMenuHeader"/>, computed as
    /// <c>IsHeader == true</c>) before the bundled fonts, then another before the installed ones.
    /// Built on first use.
    /// </summary>
    public static IReadOnlyList<object> MenuItems => _menu ??=
    [
        new FontMenuHeader("Included fonts (free for commercial use)"),
        .. Included,
        new FontMenuHeader("Your installed fonts (check each one's license)"),
        .. Installed,
    ];

    /// <summary>Resolves a (bundled?, name) record back to its TextFont, falling back to the other set, then to <see cref="Default"/>.</summary>
    public static TextFont Find(string name, bool bundled) =>
        (bundled ? Included : Installed).FirstOrDefault(f => f.Name == name)
        ?? Included.Concat(Installed).FirstOrDefault(f => f.Name == name)
        ?? Default;

    /// <summary>
    /// Prefers the en-US family name and otherwise uses Source. Installed drops any name that comes
    /// out empty.
    /// </summary>
    static string DisplayName(FontFamily family) =>
        family.FamilyNames.TryGetValue(XmlLanguage.GetLanguage("en-us"), out var name) ? name : family.Source;

    /// <summary>
    /// Both row types expose IsHeader, so the dropdown can tell headers from fonts without checking
    /// types.
    /// </summary>
    public bool IsHeader => false;
    /// <summary>
    /// WPF shows this text for a row that has no template.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// A group header in the font dropdown's flat list — <see cref="TextFont.MenuItems"/> carries
/// one before the bundled fonts and one before the installed ones.
/// </summary>
public sealed record FontMenuHeader(string Title)
{
    public bool IsHeader => true;
    public override string ToString() => Title;
}
