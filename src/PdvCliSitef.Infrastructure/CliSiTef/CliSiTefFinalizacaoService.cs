/*
 * Drives the payment client library through P/Invoke, either to confirm or cancel one pending card
 * transaction or to list the terminal's pending transactions. Both public paths do the same things
 * first: they validate the settings, point the DLL search path at the configured folder and
 * configure the library, and they throw if configuration returns nonzero. Finalizar works out the
 * coupon, date and time, counts the pending transactions, sends the finalisation and counts again.
 * The before and after counts alone decide the result. ConsultarPendenciasTerminal starts a
 * library function and keeps calling the continue function, collecting fields until the return
 * code leaves the continue state.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Models;
using PdvCliSitef.Domain.Entities;

namespace PdvCliSitef.Infrastructure.CliSiTef;

public sealed class CliSiTefFinalizacaoService
{
    /// <summary>
    /// Sentinel for a pending count that could not be read; AvaliarResultado reports it as
    /// unverifiable, not as "nothing pending".
    /// </summary>
    private const int QtdIndisponivel = int.MinValue;
    /// <summary>
    /// Count result treated as "document not found": after finalising it counts as success, before
    /// finalising it means there was nothing to finalise.
    /// </summary>
    private const int DocumentoNaoEncontrado = -13;

    private readonly ConfiguracaoSitef _config;
    private readonly ILogger<CliSiTefFinalizacaoService> _logger;

    public CliSiTefFinalizacaoService(
        ConfiguracaoSitef config,
        ILogger<CliSiTefFinalizacaoService> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Configuration failures throw, but a failed count read only makes the result unverified, so
    /// the finalisation is still sent in that case.
    /// </summary>
    public ResultadoFinalizacao Finalizar(VendaPendenteConfirmacao pendencia, bool confirma)
    {
        ValidarConfiguracao();
        var dadosFiscais = ObterDadosFiscais(pendencia);
        var parametrosConfig = MontarParametrosConfiguracao();

        // Must run before the first call into CliSiTef32I.dll, because DllImport binds on first
        // use and the loader then searches this folder.
        Native.SetDllDirectory(_config.DiretorioCliSiTef);

        _logger.LogInformation(
            "Configurando CliSiTef para finalizar pendencia. Loja={Loja}, Terminal={Terminal}, IP={IP}",
            _config.NumeroLoja,
            _config.NumeroTerminal,
            _config.IpSitef);

        var retorno = Native.ConfiguraIntSiTefInterativoEx(
            _config.IpSitef,
            _config.NumeroLoja,
            _config.NumeroTerminal,
            0,
            parametrosConfig);

        if (retorno != 0)
        {
            throw new InvalidOperationException(
                $"ConfiguraIntSiTefInterativoEx retornou {retorno}. Verifique IP, loja, terminal e pasta CliSiTef.");
        }

        // Taken before finalising so that AvaliarResultado has a baseline to compare with the
        // second count.
        var antes = ConsultarQuantidadePendentes(dadosFiscais);

        _logger.LogInformation(
            "Finalizando pendencia via CliSiTef. Confirma={Confirma}, Cupom={Cupom}, Data={Data}, Hora={Hora}, PendentesAntes={Antes}",
            confirma ? 1 : 0,
            dadosFiscais.CupomFiscal,
            dadosFiscais.DataFiscal,
            dadosFiscais.HoraFiscal,
            antes);

        // Returns nothing, so whether it worked is judged only from the change in the pending
        // count.
        Native.FinalizaFuncaoSiTefInterativo(
            confirma ? 1 : 0,
            dadosFiscais.CupomFiscal,
            dadosFiscais.DataFiscal,
            dadosFiscais.HoraFiscal,
            "{NumeroPagamentoCupom=0}");

        var depois = ConsultarQuantidadePendentes(dadosFiscais);

        return AvaliarResultado(confirma, antes, depois);
    }

    public IReadOnlyList<CampoCliSiTef> ConsultarPendenciasTerminal()
    {
        ValidarConfiguracao();

        Native.SetDllDirectory(_config.DiretorioCliSiTef);
        var configRet = Native.ConfiguraIntSiTefInterativoEx(
            _config.IpSitef,
            _config.NumeroLoja,
            _config.NumeroTerminal,
            0,
            MontarParametrosConfiguracao());

        if (configRet != 0)
        {
            throw new InvalidOperationException(
                $"ConfiguraIntSiTefInterativoEx retornou {configRet}. Verifique IP, loja, terminal e pasta CliSiTef.");
        }

        // A single DateTime.Now feeds both the date and the time, so the two cannot fall on
        // different sides of midnight.
        var agora = DateTime.Now;
        var retorno = Native.IniciaFuncaoSiTefInterativo(
            130,
            string.Empty,
            string.Empty,
            agora.ToString("yyyyMMdd"),
            agora.ToString("HHmmss"),
            "PDV",
            string.Empty);

        // 10000 means more fields follow through the loop below and 0 means it ended with none;
        // any other code throws before the loop starts.
        if (retorno != 10000 && retorno != 0)
        {
            throw new InvalidOperationException($"IniciaFuncaoSiTefInterativo(130) retornou {retorno}.");
        }

        var campos = new List<CampoCliSiTef>();
        var comando = 0;
        var tipoCampo = 0;
        short tamMinimo = 0;
        short tamMaximo = 0;
        // The continue flag is passed as 0 on every call.
        const int continua = 0;
        // One 20000-byte buffer is reused. It is cleared on every pass so that a shorter field
        // never decodes leftover bytes from a longer earlier one.
        var buffer = new byte[20000];

        while (retorno == 10000)
        {
            Array.Clear(buffer);
            retorno = Native.ContinuaFuncaoSiTefInterativo(
                ref comando,
                ref tipoCampo,
                ref tamMinimo,
                ref tamMaximo,
                buffer,
                buffer.Length,
                continua);

            var valor = TextoBuffer(buffer);
            // Steps whose text is blank and whose command and field type are both zero are
            // skipped.
            if (!string.IsNullOrWhiteSpace(valor) || tipoCampo != 0 || comando != 0)
            {
                campos.Add(new CampoCliSiTef(comando, tipoCampo, tamMinimo, tamMaximo, valor));
            }
        }

        // A nonzero final code is appended as a marker field with Comando -1, the code in
        // TipoCampo and "RETORNO_FINAL" as the value, so the caller can see how the sequence
        // ended.
        if (retorno != 0)
        {
            campos.Add(new CampoCliSiTef(-1, retorno, 0, 0, "RETORNO_FINAL"));
        }

        return campos;
    }

    /// <summary>
    /// Any exception from the native count is logged and becomes QtdIndisponivel, so a count
    /// failure never stops Finalizar.
    /// </summary>
    private int ConsultarQuantidadePendentes(DadosFiscais dadosFiscais)
    {
        try
        {
            return Native.ObtemQuantidadeTransacoesPendentes(dadosFiscais.DataFiscal, dadosFiscais.CupomFiscal);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "ObtemQuantidadeTransacoesPendentes indisponivel; finalizacao seguira sem verificacao automatica.");
            return QtdIndisponivel;
        }
    }

    /// <summary>
    /// Worked cases: antes=2 and depois=1 succeeds; antes=1 and depois=-13 succeeds; antes=1 and
    /// depois=1 reaches the final "not cleared" result; antes=0 or -13 reports nothing found. An
    /// unreadable depois (int.MinValue) with antes&gt;0 is neither -13 nor &gt;=0, so it also
    /// reaches the final result.
    /// </summary>
    private static ResultadoFinalizacao AvaliarResultado(bool confirma, int antes, int depois)
    {
        if (antes > 0 && (depois == DocumentoNaoEncontrado || (depois >= 0 && depois < antes)))
        {
            return new ResultadoFinalizacao(
                true,
                antes,
                depois,
                confirma
                    ? "Confirmacao enviada e pendencia consumida no terminal."
                    : "Cancelamento enviado e pendencia consumida no terminal.");
        }

        // This check must come before the antes<=0 test, because int.MinValue would otherwise be
        // misreported as "no pending found".
        if (antes == QtdIndisponivel)
        {
            return new ResultadoFinalizacao(
                false,
                antes,
                depois,
                "Finalizacao enviada, mas o terminal nao permitiu verificar a baixa. " +
                "Pendencia mantida por seguranca.");
        }

        if (antes <= 0 || antes == DocumentoNaoEncontrado)
        {
            return new ResultadoFinalizacao(
                false,
                antes,
                depois,
                "O terminal nao encontrou pendencia para este cupom/data fiscal. " +
                "Pode ja ter sido resolvida ou estar registrada com outra chave. Pendencia mantida.");
        }

        return new ResultadoFinalizacao(
            false,
            antes,
            depois,
            $"A finalizacao nao baixou a pendencia no terminal (antes={antes}, depois={depois}). Pendencia mantida.");
    }

    private void ValidarConfiguracao()
    {
        if (string.IsNullOrWhiteSpace(_config.IpSitef))
        {
            throw new InvalidOperationException(
                "IpSitef nao configurado. Informe o IP/host do servidor SiTef no appsettings antes de finalizar pendencias por queda.");
        }

        if (string.IsNullOrWhiteSpace(_config.NumeroLoja))
            throw new InvalidOperationException("NumeroLoja nao configurado.");

        if (string.IsNullOrWhiteSpace(_config.NumeroTerminal))
            throw new InvalidOperationException("NumeroTerminal nao configurado.");

        if (string.IsNullOrWhiteSpace(_config.DiretorioCliSiTef))
            throw new InvalidOperationException("DiretorioCliSiTef nao configurado.");

        // Only checks that the file exists in the folder; nothing is loaded here.
        var dllPath = Path.Combine(_config.DiretorioCliSiTef, "CliSiTef32I.dll");
        if (!File.Exists(dllPath))
        {
            throw new FileNotFoundException("CliSiTef32I.dll nao encontrada.", dllPath);
        }
    }

    /// <summary>
    /// A blank port or AUTO_USB (in any letter case) sends no extra parameters; any other value,
    /// for example COM3, becomes "[PortaPinPad=COM3]".
    /// </summary>
    private string MontarParametrosConfiguracao()
    {
        if (string.IsNullOrWhiteSpace(_config.PortaPinpad) ||
            _config.PortaPinpad.Equals("AUTO_USB", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return "[PortaPinPad=" + _config.PortaPinpad + "]";
    }

    /// <summary>
    /// Precedence runs from lowest to highest: CriadaEm, then the saved DataFiscal/HoraFiscal, then
    /// a date and time embedded in the coupon itself. A blank coupon throws, because the finalise
    /// call needs it.
    /// </summary>
    private static DadosFiscais ObterDadosFiscais(VendaPendenteConfirmacao pendencia)
    {
        if (string.IsNullOrWhiteSpace(pendencia.CupomFiscal))
        {
            throw new InvalidOperationException(
                "Cupom fiscal da pendencia nao foi salvo; nao e possivel chamar FinalizaFuncaoSiTefInterativo.");
        }

        var cupom = pendencia.CupomFiscal.Trim();
        var dataFiscal = !string.IsNullOrWhiteSpace(pendencia.DataFiscal)
            ? pendencia.DataFiscal.Trim()
            : pendencia.CriadaEm.ToString("yyyyMMdd");
        var horaFiscal = !string.IsNullOrWhiteSpace(pendencia.HoraFiscal)
            ? pendencia.HoraFiscal.Trim()
            : pendencia.CriadaEm.ToString("HHmmss");

        // A coupon whose first 14 characters are digits overrides even a saved date and time:
        // characters 0-7 become the date and 8-13 the time.
        if (cupom.Length >= 14 && cupom.Take(14).All(char.IsDigit))
        {
            dataFiscal = cupom[..8];
            horaFiscal = cupom.Substring(8, 6);
        }
        else if (cupom.Length == 12 &&
                 cupom.All(char.IsDigit) &&
                 string.IsNullOrWhiteSpace(pendencia.DataFiscal) &&
                 string.IsNullOrWhiteSpace(pendencia.HoraFiscal))
        {
            dataFiscal = $"20{cupom.Substring(4, 2)}{cupom.Substring(2, 2)}{cupom.Substring(0, 2)}";
            horaFiscal = cupom.Substring(6, 6);
        }

        return new DadosFiscais(cupom, dataFiscal, horaFiscal);
    }

    /// <summary>
    /// Decodes up to the first zero byte, or the whole buffer when there is none, as the library's
    /// ANSI text (Latin-1), and trims the result.
    /// </summary>
    private static string TextoBuffer(byte[] buffer)
    {
        var nul = Array.IndexOf(buffer, (byte)0);
        if (nul < 0)
        {
            nul = buffer.Length;
        }

        return Encoding.Latin1.GetString(buffer, 0, nul).Trim();
    }

    /// <summary>
    /// Trimmed key passed unchanged to both the pending-count call and the finalise call.
    /// </summary>
    private readonly record struct DadosFiscais(string CupomFiscal, string DataFiscal, string HoraFiscal);

    /// <summary>
    /// Confirmado is true only when the count shows the pending transaction was cleared. The two
    /// counts hold raw values, including the sentinels.
    /// </summary>
    public readonly record struct ResultadoFinalizacao(
        bool Confirmado,
        int PendentesAntes,
        int PendentesDepois,
        string Detalhe);

    /// <summary>
    /// One step of the continue loop, or the final marker whose Comando is -1.
    /// </summary>
    public readonly record struct CampoCliSiTef(
        int Comando,
        int TipoCampo,
        short TamMinimo,
        short TamMaximo,
        string Valor);

    /// <summary>
    /// Strings go to CliSiTef32I.dll marshalled as ANSI, while SetDllDirectory uses the Unicode
    /// kernel32 entry point.
    /// </summary>
    private static class Native
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool SetDllDirectory(string? lpPathName);

        /// <summary>
        /// Both callers pass 0 for the reserved argument; an empty parameter string means no extra
        /// settings.
        /// </summary>
        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Ansi)]
        internal static extern int ConfiguraIntSiTefInterativoEx(
            string ipSiTef,
            string idLoja,
            string idTerminal,
            short reservado,
            string parametrosAdicionais);

        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Ansi)]
        internal static extern void FinalizaFuncaoSiTefInterativo(
            int confirma,
            string cupomFiscal,
            string dataFiscal,
            string horaFiscal,
            string paramAdic);

        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Ansi)]
        internal static extern int ObtemQuantidadeTransacoesPendentes(
            string dataFiscal,
            string cupomFiscal);

        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Ansi)]
        internal static extern int IniciaFuncaoSiTefInterativo(
            int funcao,
            string valor,
            string cupomFiscal,
            string dataFiscal,
            string horaFiscal,
            string operador,
            string paramAdic);

        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Ansi)]
        internal static extern int ContinuaFuncaoSiTefInterativo(
            ref int comando,
            ref int tipoCampo,
            ref short tamMinimo,
            ref short tamMaximo,
            byte[] buffer,
            int tamBuffer,
            int continua);
    }
}
