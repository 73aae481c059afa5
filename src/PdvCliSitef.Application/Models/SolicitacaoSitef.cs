/*
 * A terminal request: a header such as "CRT", "CNF" or "NCN" plus coded fields.
 */
using System.Collections.Generic;

namespace PdvCliSitef.Application.Models;

public sealed class SolicitacaoSitef
{
    public required string Header { get; init; }
    public required Dictionary<string, string> Campos { get; init; }
}
