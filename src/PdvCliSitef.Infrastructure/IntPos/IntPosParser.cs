/*
 * Reads the text of an IntPos file, one "NNN-NNN = valor" line per field, into a map from the
 * field key to its value. Lines without '=' are skipped, a value keeps any '=' after the first one,
 * and a key that repeats keeps its last value.
 */
namespace PdvCliSitef.Infrastructure.IntPos;

public static class IntPosParser
{
    public static Dictionary<string, string> Parse(string texto)
    {
        var campos = new Dictionary<string, string>();
        foreach (var linha in texto.Split('\n'))
        {
            var separador = linha.IndexOf('=');
            if (separador <= 0)
                continue;

            campos[linha[..separador].Trim()] = linha[(separador + 1)..].Trim();
        }

        return campos;
    }
}
