/*
 * Keeps the session's transactions in memory, newest first; Obter returns the live list itself
 * when unfiltered, or a new list of the records whose NomeProduto matches exactly.
 */
using PdvCliSitef.Application.Models;

namespace PdvCliSitef.WPF.Services;

public sealed class HistoricoSessao
{
    private readonly List<RegistroTransacao> _itens = new();

    public void Adicionar(RegistroTransacao registro)
    {
        // Insere no início para aparecer primeiro
        _itens.Insert(0, registro);
    }

    public IReadOnlyList<RegistroTransacao> Obter(string? filtroTipo = null)
    {
        if (filtroTipo == null) return _itens;
        return _itens.Where(i => i.NomeProduto == filtroTipo).ToList();
    }
}
