/*
 * STAND-IN for PDVSiTef, the host program that reads IntPos requests and talks to the acquirer,
 * which can't be had here. Built as an executable named PDVSiTef, so TerminalHealthChecker finds
 * its process. It polls <req>/IntPos.001, appends each request to <pendencias>/PDVSiTef.log,
 * deletes it and writes the answer to <resp>/IntPos.001 (under another name first, then renamed),
 * echoing 001-000:
 *   CRT, CNC, CARTDIGI  approved, with a new NSU pair, product name, finalization code, operator
 *                       message and receipt lines built from the request (a PIX payment, 701-000
 *                       "0", also gets a QR code text in 107-000);
 *   ADM                 reprints the receipt of the NSU SiTef in 012-000, or else the last one;
 *   CNF, NCN            acknowledged with status 0.
 * An approved CRT is kept in <pendencias>/pendentes.txt, one "AAAAMMDD;cupom" line, until a CNF or
 * NCN with its coupon (002-000) arrives; the CliSiTef32I.dll stand-in reads and edits the same
 * list. The optional delay is waited between approving and answering.
 * Uso: PDVSiTef <DiretorioReq> <DiretorioResp> <DiretorioPendencias> [atrasoMs]
 */
using System.Text;

var (dirReq, dirResp, dirPendencias) = (args[0], args[1], args[2]);
var atrasoMs = args.Length > 3 ? int.Parse(args[3]) : 0;
var pedidoArquivo = Path.Combine(dirReq, "IntPos.001");
var listaPendentes = Path.Combine(dirPendencias, "pendentes.txt");
var proximoNsu = long.Parse(DateTime.Now.ToString("MMddHHmmss"));
var ultimoCupom = new List<string>();
var cuponsPorNsu = new Dictionary<string, List<string>>();
Directory.CreateDirectory(dirReq);
Directory.CreateDirectory(dirResp);
Directory.CreateDirectory(dirPendencias);
Console.WriteLine($"PDVSiTef stand-in atendendo {dirReq}");

while (true)
{
    if (!File.Exists(pedidoArquivo))
    {
        Thread.Sleep(100);
        continue;
    }

    var texto = File.ReadAllText(pedidoArquivo, Encoding.Latin1);
    File.Delete(pedidoArquivo);
    File.AppendAllText(Path.Combine(dirPendencias, "PDVSiTef.log"), texto + "\n", Encoding.Latin1);
    var pedido = texto.Split('\n')
        .Where(l => l.Contains('='))
        .ToDictionary(l => l[..l.IndexOf('=')].Trim(), l => l[(l.IndexOf('=') + 1)..].Trim());
    var header = pedido.GetValueOrDefault("000-000", string.Empty);
    var cupom = pedido.GetValueOrDefault("002-000", string.Empty);
    var resposta = new List<string> { $"000-000 = {header}", $"001-000 = {pedido.GetValueOrDefault("001-000")}", "009-000 = 0" };

    switch (header)
    {
        case "CNF" or "NCN":
            var pendentes = File.Exists(listaPendentes) ? File.ReadAllLines(listaPendentes) : [];
            File.WriteAllLines(listaPendentes, pendentes.Where(p => p.Split(';')[1] != cupom));
            resposta.Add($"030-000 = {header} recebido pelo PDVSiTef");
            break;

        case "ADM":
            var nsuReimpressao = pedido.GetValueOrDefault("012-000");
            resposta.Add(nsuReimpressao is null ? "030-000 = Reimpressao do ultimo comprovante" : $"030-000 = Reimpressao do NSU {nsuReimpressao}");
            resposta.AddRange((nsuReimpressao is null ? ultimoCupom : cuponsPorNsu.GetValueOrDefault(nsuReimpressao, []))
                .Select((l, i) => $"029-{i + 1:000} = {l}"));
            break;

        default:
            var agora = DateTime.Now;
            var nsuSitef = (++proximoNsu).ToString();
            var nsuHost = Random.Shared.Next(100000, 1000000).ToString();
            var produto = header switch
            {
                "CRT" => pedido.ContainsKey("018-000") ? "CREDITO" : "DEBITO",
                "CARTDIGI" => "PIX",
                _ => "CANCELAMENTO",
            };
            ultimoCupom = ["PDVSITEF (STAND-IN)", $"{produto} - {header}", $"VALOR: R$ {pedido.GetValueOrDefault("003-000")}"];
            if (pedido.TryGetValue("018-000", out var parcelas))
                ultimoCupom.Add($"PARCELAS: {parcelas}");
            ultimoCupom.Add($"NSU SITEF: {nsuSitef}  NSU HOST: {nsuHost}");
            ultimoCupom.Add($"{agora:dd/MM/yyyy HH:mm:ss}");
            cuponsPorNsu[nsuSitef] = ultimoCupom;

            resposta.Add($"010-000 = {produto}");
            resposta.Add($"012-000 = {nsuHost}");
            resposta.Add($"013-000 = {nsuSitef}");
            resposta.Add($"027-000 = {agora:yyyyMMdd}{nsuSitef}");
            resposta.Add("030-000 = Transacao aprovada");
            resposta.AddRange(ultimoCupom.Select((l, i) => $"029-{i + 1:000} = {l}"));
            if (header == "CARTDIGI" && pedido.GetValueOrDefault("701-000") == "0")
                resposta.Add($"107-000 = PIX|ID={pedido.GetValueOrDefault("001-000")}|VALOR={pedido.GetValueOrDefault("003-000")}|NSU={nsuSitef}");
            if (header == "CRT")
                File.AppendAllLines(listaPendentes, [$"{agora:yyyyMMdd};{cupom}"]);
            break;
    }

    resposta.Add("999-999 = 0");
    Thread.Sleep(atrasoMs);
    var temporario = Path.Combine(dirResp, "IntPos.tmp");
    File.WriteAllText(temporario, string.Join("\r\n", resposta) + "\r\n", Encoding.Latin1);
    File.Move(temporario, Path.Combine(dirResp, "IntPos.001"), overwrite: true);
}
