/*
 * Maps every requested family to one of two Consolas face names, regular or bold, and serves the
 * matching TTF bytes from the Windows fonts folder when PdfSharp asks for them. Italic requests
 * fall back to the same faces, and the family name passed in is not consulted.
 */
using System;
using System.IO;
using PdfSharp.Fonts;

namespace PdvCliSitef.WPF.Services;

/// <summary>
/// Resolve os arquivos de fonte da fonte Consolas das fontes instaladas no Windows e
/// fornece os bytes do arquivo TTF para o PdfSharp.
/// </summary>
public sealed class ConsolasFontResolver : IFontResolver
{
    /// <summary>
    /// Nome da fonte monoespaçada utilizada na geração do PDF.
    /// </summary>
    private const string NomeFonte = "Consolas";

    /// <summary>
    /// Identificador interno da variação regular da fonte Consolas.
    /// </summary>
    private const string ConsolasRegular = $"{NomeFonte}#regular";

    /// <summary>
    /// Identificador interno da variação negrito da fonte Consolas.
    /// </summary>
    private const string ConsolasBold = $"{NomeFonte}#bold";

    /// <inheritdoc />
    /// <remarks>
    /// O <see cref="CupomPdfService"/> configura este resolvedor
    /// globalmente antes de desenhar o PDF.
    /// </remarks>
    public byte[] GetFont(string faceName)
    {
        // Any face name other than the bold identifier reads consola.ttf, so the regular file is
        // the default.
        var nomeArquivo = faceName == ConsolasBold ? "consolab.ttf" : "consola.ttf";
        var caminhoFonte = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            nomeArquivo);

        // File.ReadAllBytes throws if the file is absent from the fonts folder, and nothing here
        // catches it.
        return File.ReadAllBytes(caminhoFonte);
    }

    /// <inheritdoc />
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold ? ConsolasBold : ConsolasRegular);
}
