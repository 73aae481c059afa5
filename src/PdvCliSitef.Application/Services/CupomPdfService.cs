/*
 * Draws each receipt line in 10-point Consolas, from the top-left margin downward. A new page
 * opens when the running y passes the bottom limit, and the document is then saved to the given
 * path.
 */
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PdvCliSitef.Application.Services;

/// <summary>
/// Serializa as linhas de um cupom SiTef em um arquivo PDF monoespaçado,
/// preservando a formatação de colunas das linhas de tabela.
/// </summary>
public static class CupomPdfService
{
    public static void Salvar(IEnumerable<string> linhasCupom, string caminhoArquivo)
    {
        // The font resolver is process-wide and is set only when none exists, so a resolver
        // installed earlier wins.
        if (GlobalFontSettings.FontResolver is null)
            GlobalFontSettings.FontResolver = new ConsolasFontResolver();

        using var documento = new PdfDocument();
        var font = new XFont("Consolas", 10);

        PdfPage page = documento.AddPage();
        XGraphics gfx = XGraphics.FromPdfPage(page);

        double pageHeight = page.Height.Point;
        double pageWidth  = page.Width.Point;
        const double margemEsq   = 30;
        const double margemSup   = 30;
        double y = margemSup;

        foreach (var linha in linhasCupom)
        {
            // The check runs before drawing, so the bottom margin equals the top one, and a line
            // that starts just above the limit is still drawn.
            if (y > pageHeight - margemSup)
            {
                gfx.Dispose();
                page = documento.AddPage();
                gfx  = XGraphics.FromPdfPage(page);
                y    = margemSup;
            }

            var texto = LimparLinha(linha);
            var rect  = new XRect(margemEsq, y, pageWidth - margemEsq * 2, font.Height);
            gfx.DrawString(texto, font, XBrushes.Black, rect, XStringFormats.TopLeft);
            y += font.Height + 2;
        }

        gfx.Dispose();
        documento.Save(caminhoArquivo);
    }

    private static string LimparLinha(string linha)
    {
        // Remove aspas externas que o SiTef adiciona a cada linha de impressão
        if (linha.Length >= 2 && linha[0] == '"' && linha[^1] == '"')
            return linha[1..^1];
        return linha;
    }
}
