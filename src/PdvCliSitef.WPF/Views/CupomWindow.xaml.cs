/*
 * Shows receipt text in a window and can write it to a PDF file chosen in a save dialog, with a
 * default name that carries the time.
 */
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdvCliSitef.WPF.Views;

public partial class CupomWindow : FluentWindow
{
    public CupomWindow(string textoCupom)
    {
        InitializeComponent();
        TxtCupom.Text = textoCupom;
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    private void SalvarPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Arquivo PDF (*.pdf)|*.pdf",
            FileName = $"comprovante_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
        };

        // Cancelling the dialog returns without writing anything.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // Splitting on '\n' and trimming a trailing '\r' gives the same lines for both line-ending
        // styles. Empty lines are dropped before the PDF service gets them.
        var linhas = TxtCupom.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r'));

        Services.CupomPdfService.Salvar(linhas, dlg.FileName);
    }
}
