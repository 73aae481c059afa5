/*
 * Maps every requested font family to a Consolas face, picking the bold face when bold is asked
 * and ignoring italic. When PDFsharp asks for that face's bytes, it loads the TTF file from the
 * system fonts folder.
 */
using System.IO;
using PdfSharp.Fonts;

namespace PdvCliSitef.Application.Services;

public sealed class ConsolasFontResolver : IFontResolver
{
    private const string NomeFonte = "Consolas";

    private const string ConsolasRegular = "Consolas#regular";
    private const string ConsolasBold    = "Consolas#bold";

    public byte[]? GetFont(string faceName)
    {
        var fontFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var fileName = faceName == ConsolasBold ? "consolab.ttf" : "consola.ttf";
        // File.ReadAllBytes throws if the file is absent; there is no fallback face.
        return File.ReadAllBytes(Path.Combine(fontFolder, fileName));
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var faceName = isBold ? ConsolasBold : ConsolasRegular;
        return new FontResolverInfo(faceName);
    }
}
