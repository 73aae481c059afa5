/*
 * Shows and edits the ConfiguracaoSitef folder settings, loading them from IConfiguration once at
 * construction into bindable properties. Salvar validates the inputs and merges the five values
 * into appsettings.json in the application's base directory, keeping any other content in that
 * file. Outcomes and errors are reported through MensagemStatus rather than thrown.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;

namespace PdvCliSitef.WPF.ViewModels;

public partial class ConfiguracoesViewModel : ObservableObject
{
    private readonly IConfiguration _configuration;

    [ObservableProperty]
    private string _diretorioReq = string.Empty;

    [ObservableProperty]
    private string _diretorioResp = string.Empty;

    [ObservableProperty]
    private string _diretorioComprovantes = string.Empty;

    [ObservableProperty]
    private string _diretorioCliSiTef = string.Empty;

    [ObservableProperty]
    private bool _salvarComprovantesAutomaticamente;

    [ObservableProperty]
    private string _mensagemStatus = string.Empty;

    public ConfiguracoesViewModel(IConfiguration configuration)
    {
        _configuration = configuration;
        CarregarConfiguracao();
    }

    private void CarregarConfiguracao()
    {
        var sitef = _configuration.GetSection("ConfiguracaoSitef");
        DiretorioReq = sitef["DiretorioReq"] ?? string.Empty;
        DiretorioResp = sitef["DiretorioResp"] ?? string.Empty;
        DiretorioComprovantes = sitef["DiretorioComprovantes"] ?? string.Empty;
        DiretorioCliSiTef = sitef["DiretorioCliSiTef"] ?? string.Empty;
        // A missing or unparsable value gives false. For example, "True" gives true, while "yes"
        // gives false.
        SalvarComprovantesAutomaticamente = bool.TryParse(sitef["SalvarComprovantesAutomaticamente"], out var s) && s;
    }

    [RelayCommand]
    private void Salvar()
    {
        try
        {
            // This check runs before any file access, so a rejected save leaves appsettings.json
            // untouched.
            if (SalvarComprovantesAutomaticamente && string.IsNullOrWhiteSpace(DiretorioComprovantes))
            {
                MensagemStatus = "Informe o diretorio de comprovantes para habilitar o salvamento automatico.";
                return;
            }

            var caminho = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

            JsonObject root;
            if (File.Exists(caminho))
            {
                var json = File.ReadAllText(caminho, Encoding.UTF8);
                // A file whose root is not a JSON object, such as an array or null, is replaced by
                // an empty object and its content is lost on write. Malformed JSON throws and is
                // reported by the catch below.
                root = JsonNode.Parse(json) as JsonObject ?? new JsonObject();
            }
            else
            {
                root = new JsonObject();
            }

            // A missing section, or one that is not an object, is replaced by a new object.
            var sitef = root["ConfiguracaoSitef"] as JsonObject;
            if (sitef is null)
            {
                sitef = new JsonObject();
                root["ConfiguracaoSitef"] = sitef;
            }

            // Only these five keys are overwritten; other keys in the section and other sections
            // keep their values.
            sitef["DiretorioReq"] = DiretorioReq;
            sitef["DiretorioResp"] = DiretorioResp;
            sitef["DiretorioCliSiTef"] = DiretorioCliSiTef;
            sitef["SalvarComprovantesAutomaticamente"] = SalvarComprovantesAutomaticamente;
            sitef["DiretorioComprovantes"] = DiretorioComprovantes;

            var opcoes = new JsonSerializerOptions { WriteIndented = true };
            // The whole file is rewritten with indentation.
            File.WriteAllText(caminho, root.ToJsonString(opcoes), Encoding.UTF8);

            MensagemStatus = "Configuracoes locais salvas com sucesso.";
        }
        catch (Exception ex)
        {
            // Any I/O or parse failure ends here, so a failed save only shows its message.
            MensagemStatus = "Erro ao salvar: " + ex.Message;
        }
    }
}
