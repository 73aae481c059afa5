/*
 * STAND-IN for the SimpleTEF API, which can't be had here. A plain HTTP server on 127.0.0.1 that
 * serves exactly the calls SimpleTefClient makes under any base path (UrlSimpleTef):
 *   POST .../ativacao      {activationCode, installationId} -> a new token/apiToken pair plus the
 *                          configuration, for any non-blank activation code;
 *   GET  .../configuracao  (Bearer apiToken) -> the configuration it was started with;
 *   POST .../revogacao     (Bearer apiToken) -> forgets every apiToken of that installation.
 * An unknown apiToken is refused with 401. State lives in memory only.
 * Uso: SimpleTefApi <porta> <serialNumber> <cnpj> <softDescriptor> <mid> <terminal>
 */
using System.Net;
using System.Text;
using System.Text.Json;

var configuracao = new Dictionary<string, string>
{
    ["serialNumber"] = args[1],
    ["cnpjEstabelecimento"] = args[2],
    ["softDescriptor"] = args[3],
    ["mid"] = args[4],
    ["terminal"] = args[5],
};
// apiToken -> installationId
var instalacoes = new Dictionary<string, string>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"SimpleTEF stand-in ouvindo em http://127.0.0.1:{args[0]}/");

while (true)
{
    var contexto = listener.GetContext();
    var (status, corpo) = Atender(contexto.Request);
    var bytes = Encoding.UTF8.GetBytes(corpo);
    contexto.Response.StatusCode = status;
    contexto.Response.ContentType = status == 200 ? "application/json" : "text/plain; charset=utf-8";
    contexto.Response.OutputStream.Write(bytes);
    contexto.Response.Close();
}

(int, string) Atender(HttpListenerRequest requisicao)
{
    var recurso = requisicao.Url!.AbsolutePath.TrimEnd('/').Split('/')[^1];
    if (recurso == "ativacao" && requisicao.HttpMethod == "POST")
    {
        using var leitor = new StreamReader(requisicao.InputStream);
        var pedido = JsonSerializer.Deserialize<Dictionary<string, string>>(leitor.ReadToEnd()) ?? [];
        if (string.IsNullOrWhiteSpace(pedido.GetValueOrDefault("activationCode")))
            return (400, "Codigo de ativacao invalido.");

        var apiToken = Guid.NewGuid().ToString("N");
        instalacoes[apiToken] = pedido.GetValueOrDefault("installationId") ?? string.Empty;
        var resposta = new Dictionary<string, string>(configuracao)
        {
            ["token"] = Guid.NewGuid().ToString("N"),
            ["apiToken"] = apiToken,
        };
        return (200, JsonSerializer.Serialize(resposta));
    }

    var token = requisicao.Headers["Authorization"]?.Replace("Bearer ", string.Empty) ?? string.Empty;
    if (!instalacoes.TryGetValue(token, out var instalacao))
        return (401, "apiToken desconhecido ou revogado.");

    switch (recurso)
    {
        case "configuracao" when requisicao.HttpMethod == "GET":
            return (200, JsonSerializer.Serialize(configuracao));
        case "revogacao" when requisicao.HttpMethod == "POST":
            foreach (var chave in instalacoes.Where(i => i.Value == instalacao).Select(i => i.Key).ToList())
                instalacoes.Remove(chave);
            return (200, "{}");
        default:
            return (404, "Recurso desconhecido.");
    }
}
