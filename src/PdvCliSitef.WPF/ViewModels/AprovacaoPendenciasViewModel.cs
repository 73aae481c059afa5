/*
 * Lists stored card sales that were approved but not finalized, and lets the operator finalize or
 * cancel each one through the command-line tool. Each load first imports a leftover approved
 * response file into the store, then rebuilds the list from the store. Each action asks the
 * operator to confirm, builds the tool's arguments from the stored sale and the configuration, and
 * runs the tool while its progress messages feed the operator message. On success the list is
 * reloaded. The Processando flag blocks a second action while one is running.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Application.Services;
using PdvCliSitef.Domain.Entities;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.Infrastructure.IntPos;

namespace PdvCliSitef.WPF.ViewModels;

/// <summary>
/// Read-only row wrapper that formats one stored pending sale for display and holds no state beyond
/// the model.
/// </summary>
public sealed class VendaPendenteItemViewModel
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public VendaPendenteItemViewModel(VendaPendenteConfirmacao model)
    {
        Model = model;
    }

    public VendaPendenteConfirmacao Model { get; }
    public string Id => Model.Id;
    public string DataHora => Model.CriadaEm.ToString("dd/MM/yyyy HH:mm:ss");
    /// <summary>
    /// Converts cents to currency in pt-BR, so 12345 becomes 123.45 and shows as R$ 123,45.
    /// </summary>
    public string Valor => (Model.ValorCentavos / 100m).ToString("C2", PtBr);
    public string NsuSitef => Model.NSUSitef;
    public string NsuHost => Model.NSUHost ?? string.Empty;
    public string Produto => string.IsNullOrWhiteSpace(Model.NomeProduto) ? "Venda TEF" : Model.NomeProduto!;
    public string Mensagem => string.IsNullOrWhiteSpace(Model.MensagemOperador)
        ? "Transacao aprovada e ainda nao finalizada."
        : Model.MensagemOperador!;
    /// <summary>
    /// True only when a product name, at least one of the two NSUs and a finalization code are all
    /// present. This picks the method text shown in the status column and in the confirmation
    /// dialog.
    /// </summary>
    public bool TemRespostaIntPosCompleta =>
        !string.IsNullOrWhiteSpace(Model.NomeProduto) &&
        (!string.IsNullOrWhiteSpace(Model.NSUHost) || !string.IsNullOrWhiteSpace(Model.NSUSitef)) &&
        !string.IsNullOrWhiteSpace(Model.CodigoFinalizacao);
    public string StatusConfirmacao => TemRespostaIntPosCompleta
        ? "Pronta para finalizar por CNF/NCN"
        : "Sem resposta IntPos completa; sera finalizada por recuperacao CliSiTef";
}

public partial class AprovacaoPendenciasViewModel : ObservableObject
{
    private readonly VendaPendenteStore _store;
    private readonly CliProcessRunner _cli;
    private readonly ConfiguracaoSitef _config;
    /// <summary>
    /// Used only to decode the response file read in ImportarRespostaOrfa.
    /// </summary>
    private readonly Encoding _latin1;

    /// <summary>
    /// PodeInteragir is raised again whenever Processando changes, so controls bound to it enable
    /// and disable together.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(PodeInteragir))]
    [ObservableProperty] private bool _processando;
    [ObservableProperty] private string _mensagemOperador = string.Empty;
    [NotifyPropertyChangedFor(nameof(TemComandoExecutado))]
    [ObservableProperty] private string _comandoExecutado = string.Empty;

    public ObservableCollection<VendaPendenteItemViewModel> Pendencias { get; } = new();
    public bool TemPendencias => Pendencias.Count > 0;
    public bool SemPendencias => !TemPendencias;
    public bool PodeInteragir => !Processando;
    public bool TemComandoExecutado => !string.IsNullOrWhiteSpace(ComandoExecutado);

    public AprovacaoPendenciasViewModel(VendaPendenteStore store, CliProcessRunner cli, ConfiguracaoSitef config)
    {
        _store = store;
        _cli = cli;
        _config = config;
        // The code-page provider is registered before GetEncoding is asked for the iso-8859-1
        // encoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _latin1 = Encoding.GetEncoding("iso-8859-1");

        // TemPendencias and SemPendencias are computed from the collection, so every Clear or Add
        // must raise them again or the bindings go stale.
        Pendencias.CollectionChanged += (_, __) =>
        {
            OnPropertyChanged(nameof(TemPendencias));
            OnPropertyChanged(nameof(SemPendencias));
        };
    }

    /// <summary>
    /// The import runs before Clear so that a sale just imported from the response file appears in
    /// the rebuilt list. The list is always rebuilt from the store, never patched.
    /// </summary>
    public void Carregar()
    {
        ImportarRespostaOrfa();
        Pendencias.Clear();

        foreach (var item in _store.ObterTodas())
            Pendencias.Add(new VendaPendenteItemViewModel(item));

        MensagemOperador = TemPendencias
            ? $"{Pendencias.Count} venda(s) pendente(s) de finalizacao."
            : "Nenhuma venda pendente de finalizacao.";
    }

    [RelayCommand]
    private void Atualizar() => Carregar();

    [RelayCommand]
    private async Task AprovarAsync(VendaPendenteItemViewModel? item)
    {
        await ConfirmarAsync(item, "aprovar");
    }

    [RelayCommand]
    private async Task NegarAsync(VendaPendenteItemViewModel? item)
    {
        await ConfirmarAsync(item, "negar");
    }

    /// <summary>
    /// Shared by both commands. acao is passed to the tool unchanged, and only "aprovar" gets the
    /// finalize title and the question icon.
    /// </summary>
    private async Task ConfirmarAsync(VendaPendenteItemViewModel? item, string acao)
    {
        // Returns without doing anything for a null item or while a run is already in progress, so
        // only one tool run is active at a time.
        if (item is null || Processando) return;

        var verbo = acao == "aprovar" ? "aprovar" : "negar";
        var titulo = acao == "aprovar" ? "Finalizar esta venda pendente no SiTef?" : "Cancelar esta venda pendente no SiTef?";
        var metodo = item.TemRespostaIntPosCompleta
            ? "Metodo: CNF/NCN por arquivo IntPos."
            : "Metodo: recuperacao via CliSiTef para queda antes da resposta IntPos.";
        var confirmacao = System.Windows.MessageBox.Show(
            $"{titulo}{System.Environment.NewLine}{System.Environment.NewLine}{metodo}{System.Environment.NewLine}Valor: {item.Valor}{System.Environment.NewLine}NSU SiTef: {item.NsuSitef}",
            "Aprovacao de Pendencia",
            System.Windows.MessageBoxButton.YesNo,
            acao == "aprovar" ? System.Windows.MessageBoxImage.Question : System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the dialog, leaves the sale untouched.
        if (confirmacao != System.Windows.MessageBoxResult.Yes) return;

        Processando = true;
        MensagemOperador = "Enviando " + verbo + " para o PdvCliSitef.exe...";

        try
        {
            // These options are always sent. The value goes as a whole number of cents, for
            // example 1050 for R$ 10,50.
            var args = new List<string>
            {
                "pendencia-venda",
                "--acao", acao,
                "--id", item.Id,
                "--valor", item.Model.ValorCentavos.ToString(),
                "--identificacao", item.Model.Identificacao,
                "--cupom-fiscal", item.Model.CupomFiscal
            };

            // Optional values are added only when they are not blank, so the tool never receives
            // an option with an empty value.
            if (!string.IsNullOrWhiteSpace(item.Model.NomeProduto))
                args.AddRange(new[] { "--produto", item.Model.NomeProduto });
            if (!string.IsNullOrWhiteSpace(item.Model.NSUSitef))
                args.AddRange(new[] { "--nsu-sitef", item.Model.NSUSitef });
            if (!string.IsNullOrWhiteSpace(item.Model.NSUHost))
                args.AddRange(new[] { "--nsu-host", item.Model.NSUHost });
            if (!string.IsNullOrWhiteSpace(item.Model.CodigoFinalizacao))
                args.AddRange(new[] { "--finalizacao", item.Model.CodigoFinalizacao });
            if (!string.IsNullOrWhiteSpace(item.Model.DataFiscal))
                args.AddRange(new[] { "--data-fiscal", item.Model.DataFiscal });
            if (!string.IsNullOrWhiteSpace(item.Model.HoraFiscal))
                args.AddRange(new[] { "--hora-fiscal", item.Model.HoraFiscal });
            if (!string.IsNullOrWhiteSpace(_config.IpSitef))
                args.AddRange(new[] { "--ip-sitef", _config.IpSitef });

            // Progress captures the UI synchronization context when it is created here, so the
            // tool's messages update MensagemOperador on the UI thread.
            var progress = new Progress<string>(msg => MensagemOperador = msg);
            var (comando, resultado) = await _cli.ExecutarAsync(args, progress);
            ComandoExecutado = comando;
            MensagemOperador = resultado.MensagemOperador;

            // Only the exact status "aprovada" counts as success and reloads the list. Any other
            // status shows Erro, or the operator message when Erro is null, and leaves the list as
            // it was.
            if (resultado.Status == "aprovada")
            {
                Carregar();
                System.Windows.MessageBox.Show(
                    resultado.MensagemOperador,
                    "Aprovacao de Pendencia",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    resultado.Erro ?? resultado.MensagemOperador,
                    "Aprovacao de Pendencia",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
        finally
        {
            // Reset in finally so that an exception from the tool call still re-enables the
            // screen.
            Processando = false;
        }
    }

    /// <summary>
    /// Reads the response file from the response directory. If it holds an accepted answer with
    /// both an NSU and a finalization code, it is stored as a pending sale. A missing directory
    /// setting or a missing file does nothing.
    /// </summary>
    private void ImportarRespostaOrfa()
    {
        if (string.IsNullOrWhiteSpace(_config.DiretorioResp)) return;

        var intPosPath = System.IO.Path.Combine(_config.DiretorioResp, "IntPos.001");
        if (!System.IO.File.Exists(intPosPath)) return;

        try
        {
            var campos = IntPosParser.Parse(System.IO.File.ReadAllText(intPosPath, _latin1));
            // Only field 009-000 equal to "0" or "00" is accepted. A missing field yields null,
            // which fails the pattern and returns.
            if (campos.GetValueOrDefault("009-000") is not ("0" or "00")) return;

            var nsuSitef = campos.GetValueOrDefault("013-000", string.Empty);
            var finalizacao = campos.GetValueOrDefault("027-000", string.Empty);
            if (string.IsNullOrWhiteSpace(nsuSitef) || string.IsNullOrWhiteSpace(finalizacao)) return;

            var identificacao = campos.GetValueOrDefault("001-000", string.Empty);
            // When the file carries an identification, an earlier stored sale with that id
            // supplies the creation time, value and fiscal coupon.
            var antigo = string.IsNullOrWhiteSpace(identificacao)
                ? null
                : _store.Obter(identificacao);

            // Receipt lines come from every field whose key starts with 029-, sorted by key with
            // surrounding quotes removed, so 029-001 comes before 029-002.
            var linhas = campos
                .Where(kv => kv.Key.StartsWith("029-", StringComparison.Ordinal))
                .OrderBy(kv => kv.Key)
                .Select(kv => kv.Value.Trim('"'))
                .ToList();

            // Id falls back to the NSU when there is no identification. The value is 0 when no
            // earlier sale exists, because it is not read from the file.
            _store.Adicionar(new VendaPendenteConfirmacao
            {
                Id = string.IsNullOrWhiteSpace(identificacao) ? nsuSitef : identificacao,
                CriadaEm = antigo?.CriadaEm ?? DateTime.Now,
                ValorCentavos = antigo?.ValorCentavos ?? 0,
                Identificacao = identificacao,
                CupomFiscal = antigo?.CupomFiscal ?? campos.GetValueOrDefault("002-000", string.Empty),
                NomeProduto = campos.GetValueOrDefault("010-000"),
                NSUSitef = nsuSitef,
                NSUHost = campos.GetValueOrDefault("012-000"),
                CodigoFinalizacao = finalizacao,
                MensagemOperador = campos.GetValueOrDefault("030-000", "Transacao aprovada pendente de confirmacao."),
                LinhasCupom = linhas
            });
        }
        catch
        {
            // arquivo de resposta pode estar incompleto; pendencia antiga segue como fallback
        }
    }
}
