/*
 * Turns the raw argument list of the command-line tool into one immutable CliArgs record that
 * describes the chosen command and its options, or into an error message. Parse looks only at the
 * first argument to pick the command. It then hands the whole list to a per-command parser, which
 * walks the remaining tokens from index 1 and consumes the following token for options that take a
 * value. Each per-command parser rejects unknown tokens, checks required options and ranges after
 * its loop, and fills only the properties that command uses. Failures go through Erro, so callers
 * must test the error string rather than the record, which is never null.
 */
using System.Collections.Generic;
using PdvCliSitef.Domain.Enums;

namespace PdvCliSitef.CLI.Cli;

/// <summary>
/// Argumentos de linha de comando parseados para o CLI.
///
/// Formato:
///   PdvCliSitef.exe &lt;comando&gt; [opções]
///
/// Comandos:
///   venda          — realiza pagamento TEF no cartão
///   pix            — realiza pagamento via PIX / carteira digital
///   cancelamento   — cancela transação TEF anterior
///   cancelamento-pix — cancela transação PIX anterior por identificação
///   reimpressao    — reimprime cupom de transação anterior
///   pendencia-venda — confirma/desfaz uma venda TEF pendente
///   consultar-pendencias — consulta pendências enxergadas pela CliSiTef
///   ativacao       — ativa (registra) o terminal no Autorizador de Segurança
///   desativacao    — revoga e desvincula esta instalação do terminal
///   health         — consulta se o terminal está ativo e o PDVSiTef aberto
///
/// Opções de venda:
///   --valor &lt;centavos&gt;       valor em centavos inteiros, ex: 1500 = R$ 15,00
///   --tipo debito|credito      tipo do cartão; default: debito
///   --parcelas &lt;1..18&gt;       parcelamento loja no crédito
///   --output &lt;arquivo&gt;       grava JSON do resultado no arquivo informado
///
/// Opções de cancelamento:
///   --valor &lt;centavos&gt;       valor obrigatório
///   --nsu-sitef &lt;nsu&gt;        NSU da transação original (opcional)
///   --tipo debito|credito      tipo do cartão
///   --output &lt;arquivo&gt;       grava JSON do resultado no arquivo informado
///
/// Opções de pendencia-venda:
///   --acao aprovar|negar       ação sobre a pendência
///   --id &lt;id&gt;                identificador da pendencia
///
/// Opções de ativacao:
///   --activation-code-stdin    lê o código de ativação da primeira linha do stdin;
///                              obrigatório apenas na primeira ativação
///   --serial-number &lt;sn&gt;     número de série do PIN pad (obrigatório)
///   --output &lt;arquivo&gt;       grava JSON do resultado no arquivo informado
///
/// Opções de desativacao:
///   --output &lt;arquivo&gt;       grava JSON do resultado no arquivo informado
///
/// Opções de consultar-pendencias:
///   --ip-sitef &lt;host&gt;        IP do servidor SiTef usado na consulta
///   --output &lt;arquivo&gt;       grava JSON do resultado no arquivo informado
///
/// Opções de reimpressao:
///   --nsu-sitef &lt;nsu&gt;        NSU da transação a reimprimir
///   --output &lt;arquivo&gt;       grava JSON do resultado no arquivo informado
///
/// Exemplos:
///   PdvCliSitef.exe venda --valor 1500
///   PdvCliSitef.exe venda --valor 30000 --parcelas 3
///   PdvCliSitef.exe pix --valor 5000
///   PdvCliSitef.exe cancelamento --valor 1500
///   PdvCliSitef.exe reimpressao
/// </summary>
public sealed record CliArgs
{
    /// <summary>
    /// The command to run. It is only meaningful when the error string is null: on a failed parse
    /// it is Venda, taken from the shared Vazio record, except for an unknown command, which yields
    /// Ajuda.
    /// </summary>
    public CliComando Comando { get; init; }

    /// <summary>
    /// The venda, pix, cancelamento and cancelamento-pix commands reject a zero or negative amount.
    /// The pendencia-venda command keeps whatever --valor gave, and 0 when the option is omitted.
    /// </summary>
    public long                  ValorCentavos     { get; init; }
    /// <summary>
    /// Only venda and cancelamento fill this. Venda turns CreditoVista into
    /// CreditoParceladoEstabelecimento when more than one installment is asked for; cancelamento
    /// never does. Every other command leaves the enum's default value.
    /// </summary>
    public TipoPagamento         TipoPagamento     { get; init; }
    /// <summary>
    /// Starts at 1, so every command that never reads --parcelas still carries a single
    /// installment. Venda additionally keeps it within 1..18.
    /// </summary>
    public int                   NumeroParcelas    { get; init; } = 1;
    /// <summary>
    /// The path from --output, stored exactly as typed. Nothing checks whether it exists or can be
    /// written while parsing.
    /// </summary>
    public string?               ArquivoOutput     { get; init; }
    /// <summary>
    /// Set by the value-less --pendenciar-confirmacao flag, which only venda accepts.
    /// </summary>
    public bool                  PendenciarConfirmacao { get; init; }
    /// <summary>
    /// The original transaction NSU for cancelamento and reimpressao, kept as text and null when
    /// omitted. The pendencia-venda command stores its own --nsu-sitef in NsuSitefPendencia
    /// instead.
    /// </summary>
    public string?               NsuSitef          { get; init; }
    public string?               Documento         { get; init; }
    /// <summary>
    /// The raw --data text for cancelamento-pix. The DDMMAAAA shape named in the messages is not
    /// checked here.
    /// </summary>
    public string?               DataTransacao     { get; init; }
    /// <summary>
    /// Set only by pendencia-venda, and then always lower case: either "aprovar" or "negar".
    /// </summary>
    public string?               AcaoPendencia     { get; init; }
    public string?               IdPendencia       { get; init; }
    /// <summary>
    /// These pending-sale fields are copied verbatim from their options with no format checks and
    /// stay null when omitted. Only AcaoPendencia and IdPendencia are required.
    /// </summary>
    public string?               IdentificacaoPendencia { get; init; }
    public string?               CupomFiscalPendencia { get; init; }
    public string?               DataFiscalPendencia { get; init; }
    public string?               HoraFiscalPendencia { get; init; }
    public string?               NomeProdutoPendencia { get; init; }
    public string?               NsuSitefPendencia { get; init; }
    public string?               NsuHostPendencia { get; init; }
    public string?               CodigoFinalizacaoPendencia { get; init; }
    /// <summary>
    /// Shared by pendencia-venda and consultar-pendencias, and optional in both.
    /// </summary>
    public string?               IpSitef           { get; init; }
    /// <summary>
    /// Required and non-blank for ativacao; no other command sets it.
    /// </summary>
    public string?               NumeroSeriePinpad { get; init; }
    /// <summary>
    /// Only records that the caller asked for the activation code to come from stdin. Parsing
    /// itself never reads stdin.
    /// </summary>
    public bool                  LerCodigoAtivacaoStdin { get; init; }

    // ── Ajuda ─────────────────────────────────────────────────────────────

    public static string Ajuda => """
        Uso: PdvCliSitef.exe <comando> [opções]

        COMANDOS
          venda                Processa um pagamento TEF no cartao
          pix                  Processa um pagamento PIX / carteira digital
          cancelamento         Cancela uma transação TEF anterior
          cancelamento-pix     Cancela uma transação PIX anterior
          reimpressao          Reimprime o cupom de uma transação
          consultar-pendencias Consulta pendências enxergadas pela CliSiTef no terminal
          ativacao             Ativa (registra) o terminal no Autorizador de Segurança
          desativacao          Revoga e desvincula esta instalação do terminal
          health               Consulta se o terminal esta ativo e o PDVSiTef aberto
          --help / -h          Exibe esta ajuda

        OPÇÕES DO COMANDO 'venda'
          --valor <centavos>   Valor em centavos inteiros  (obrigatório)
                               Ex: --valor 1500  →  R$ 15,00
          --output <arquivo>   Grava o resultado JSON no arquivo especificado

        OPÇÕES DO COMANDO 'pix'
          --valor <centavos>   Valor em centavos inteiros  (obrigatório)
          --output <arquivo>   Grava o resultado JSON no arquivo especificado

        OPÇÕES DO COMANDO 'cancelamento'
          --valor <centavos>   Valor em centavos inteiros  (obrigatório)
          --nsu-sitef <nsu>    NSU SiTef da transação original (opcional;
                               omitir cancela a última transação aprovada)
          --output <arquivo>   Grava o resultado JSON no arquivo especificado

        OPÇÕES DO COMANDO 'cancelamento-pix'
          --valor <centavos>   Valor em centavos inteiros  (obrigatório)
          --documento <doc>    NSU ou identificador da transação PIX original (obrigatório)
          --data <DDMMAAAA>    Data da transação original no formato DDMMAAAA (obrigatório)
          --output <arquivo>   Grava o resultado JSON no arquivo especificado

        OPÇÕES DO COMANDO 'reimpressao'
          --nsu-sitef <nsu>    NSU SiTef para reimprimir transação específica (opcional;
                               omitir reimprime a última transação)
          --output <arquivo>   Grava o resultado JSON no arquivo especificado

        OPÇÕES DO COMANDO 'ativacao'
          --serial-number <sn> Número de série do PIN pad (obrigatório).
                               Obtém o token na API de ativação e grava
                               TokenRegistro em CONFITLS.INI (TLS Gwp).
          --activation-code-stdin
                               Lê o código de ativação da primeira linha do stdin.
                               Obrigatório apenas na primeira ativação.
          --output <arquivo>   Grava o resultado JSON no arquivo especificado

        OPÇÕES DO COMANDO 'desativacao'
          --output <arquivo>   Grava o resultado JSON no arquivo especificado

        TIPO DE CARTAO
          venda/cancelamento aceitam: --tipo debito | credito
          venda credito aceita: --parcelas <1..18> (parcelamento loja)
          Quando omitido, usa debito.

        STDOUT   JSON do resultado (parseável pelo sistema integrador)
        STDERR   Progresso em tempo real (pode ser descartado com 2>nul)

        CÓDIGOS DE SAÍDA
          0  Transação aprovada / operação concluída
          1  Transação negada
          2  Operação cancelada (Ctrl+C)
          3  Erro de comunicação / argumento inválido

        EXEMPLOS
          PdvCliSitef.exe venda --valor 1500
          PdvCliSitef.exe venda --valor 30000 --output C:\PDV\r.json
          PdvCliSitef.exe pix --valor 5000
          PdvCliSitef.exe cancelamento --valor 1500
          PdvCliSitef.exe cancelamento --valor 1500 --nsu-sitef 123456789
          PdvCliSitef.exe cancelamento-pix --valor 5000 --documento 123456 --data 17062026
          PdvCliSitef.exe reimpressao
          PdvCliSitef.exe reimpressao --nsu-sitef 123456789
          "CODIGO" | PdvCliSitef.exe ativacao --serial-number 123456789 --activation-code-stdin
          PdvCliSitef.exe desativacao
          PdvCliSitef.exe health

        INTEGRAÇÃO (qualquer linguagem)
          # Python
          result = subprocess.run(["PdvCliSitef.exe", "venda", "--valor", "1500"],
                                  capture_output=True, text=True)
          dados = json.loads(result.stdout)
        """;

    // ── Parser ────────────────────────────────────────────────────────────

    public static (CliArgs? Args, string? Erro) Parse(IReadOnlyList<string> rawArgs)
    {
        // No arguments, or a help token as the first argument, yields the help command with no
        // error. These tokens are compared exactly as typed, before the lowercasing below.
        if (rawArgs.Count == 0 ||
            rawArgs[0] is "--help" or "-h" or "/?" or "help")
            return (new CliArgs { Comando = CliComando.Ajuda }, null);

        // Command names match case-insensitively, so "VENDA" selects venda. The full list,
        // including the command, is passed on, and each sub-parser starts at index 1 to skip it.
        var comando = rawArgs[0].ToLowerInvariant();

        // An unrecognised command returns a record with Comando Ajuda together with the message.
        // This differs from every other failure, which goes through Erro and returns the Vazio
        // record.
        return comando switch
        {
            "venda"                   => ParseVenda(rawArgs),
            "pendencia-venda"         => ParsePendenciaVenda(rawArgs),
            "consultar-pendencias"    => ParseConsultarPendencias(rawArgs),
            "pix"                     => ParsePix(rawArgs),
            "cancelamento"            => ParseCancelamento(rawArgs),
            "cancelamento-pix"        => ParseCancelamentoPix(rawArgs),
            "reimpressao"             => ParseReimpressao(rawArgs),
            "ativacao"                => ParseAtivacao(rawArgs),
            "desativacao"             => ParseDesativacao(rawArgs),
            "health"                  => ParseHealth(rawArgs),
            _                         => (new CliArgs { Comando = CliComando.Ajuda },
                                          $"Comando desconhecido: '{comando}'. Use: venda | pix | cancelamento | " +
                                          "cancelamento-pix | reimpressao | ativacao | desativacao | health"),
        };
    }

    // ── venda ─────────────────────────────────────────────────────────────

    private static (CliArgs?, string?) ParseVenda(IReadOnlyList<string> rawArgs)
    {
        // These locals start at the values used when an option is omitted: no amount (rejected
        // later), debit, one installment, no output file and no deferred confirmation.
        long  valor   = 0;
        string? output = null;
        TipoPagamento tipo = TipoPagamento.DebitoVista;
        int numeroParcelas = 1;
        bool pendenciarConfirmacao = false;

        // Each case that takes a value advances i with ++i before reading it, so the loop's own
        // increment then steps past that value. A repeated option simply overwrites the earlier
        // one.
        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--valor":
                    // Fails both when --valor is the last token and when its value is not a whole
                    // number, such as "15,00" or "15.00". TryParse leaves valor at 0, but the
                    // error is returned before that matters.
                    if (++i >= rawArgs.Count || !long.TryParse(rawArgs[i], out valor))
                        return Erro("--valor requer um número inteiro de centavos. Ex: --valor 1500");
                    break;

                case "--output":
                    // Only the presence of a next token is checked, so "--output --tipo" takes
                    // "--tipo" as the file path.
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                case "--tipo":
                    if (++i >= rawArgs.Count) return Erro("--tipo requer um valor: debito | credito.");
                    // Accepts debito, credito and their accented spellings in any case. Anything
                    // else, such as "pix", returns an error at once.
                    if (!TryParseTipoPagamento(rawArgs[i], out tipo))
                        return Erro($"Tipo de pagamento invalido: '{rawArgs[i]}'. Use: debito | credito.");
                    break;

                case "--parcelas":
                    if (++i >= rawArgs.Count || !int.TryParse(rawArgs[i], out numeroParcelas))
                        return Erro("--parcelas requer um numero inteiro. Ex: --parcelas 3");
                    break;

                // This flag takes no value, so i is not advanced.
                case "--pendenciar-confirmacao":
                    pendenciarConfirmacao = true;
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        // Checked after the loop so that a missing --valor, which leaves 0, and an explicit zero
        // or negative number are rejected the same way.
        if (valor <= 0)
            return Erro("--valor é obrigatório e deve ser maior que zero.");

        // The range check runs before the type checks, so --parcelas 0 reports the range error
        // even for a debit sale.
        if (numeroParcelas is <= 0 or > 18)
            return Erro("--parcelas deve estar entre 1 e 18.");

        // Because the type defaults to debit, --parcelas 3 without --tipo credito is rejected
        // here. An explicit --parcelas 1 with debit still passes.
        if (tipo == TipoPagamento.DebitoVista && numeroParcelas != 1)
            return Erro("--parcelas so pode ser usado com --tipo credito.");

        // Example: --tipo credito --parcelas 3 gives CreditoParceladoEstabelecimento with
        // NumeroParcelas 3, while --tipo credito alone stays CreditoVista with 1.
        if (tipo == TipoPagamento.CreditoVista && numeroParcelas > 1)
            tipo = TipoPagamento.CreditoParceladoEstabelecimento;

        return (new CliArgs
        {
            Comando        = CliComando.Venda,
            ValorCentavos  = valor,
            TipoPagamento  = tipo,
            NumeroParcelas = numeroParcelas,
            ArquivoOutput  = output,
            PendenciarConfirmacao = pendenciarConfirmacao,
        }, null);
    }

    // ── pendencia-venda ──────────────────────────────────────────────────

    private static (CliArgs?, string?) ParsePendenciaVenda(IReadOnlyList<string> rawArgs)
    {
        // Collects the fields of one pending sale. Only --acao and --id are required; the rest
        // stay null when omitted and are kept exactly as given.
        string? acao = null;
        string? id = null;
        string? identificacao = null;
        string? cupomFiscal = null;
        string? dataFiscal = null;
        string? horaFiscal = null;
        string? nomeProduto = null;
        string? nsuSitef = null;
        string? nsuHost = null;
        string? codigoFinalizacao = null;
        string? ipSitef = null;
        long valorCentavos = 0;
        string? output = null;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--acao":
                    if (++i >= rawArgs.Count) return Erro("--acao requer um valor: aprovar | negar");
                    // The action is lowercased before it is validated, so "APROVAR" is stored as
                    // "aprovar". Any other word fails immediately.
                    acao = rawArgs[i].ToLowerInvariant();
                    if (acao is not ("aprovar" or "negar")) return Erro($"Acao invalida: '{rawArgs[i]}'. Use: aprovar | negar");
                    break;

                case "--id":
                    if (++i >= rawArgs.Count) return Erro("--id requer o identificador da pendencia.");
                    id = rawArgs[i];
                    break;

                case "--identificacao":
                    if (++i >= rawArgs.Count) return Erro("--identificacao requer o campo 001-000.");
                    identificacao = rawArgs[i];
                    break;

                case "--cupom-fiscal":
                    if (++i >= rawArgs.Count) return Erro("--cupom-fiscal requer o campo 002-000.");
                    cupomFiscal = rawArgs[i];
                    break;

                case "--data-fiscal":
                    if (++i >= rawArgs.Count) return Erro("--data-fiscal requer a data no formato AAAAMMDD.");
                    dataFiscal = rawArgs[i];
                    break;

                case "--hora-fiscal":
                    if (++i >= rawArgs.Count) return Erro("--hora-fiscal requer a hora no formato HHMMSS.");
                    horaFiscal = rawArgs[i];
                    break;

                case "--produto":
                    if (++i >= rawArgs.Count) return Erro("--produto requer o campo 010-000.");
                    nomeProduto = rawArgs[i];
                    break;

                case "--nsu-sitef":
                    if (++i >= rawArgs.Count) return Erro("--nsu-sitef requer o NSU SiTef.");
                    nsuSitef = rawArgs[i];
                    break;

                case "--nsu-host":
                    if (++i >= rawArgs.Count) return Erro("--nsu-host requer o campo 012-000.");
                    nsuHost = rawArgs[i];
                    break;

                case "--finalizacao":
                    if (++i >= rawArgs.Count) return Erro("--finalizacao requer o campo 027-000.");
                    codigoFinalizacao = rawArgs[i];
                    break;

                case "--ip-sitef":
                    if (++i >= rawArgs.Count) return Erro("--ip-sitef requer o IP ou host do servidor SiTef.");
                    ipSitef = rawArgs[i];
                    break;

                // Unlike the sale commands, this amount gets no positivity check after the loop,
                // so omitting --valor yields 0.
                case "--valor":
                    if (++i >= rawArgs.Count || !long.TryParse(rawArgs[i], out valorCentavos))
                        return Erro("--valor requer um numero inteiro de centavos.");
                    break;

                case "--output":
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        // These blank checks run after the loop, so a missing --id and one given as an empty
        // string, such as --id "", are both rejected here.
        if (string.IsNullOrWhiteSpace(acao)) return Erro("--acao e obrigatoria. Use: aprovar | negar");
        if (string.IsNullOrWhiteSpace(id)) return Erro("--id e obrigatorio.");

        return (new CliArgs
        {
            Comando                      = CliComando.PendenciaVenda,
            AcaoPendencia                = acao,
            IdPendencia                  = id,
            IdentificacaoPendencia       = identificacao,
            CupomFiscalPendencia         = cupomFiscal,
            DataFiscalPendencia          = dataFiscal,
            HoraFiscalPendencia          = horaFiscal,
            NomeProdutoPendencia         = nomeProduto,
            NsuSitefPendencia            = nsuSitef,
            NsuHostPendencia             = nsuHost,
            CodigoFinalizacaoPendencia   = codigoFinalizacao,
            IpSitef                      = ipSitef,
            ValorCentavos                = valorCentavos,
            ArquivoOutput                = output,
        }, null);
    }

    // ── consultar-pendencias ─────────────────────────────────────────

    private static (CliArgs?, string?) ParseConsultarPendencias(IReadOnlyList<string> rawArgs)
    {
        // Every option is optional here, so the bare command yields a record with null IP and
        // output.
        string? ipSitef = null;
        string? output = null;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--ip-sitef":
                    if (++i >= rawArgs.Count) return Erro("--ip-sitef requer o IP ou host do servidor SiTef.");
                    ipSitef = rawArgs[i];
                    break;

                case "--output":
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        return (new CliArgs
        {
            Comando       = CliComando.ConsultarPendencias,
            IpSitef       = ipSitef,
            ArquivoOutput = output,
        }, null);
    }

    // ── pix ───────────────────────────────────────────────────────────────

    private static (CliArgs?, string?) ParsePix(IReadOnlyList<string> rawArgs)
    {
        // The pix command takes only an amount and an output path. TipoPagamento and
        // NumeroParcelas keep their record defaults.
        long  valor   = 0;
        string? output = null;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--valor":
                    if (++i >= rawArgs.Count || !long.TryParse(rawArgs[i], out valor))
                        return Erro("--valor requer um número inteiro de centavos. Ex: --valor 1500");
                    break;

                case "--output":
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        // Same rule as venda: an omitted, zero or negative amount is rejected.
        if (valor <= 0)
            return Erro("--valor é obrigatório e deve ser maior que zero.");

        return (new CliArgs
        {
            Comando       = CliComando.Pix,
            ValorCentavos = valor,
            ArquivoOutput = output,
        }, null);
    }

    // ── cancelamento ──────────────────────────────────────────────────────

    private static (CliArgs?, string?) ParseCancelamento(IReadOnlyList<string> rawArgs)
    {
        // Unlike venda, cancelamento accepts --tipo but not --parcelas, so a credit cancellation
        // is always plain CreditoVista, never CreditoParceladoEstabelecimento.
        long   valor    = 0;
        string? nsu     = null;
        string? output  = null;
        TipoPagamento tipo = TipoPagamento.DebitoVista;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--valor":
                    if (++i >= rawArgs.Count || !long.TryParse(rawArgs[i], out valor))
                        return Erro("--valor requer um número inteiro de centavos. Ex: --valor 1500");
                    break;

                case "--nsu-sitef":
                    if (++i >= rawArgs.Count) return Erro("--nsu-sitef requer o NSU da transação original.");
                    // The NSU is stored as text, not parsed as a number. When the option is
                    // absent, the null value is passed on unchanged; the help text describes that
                    // case as cancelling the last approved transaction.
                    nsu = rawArgs[i];
                    break;

                case "--output":
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                case "--tipo":
                    if (++i >= rawArgs.Count) return Erro("--tipo requer um valor: debito | credito.");
                    if (!TryParseTipoPagamento(rawArgs[i], out tipo))
                        return Erro($"Tipo de pagamento invalido: '{rawArgs[i]}'. Use: debito | credito.");
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        if (valor <= 0)
            return Erro("--valor é obrigatório e deve ser maior que zero.");

        return (new CliArgs
        {
            Comando       = CliComando.Cancelamento,
            ValorCentavos = valor,
            TipoPagamento = tipo,
            NsuSitef      = nsu,
            ArquivoOutput = output,
        }, null);
    }

    // ── cancelamento-pix ─────────────────────────────────────────────────

    private static (CliArgs?, string?) ParseCancelamentoPix(IReadOnlyList<string> rawArgs)
    {
        // Needs three things: a positive amount, a non-blank document and a non-blank date.
        long     valor    = 0;
        string?  documento = null;
        string?  data     = null;
        string?  output   = null;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--valor":
                    if (++i >= rawArgs.Count || !long.TryParse(rawArgs[i], out valor))
                        return Erro("--valor requer um número inteiro de centavos. Ex: --valor 1500");
                    break;

                case "--documento":
                    if (++i >= rawArgs.Count) return Erro("--documento requer o NSU ou identificador da transação PIX original.");
                    documento = rawArgs[i];
                    break;

                case "--data":
                    if (++i >= rawArgs.Count) return Erro("--data requer a data da transação original no formato DDMMAAAA.");
                    data = rawArgs[i];
                    break;

                case "--output":
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        if (valor <= 0)
            return Erro("--valor é obrigatório e deve ser maior que zero.");

        // The checks run in a fixed order: amount, then document, then date. When several are
        // missing, only the first failing one is reported.
        if (string.IsNullOrWhiteSpace(documento))
            return Erro("--documento é obrigatório para cancelamento PIX.");

        // Only emptiness is tested, so any non-blank text passes, including text that is not in
        // DDMMAAAA form.
        if (string.IsNullOrWhiteSpace(data))
            return Erro("--data é obrigatória para cancelamento PIX. Formato: DDMMAAAA");

        return (new CliArgs
        {
            Comando       = CliComando.CancelamentoPix,
            ValorCentavos = valor,
            Documento     = documento,
            DataTransacao = data,
            ArquivoOutput = output,
        }, null);
    }

    // ── reimpressao ───────────────────────────────────────────────────────

    private static (CliArgs?, string?) ParseReimpressao(IReadOnlyList<string> rawArgs)
    {
        // Both options are optional. A null NSU is passed on unchanged, and the help text
        // describes that as reprinting the last transaction.
        string? nsu    = null;
        string? output = null;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--nsu-sitef":
                    if (++i >= rawArgs.Count) return Erro("--nsu-sitef requer o NSU da transação a reimprimir.");
                    nsu = rawArgs[i];
                    break;

                case "--output":
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        return (new CliArgs
        {
            Comando       = CliComando.Reimpressao,
            NsuSitef      = nsu,
            ArquivoOutput = output,
        }, null);
    }

    /// <summary>
    /// Only --serial-number is required; the stdin flag can be present or absent alongside it.
    /// </summary>
    private static (CliArgs?, string?) ParseAtivacao(IReadOnlyList<string> rawArgs)
    {
        string? numeroSeriePinpad = null;
        string? output = null;
        bool lerCodigoAtivacaoStdin = false;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            switch (rawArgs[i].ToLowerInvariant())
            {
                case "--serial-number":
                    if (++i >= rawArgs.Count)
                        return Erro("--serial-number requer o número de série do PIN pad.");
                    numeroSeriePinpad = rawArgs[i];
                    break;

                // This flag takes no value. The activation code itself never appears on the
                // command line; the record only notes that it should be read from stdin later.
                case "--activation-code-stdin":
                    lerCodigoAtivacaoStdin = true;
                    break;

                case "--output":
                    if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                    output = rawArgs[i];
                    break;

                default:
                    return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        // This check after the loop also rejects --serial-number given as an empty or
        // whitespace-only string.
        if (string.IsNullOrWhiteSpace(numeroSeriePinpad))
            return Erro("--serial-number é obrigatório para ativação do terminal.");

        return (new CliArgs
        {
            Comando               = CliComando.Ativacao,
            NumeroSeriePinpad     = numeroSeriePinpad,
            ArquivoOutput         = output,
            LerCodigoAtivacaoStdin = lerCodigoAtivacaoStdin,
        }, null);
    }

    /// <summary>
    /// Accepts only --output, matched case-insensitively. Any other token, including a second
    /// command name, is an error.
    /// </summary>
    private static (CliArgs?, string?) ParseHealth(IReadOnlyList<string> rawArgs)
    {
        string? output = null;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            if (rawArgs[i].ToLowerInvariant() == "--output")
            {
                if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                output = rawArgs[i];
            }
            else
            {
                return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        return (new CliArgs { Comando = CliComando.Health, ArquivoOutput = output }, null);
    }

    /// <summary>
    /// Same shape as ParseHealth; it differs only in the command it records.
    /// </summary>
    private static (CliArgs?, string?) ParseDesativacao(IReadOnlyList<string> rawArgs)
    {
        string? output = null;

        for (int i = 1; i < rawArgs.Count; i++)
        {
            if (rawArgs[i].ToLowerInvariant() == "--output")
            {
                if (++i >= rawArgs.Count) return Erro("--output requer um caminho de arquivo.");
                output = rawArgs[i];
            }
            else
            {
                return Erro($"Argumento desconhecido: '{rawArgs[i]}'");
            }
        }

        return (new CliArgs { Comando = CliComando.Desativacao, ArquivoOutput = output }, null);
    }

    /// <summary>
    /// Lowercases with the invariant culture, so "CRÉDITO" becomes "crédito" and matches. The out
    /// value falls back to DebitoVista for every non-credit input, including invalid ones, so
    /// callers must honour the return value. Venda and cancelamento both return an error on false
    /// before using the out value.
    /// </summary>
    private static bool TryParseTipoPagamento(string valor, out TipoPagamento tipoPagamento)
    {
        var normalizado = valor.ToLowerInvariant();
        tipoPagamento = normalizado is "credito" or "crédito"
            ? TipoPagamento.CreditoVista
            : TipoPagamento.DebitoVista;

        // Returns true only for the four accepted spellings. This is what separates a real
        // "debito" from the DebitoVista fallback.
        return normalizado is "debito" or "débito" or "credito" or "crédito";
    }

    /// <summary>
    /// Every failure pairs the same Vazio instance with its message. Since all properties are
    /// init-only, that shared record cannot be changed through them by any caller.
    /// </summary>
    private static (CliArgs?, string?) Erro(string mensagem) => (Vazio, mensagem);

    /// <summary>
    /// Returned on every failure. Its Comando of Venda and its other defaults carry no meaning, so
    /// the error string must be checked first.
    /// </summary>
    private static readonly CliArgs Vazio = new() { Comando = CliComando.Venda };
}
