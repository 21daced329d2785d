/*
 * Chooses a sign-in path when the window loads: first-run setup if the protected administrator has
 * not configured security, otherwise automatic sign-in, otherwise the login form. Setup and login
 * both submit through Run, which ignores a second attempt while one is pending and shows any error
 * in the shared state line. A successful attempt, including automatic sign-in, goes to Done, which
 * puts the user into the session and ends the dialog with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Storage;
using EvteVik.Desktop.Services;

namespace EvteVik.Desktop.Views;

/// <summary>Sign-in: first-run setup of the protected administrator, automatic sign-in where it was
/// allowed, otherwise login and password. The signed-in user goes into the session.</summary>
public sealed class SignInWindow : Window
{
    private readonly StackPanel _panel = new() { Margin = new Thickness(28) };
    private readonly TextBlock _state = FormUi.Text("", 13);
    /// <summary>
    /// Set while a sign-in call is awaited, so another click or Enter press is ignored until it
    /// finishes.
    /// </summary>
    private bool _busy;

    public SignInWindow(AccountSecurity accounts, IUserRepository users, AppSession session)
    {
        Title = "IxveLia CCTV — logowanie"; Width = 460; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(13, 21, 32));
        Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += async (_, _) =>
        {
            try
            {
                // Only the first protected administrator is checked. If there is none, or it is
                // already configured, the window moves on to automatic sign-in.
                var admin = (await users.GetAllAsync()).FirstOrDefault(u => u.IsProtectedAdmin);
                if (admin is { SecurityConfigured: false }) { Setup(admin); return; }
                if (await accounts.AutomaticLoginAsync() is { } remembered) { Done(remembered); return; }
                Login();
            }
            catch (Exception ex) { _panel.Children.Add(_state); _state.Text = ex.Message; }
        };

        void Setup(AppUser admin)
        {
            _panel.Children.Add(FormUi.Text("Pierwsze uruchomienie", 25));
            _panel.Children.Add(FormUi.Text("Ustaw hasło konta Administrator (co najmniej 8 znaków) i e-mail, na który przyjdzie kod zmiany hasła.", 13));
            var password = FormUi.Secret(_panel, "Hasło");
            var confirmation = FormUi.Secret(_panel, "Powtórz hasło");
            var email = FormUi.Field(_panel, "E-mail Administratora");
            _panel.Children.Add(_state);
            FormUi.Button(_panel, "Zapisz i zaloguj", async (_, _) =>
                await Run(() => accounts.SetupAsync(admin, null, password.Password, confirmation.Password, email.Text)));
        }

        void Login()
        {
            _panel.Children.Add(FormUi.Text("Zaloguj się", 25));
            var login = FormUi.Field(_panel, "Login");
            var password = FormUi.Secret(_panel, "Hasło");
            var remember = FormUi.Check(_panel, "Logowanie automatyczne na tym komputerze");
            // The single state line is added to whichever form is built, so messages from Run land
            // under that form.
            _panel.Children.Add(_state);
            var button = FormUi.Button(_panel, "Zaloguj", async (_, _) =>
                await Run(() => accounts.LoginAsync(login.Text, password.Password, remember.IsChecked == true)));
            // Making the button the default lets Enter in the login or password box submit.
            button.IsDefault = true;
            login.Focus();
        }

        async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task<AppUser>> signIn)
        {
            if (_busy) return;
            _busy = true;
            // Done is reached only when signIn returns a user; a thrown exception leaves the form
            // open with its message shown.
            try { _state.Text = "Sprawdzanie…"; Done(await signIn()); }
            catch (Exception ex) { _state.Text = ex.Message; }
            finally { _busy = false; }
        }

        void Done(AppUser user)
        {
            session.SignIn(user);
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
    }
}
