/*
 * Writes receipt lines to a PDF, one row per line in 10-point Consolas, and starts a new page as
 * the current one fills. The font resolver is installed globally only when none is set, so later
 * calls and any other PdfSharp drawing in the process use it too.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace PdvCliSitef.WPF.Services;

/// <summary>
/// Gera o PDF do comprovante recebido do PDVCliSiTef.
/// </summary>
public static class CupomPdfService
{
    /// <summary>
    /// Salva as linhas do comprovante em um PDF com alinhamento monoespaçado em Consolas.
    /// </summary>
    /// <param name="linhasCupom">Linhas recebidas da linha de comando do PDVCliSiTef.</param>
    /// <param name="caminhoArquivo">Caminho completo de destino do arquivo PDF.</param>
    public static void Salvar(IEnumerable<string> linhasCupom, string caminhoArquivo)
    {
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new ConsolasFontResolver();

        using var documento = new PdfDocument();
        var fonte = new XFont("Consolas", 10);
        var pagina = documento.AddPage();
        var graficos = XGraphics.FromPdfPage(pagina);
        var alturaPagina = pagina.Height.Point;
        var larguraPagina = pagina.Width.Point;
        var y = 30d;

        foreach (var linha in linhasCupom)
        {
            // A 30-point margin is kept at top and bottom; the old page's graphics are disposed
            // before the new page is opened, since each XGraphics draws on one page.
            if (y > alturaPagina - 30d)
            {
                graficos.Dispose();
                graficos = XGraphics.FromPdfPage(documento.AddPage());
                y = 30d;
            }

            graficos.DrawString(
                LimparLinha(linha),
                fonte,
                XBrushes.Black,
                new XRect(30d, y, larguraPagina - 60d, fonte.Height),
                XStringFormats.TopLeft);
            // Rows advance by the font height plus 2 points of spacing.
            y += fonte.Height + 2d;
        }

        graficos.Dispose();
        documento.Save(caminhoArquivo);
    }

    /// <summary>
    /// Remove apenas delimitador externo quando a linha inteira vem entre aspas.
    /// </summary>
    /// <remarks>
    /// Isso preserva espaço o suficiente para manter linhas alinhadas do tipo
    /// <c>DIVERSOS ADM....... 0065</c>, sem compactar valores e tokens do cupom.
    /// </remarks>
    private static string LimparLinha(string linha)
        => linha.Length >= 2 && linha[0] == '"' && linha[^1] == '"'
            ? linha[1..^1]
            : linha;
}
