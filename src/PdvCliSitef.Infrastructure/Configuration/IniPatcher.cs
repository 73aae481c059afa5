/*
 * Reads, writes and removes one key of an INI file, leaving every other line and the file's line
 * endings as they were. Sections and keys match ignoring case, and the file is handled as
 * ISO-8859-1, so bytes outside ASCII pass through unchanged. A new key goes right under its
 * section header, and a missing section is added at the end of the file.
 */
using System.Text;

namespace PdvCliSitef.Infrastructure.Configuration;

public static class IniPatcher
{
    /// <summary>Null when the file, the section or the key is absent.</summary>
    public static string? ObterValor(string caminho, string secao, string chave)
    {
        if (!File.Exists(caminho))
            return null;

        var linhas = Ler(caminho);
        var indice = IndiceChave(linhas, secao, chave);
        return indice < 0 ? null : linhas[indice][(linhas[indice].IndexOf('=') + 1)..].Trim();
    }

    public static void DefinirValor(string caminho, string secao, string chave, string valor)
    {
        var linhas = File.Exists(caminho) ? Ler(caminho) : [string.Empty];
        // A new file, like the INI files of the CliSiTef folder, gets CRLF line endings.
        var cr = linhas.Count > 1 && !linhas[0].EndsWith('\r') ? string.Empty : "\r";
        var linha = $"{chave}={valor}{cr}";

        var indice = IndiceChave(linhas, secao, chave);
        var indiceSecao = IndiceSecao(linhas, secao);
        if (indice >= 0)
        {
            linhas[indice] = linha;
        }
        else if (indiceSecao >= 0)
        {
            linhas.Insert(indiceSecao + 1, linha);
        }
        else
        {
            if (linhas[^1].Length > 0)
            {
                linhas[^1] += cr;
                linhas.Add(string.Empty);
            }

            linhas.InsertRange(linhas.Count - 1, [$"[{secao}]{cr}", linha]);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho))!);
        Gravar(caminho, linhas);
    }

    public static void RemoverValor(string caminho, string secao, string chave)
    {
        if (!File.Exists(caminho))
            return;

        var linhas = Ler(caminho);
        var indice = IndiceChave(linhas, secao, chave);
        if (indice < 0)
            return;

        linhas.RemoveAt(indice);
        Gravar(caminho, linhas);
    }

    // Split on '\n' only, so each line keeps its '\r' and the join restores the file byte for byte.
    private static List<string> Ler(string caminho)
        => File.ReadAllText(caminho, Encoding.Latin1).Split('\n').ToList();

    private static void Gravar(string caminho, List<string> linhas)
        => File.WriteAllText(caminho, string.Join('\n', linhas), Encoding.Latin1);

    private static int IndiceSecao(List<string> linhas, string secao)
        => linhas.FindIndex(l => l.Trim().Equals($"[{secao}]", StringComparison.OrdinalIgnoreCase));

    private static int IndiceChave(List<string> linhas, string secao, string chave)
    {
        var inicio = IndiceSecao(linhas, secao);
        if (inicio < 0)
            return -1;

        for (var i = inicio + 1; i < linhas.Count && !linhas[i].TrimStart().StartsWith('['); i++)
        {
            var separador = linhas[i].IndexOf('=');
            if (separador > 0 && linhas[i][..separador].Trim().Equals(chave, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }
}
