/*
 * Declares one enum per payment screen, each Idle or Processando, so every screen tracks its busy
 * state separately.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdvCliSitef.WPF.ViewModels;

public enum EstadoVenda { Idle, Processando }
public enum EstadoReimpressao { Idle, Processando }
public enum EstadoPix { Idle, Processando }
public enum EstadoAtivacao { Idle, Processando }
