/*
 * Starts the program: it opens a daily rolling debug log under the user's local application data,
 * registers every service and view model in one container, applies the start-on-login setting and
 * shows the main window. The container sits in a static field, so GetService works from anywhere,
 * but only after OnStartup has built it; before that the field is still null and the call fails.
 * On exit the notification registration is removed and the container is disposed. The log is
 * flushed last, so the shutdown messages still reach the file.
 */
using System.IO;
using System.Windows;
using MeridianMail.Services;
using MeridianMail.Services.AI;
using MeridianMail.Services.AI.Memory;
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace MeridianMail;

/// <summary>
/// The program: the log, the service container, and the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup and disposed in OnExit; it is null before startup has run.
    /// </summary>
    private static ServiceProvider? _services;

    /// <summary>The program's window; hides Application.MainWindow with its own type.</summary>
    public static new MainWindow? MainWindow { get; private set; }

    /// <summary>
    /// Resolves from the shared container and throws when the type was never registered.
    /// </summary>
    public static T GetService<T>() where T : notnull => _services!.GetRequiredService<T>();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeridianMail", "logs");
        // The rolling file sink puts the day into "meridian-.log", which gives one file per day.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(logFolder, "meridian-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        Log.Information("Meridian Mail starting");

        // Singletons are shared by every caller for the program's lifetime; ComposeViewModel below
        // is transient, so each resolution gets a fresh instance.
        var services = new ServiceCollection();
        services.AddSingleton<IGoogleOAuthService, GoogleOAuthStandIn>();
        services.AddSingleton<IImapService, ImapService>();
        services.AddSingleton<ISmtpService, SmtpService>();
        services.AddSingleton<IDatabaseService, DatabaseService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IClaudeAiService, ClaudeAiService>();
        services.AddSingleton<ITextEmbeddingService, HashedEmbeddingService>();
        services.AddSingleton<IVectorMemoryStore, VectorMemoryStore>();
        services.AddSingleton<EmailIngestionWorker>();
        services.AddSingleton<AccountSetupViewModel>();
        services.AddSingleton<InboxViewModel>();
        services.AddSingleton<AiChatViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddTransient<ComposeViewModel>();
        _services = services.BuildServiceProvider();

        // The "startOnLogin" setting decides whether the program is in the user's Run key.
        StartupRegistration.Apply(GetService<ISettingsService>().Get<bool>("startOnLogin"));

        // The window is created only after the container is built, so anything it resolves through
        // GetService is already available.
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        NotificationService.Unregister();
        // Disposes every singleton the container made (IMAP connection, database, ingestion worker).
        _services?.Dispose();
        Log.Information("Meridian Mail exiting");
        // Flushed after the exit message so that the message is written before the process ends.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
