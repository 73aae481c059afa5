/*
 * Persists pending sale confirmations as an indented JSON list in a per-user application data
 * file. It rereads the whole file on every call and rewrites it on each change, never over a file
 * it could not read. A static lock serializes all operations of every instance in the process, and
 * IDs are compared ignoring case.
 */
using System.Text.Json;
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.Application.Services;

public sealed class VendaPendenteStore
{
    private static readonly object Sync = new();
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
    };

    public string CaminhoArquivo { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PdvCliSitef",
        "vendas-pendentes.json");

    public IReadOnlyList<VendaPendenteConfirmacao> ObterTodas()
    {
        lock (Sync)
        {
            // Sorted newest first by CriadaEm, whatever order the entries have in the file.
            return Ler().OrderByDescending(p => p.CriadaEm).ToList();
        }
    }

    public VendaPendenteConfirmacao? Obter(string id)
    {
        lock (Sync)
        {
            return Ler().FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void Adicionar(VendaPendenteConfirmacao pendencia)
    {
        lock (Sync)
        {
            var pendencias = Ler(paraGravar: true);
            // Works as an upsert: an entry with the same ID, in any case, is replaced, and the new
            // one goes to the end.
            pendencias.RemoveAll(p => p.Id.Equals(pendencia.Id, StringComparison.OrdinalIgnoreCase));
            pendencias.Add(pendencia);
            Salvar(pendencias);
        }
    }

    public bool Remover(string id)
    {
        lock (Sync)
        {
            var pendencias = Ler();
            var removidas = pendencias.RemoveAll(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            // The file is rewritten only when something was removed.
            if (removidas > 0)
                Salvar(pendencias);

            return removidas > 0;
        }
    }

    private List<VendaPendenteConfirmacao> Ler(bool paraGravar = false)
    {
        if (!File.Exists(CaminhoArquivo))
            return [];

        try
        {
            var json = File.ReadAllText(CaminhoArquivo);
            return JsonSerializer.Deserialize<List<VendaPendenteConfirmacao>>(json, _jsonOptions) ?? [];
        }
        catch (Exception ex)
        {
            // A read or parse failure yields an empty list for a reader, which sees no pending
            // sales. Adicionar gets the failure instead, so it never overwrites sales it could not
            // read.
            if (paraGravar)
                throw new InvalidDataException($"Nao foi possivel ler {CaminhoArquivo}: {ex.Message}", ex);
            return [];
        }
    }

    private void Salvar(List<VendaPendenteConfirmacao> pendencias)
    {
        var diretorio = Path.GetDirectoryName(CaminhoArquivo);
        // The folder is created on the first save. Ler needs no folder, since a missing file means
        // an empty list.
        if (!string.IsNullOrEmpty(diretorio))
            Directory.CreateDirectory(diretorio);

        File.WriteAllText(CaminhoArquivo, JsonSerializer.Serialize(pendencias, _jsonOptions));
    }
}
