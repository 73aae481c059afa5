/*
 * Reads appsettings.json, registers every service, view model and page in a dependency container,
 * then resolves and shows the main window. After the window is up, pending-transaction recovery
 * runs on a thread-pool task so startup does not wait for it. All screens and stores come from the
 * single provider kept in _serviceProvider.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PdvCliSitef.Application.Services;
using PdvCliSitef.Domain.Entities;
using PdvCliSitef.Infrastructure.Configuration;
using PdvCliSitef.WPF.Cli;
using PdvCliSitef.WPF.Services;
using PdvCliSitef.WPF.ViewModels;
using PdvCliSitef.WPF.Views;

namespace PdvCliSitef.WPF
{
    public partial class App : System.Windows.Application
    {
        private IServiceProvider? _serviceProvider;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            var services = new ServiceCollection();
            services.AddLogging(b => b.AddConsole());

            services.AddSingleton<IConfiguration>(configuration);
            var configuracaoSitef = new ConfiguracaoSitef();
            // Binding happens once, so reloadOnChange refreshes IConfiguration but not this
            // already-registered ConfiguracaoSitef instance.
            configuration.GetSection("ConfiguracaoSitef").Bind(configuracaoSitef);
            services.AddSingleton(configuracaoSitef);
            services.AddSingleton<CliProcessRunner>();
            services.AddSingleton<SimpleTefDeviceCredentialStore>();
            // Singletons here are shared by every view model that takes them, while the transient
            // view models and pages below are created fresh on each resolve.
            services.AddSingleton<HistoricoSessao>();
            services.AddSingleton<VendaPendenteStore>();
            services.AddSingleton<RecuperacaoPendenciasStartupService>();
            services.AddTransient<ConfiguracoesViewModel>();
            services.AddTransient<VendaViewModel>();
            services.AddTransient<ReimpressaoViewModel>();
            services.AddTransient<CancelamentoViewModel>();
            services.AddTransient<PixViewModel>();
            services.AddTransient<AprovacaoPendenciasViewModel>();
            services.AddTransient<AtivacaoViewModel>();

            services.AddTransient<VendaPage>();
            services.AddTransient<ConfiguracoesPage>();
            services.AddTransient<ReimpressaoPage>();
            services.AddTransient<CancelamentoPage>();
            services.AddTransient<PixPage>();
            services.AddTransient<AprovacaoPendenciasPage>();
            services.AddTransient<AtivacaoPage>();

            services.AddSingleton<MainWindow>();

            _serviceProvider = services.BuildServiceProvider();

            // MainWindow is a singleton, so this is the same instance any later resolve returns.
            var janela = _serviceProvider.GetRequiredService<MainWindow>();
            janela.Show();

            // The task is discarded and runs off the UI thread, so any exception must be caught
            // inside it; otherwise the failure would go unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _serviceProvider.GetRequiredService<RecuperacaoPendenciasStartupService>().ConfirmarPendenciasDeQuedaAsync();
                }
                catch (Exception ex)
                {
                    // ILogger<App> resolves because AddLogging registered the generic logger, and
                    // output goes only to the console provider.
                    _serviceProvider.GetRequiredService<ILogger<App>>().LogError(ex, "Falha ao executar recuperacao automatica de pendencias na inicializacao.");
                }
            });
        }
    }
}
