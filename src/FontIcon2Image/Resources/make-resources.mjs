// Makes the icon fonts (Fonts), their glyph lists (Glyphs) and the text fonts (TextFonts) that the program
// embeds and ships, from the packages in package.json. The project file runs it in this folder before the first build.
import fs from 'node:fs';
import path from 'node:path';
import * as fontkit from 'fontkit';
import wawoff2 from 'wawoff2';

const read = file => fs.readFileSync(path.join('node_modules', file));
const readJson = file => JSON.parse(read(file));
for (const folder of ['Fonts', 'Glyphs', 'TextFonts'])
    fs.mkdirSync(folder, { recursive: true });

/** Writes an icon font into Fonts under the name IconFont gives it (as TTF, which WPF reads) and opens it. */
async function iconFont(source, file) {
    let data = read(source);
    if (source.endsWith('.woff2'))
        data = Buffer.from(await wawoff2.decompress(data));
    fs.writeFileSync(path.join('Fonts', file), data);
    return fontkit.create(data);
}

/** Writes a glyph list of [name, code point] entries, keeping those whose code point the font has. */
function glyphList(list, font, entries) {
    const glyphs = entries
        .filter(([, code]) => font.hasGlyphForCodePoint(code))
        .map(([name, code]) => ({ name, hex: code.toString(16) }));
    if (glyphs.length === 0)
        throw new Error(`The glyph list ${list} came out empty.`);
    fs.writeFileSync(path.join('Glyphs', `${list}.json`), JSON.stringify(glyphs));
}

/** The entries of a style sheet's `.prefix-name:before { content: "\f000" }` rules; one rule may name several. */
function cssGlyphs(file, prefix) {
    const entries = [];
    for (const [, selectors, hex] of read(file).toString().matchAll(/([^{}]+)\{\s*content:\s*"\\([0-9a-fA-F]+)"/g))
        for (const [, name] of selectors.matchAll(new RegExp(`\\.${prefix}-([\\w-]+):{1,2}before`, 'g')))
            entries.push([name, parseInt(hex, 16)]);
    return entries;
}

// Material Symbols reach their glyphs through ligatures: each name shapes to one glyph, whose code point the
// cmap gives (the first one, since the letters also map to their own glyphs).
const rounded = await iconFont('material-symbols/material-symbols-rounded.woff2', 'MaterialSymbolsRounded.ttf');
await iconFont('material-symbols/material-symbols-outlined.woff2', 'MaterialSymbolsOutlined.ttf');
await iconFont('material-symbols/material-symbols-sharp.woff2', 'MaterialSymbolsSharp.ttf');
const codeOfGlyph = new Map();
for (const code of rounded.characterSet) {
    const id = rounded.glyphForCodePoint(code).id;
    if (!codeOfGlyph.has(id))
        codeOfGlyph.set(id, code);
}
const symbolNames = [...read('material-symbols/index.d.ts').toString().matchAll(/^\s*"([^"]+)",?$/gm)].map(m => m[1]);
glyphList('material-symbols', rounded, symbolNames.flatMap(name => {
    const glyphs = rounded.layout(name).glyphs;
    return glyphs.length === 1 && codeOfGlyph.has(glyphs[0].id) ? [[name, codeOfGlyph.get(glyphs[0].id)]] : [];
}));

glyphList('material-design-icons', await iconFont('@mdi/font/fonts/materialdesignicons-webfont.ttf', 'materialdesignicons-webfont.ttf'),
    cssGlyphs('@mdi/font/css/materialdesignicons.css', 'mdi'));
glyphList('font-awesome-4', await iconFont('font-awesome/fonts/fontawesome-webfont.ttf', 'fontawesome-webfont.ttf'),
    cssGlyphs('font-awesome/css/font-awesome.css', 'fa'));
glyphList('entypo', await iconFont('@react-native-vector-icons/entypo/fonts/Entypo.ttf', 'entypo.ttf'),
    Object.entries(readJson('@react-native-vector-icons/entypo/glyphmaps/Entypo.json')));
glyphList('tabler', await iconFont('@tabler/icons-webfont/dist/fonts/tabler-icons.ttf', 'tabler-icons.ttf'),
    cssGlyphs('@tabler/icons-webfont/dist/tabler-icons.css', 'ti'));
glyphList('tabler-filled', await iconFont('@tabler/icons-webfont/dist/fonts/tabler-icons-filled.ttf', 'tabler-icons-filled.ttf'),
    cssGlyphs('@tabler/icons-webfont/dist/tabler-icons-filled.css', 'ti'));

// The Phosphor weights share one list; a name such as "folder, folder-notch" gives each alias its own entry.
const phosphor = await iconFont('@phosphor-icons/web/src/regular/Phosphor.ttf', 'Phosphor.ttf');
for (const weight of ['Thin', 'Light', 'Bold', 'Fill'])
    await iconFont(`@phosphor-icons/web/src/${weight.toLowerCase()}/Phosphor-${weight}.ttf`, `Phosphor-${weight}.ttf`);
glyphList('phosphor', phosphor, readJson('@phosphor-icons/web/src/regular/selection.json').icons
    .flatMap(({ properties: { name, code } }) => name.split(',').map(alias => [alias.trim(), code])));

// One Fluent font holds both styles; the names' endings tell them apart.
const fluentFile = '@fluentui/react-icons/lib/utils/fonts/FluentSystemIcons-Resizable';
const fluent = await iconFont(`${fluentFile}.ttf`, 'FluentSystemIcons-Resizable.ttf');
const fluentGlyphs = Object.entries(readJson(`${fluentFile}.json`));
for (const style of ['Regular', 'Filled'])
    glyphList(`fluent-${style.toLowerCase()}`, fluent, fluentGlyphs
        .filter(([name]) => name.endsWith(style))
        .map(([name, code]) => [name.slice(0, -style.length), code]));

// The text fonts, named as in TextFont.Included; WPF finds each in the folder by its family name.
const textFonts = ['Poppins', 'Lato', 'DM Serif Display', 'Abril Fatface', 'Bebas Neue', 'Anton', 'Archivo Black',
    'Bangers', 'Lobster', 'Pacifico', 'Permanent Marker', 'Kalam', 'Space Mono', 'Press Start 2P'];
const textFiles = textFonts.map(name => `${name.toLowerCase().replaceAll(' ', '-')}/400Regular/${name.replaceAll(' ', '')}_400Regular.ttf`);
for (const file of [...textFiles, 'poppins/700Bold/Poppins_700Bold.ttf'])
    fs.copyFileSync(path.join('node_modules/@expo-google-fonts', file), path.join('TextFonts', path.basename(file)));
