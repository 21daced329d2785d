/*
 * Runs the application start in order. It opens and migrates the SQLite database, checks the
 * licence and, if it is not allowed, offers the activation window. It then ensures a default
 * administrator, builds the shared service container, asks the user to sign in and opens the main
 * window on the protocol view model. Closing either dialog without confirming ends the
 * application, and any exception along the way is shown and ends it with exit code 1.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Storage;
using EvteVik.Desktop.Services;
using EvteVik.Desktop.Services.Licensing;
using EvteVik.Desktop.ViewModels.Protocol;
using EvteVik.Desktop.Views;

namespace EvteVik.Desktop;

/// <summary>Start: the licence check, then sign-in, then the main window, over the real classes.</summary>
public partial class App : Application
{
    /// <summary>
    /// Set only once startup reaches the container build; until then it is null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// async void, so every failure must be caught below or it would escape to the dispatcher.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            var database = new SqliteConnectionFactory();
            // The schema is brought up to date before any repository touches the database.
            SchemaMigrator.Ensure(database);
            var credentials = new ProtectedCredentialStore();
            // The licence comes first. The project holds no server key, so the gate stays closed.
            var license = new LicenseService(credentials, LicenseService.EmbeddedPublicKey(), HardwareIdentity.Read());
            var licence = await license.CheckAsync();
            if (!licence.Allowed && new ActivationWindow(license, licence).ShowDialog() != true) { Shutdown(); return; }

            var hasher = new Pbkdf2PasswordHasher();
            var users = new SqliteUserRepository(database);
            await BootstrapUsers.EnsureDefaultAdminAsync(users, hasher);
            var session = new AppSession();
            // Device access goes through the session wrapper, and this same instance is shared by
            // the container, the live board and the view model.
            var devices = new SessionDeviceRepository(new SqliteDeviceRepository(database), session);
            var mailSettings = new SqliteMailSettingsStore(database, credentials);
            var accounts = new AccountSecurity(users, hasher, credentials, new SmtpMailSender(mailSettings));
            Services = new ServiceCollection()
                .AddSingleton<ICredentialStore>(credentials).AddSingleton<IPasswordHasher>(hasher).AddSingleton<IUserRepository>(users)
                .AddSingleton<IDeviceRepository>(devices).AddSingleton(session).AddSingleton<IMailSettingsStore>(mailSettings).AddSingleton(accounts)
                .BuildServiceProvider();
            if (new SignInWindow(accounts, users, session).ShowDialog() != true) { Shutdown(); return; }

            var window = new MainWindow(new ProtocolViewModel(devices, credentials, new LiveBoard(devices, credentials)));
            MainWindow = window;
            // From here on, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "IxveLia CCTV", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
