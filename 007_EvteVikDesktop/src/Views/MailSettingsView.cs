/*
 * Builds a scrolling form for the SMTP account that sends the password reset code, fills it from
 * the mail settings store when the control is loaded, and writes it back through the same store
 * when the save button is pressed. The store and the session come from App.Services. The load
 * handler disables the whole form when the session cannot configure, and the save handler checks
 * the same flag again before doing anything. Validation, load and save errors all appear in the
 * message line under the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using EvteVik.Desktop.Services;

namespace EvteVik.Desktop.Views;

/// <summary>The SMTP account that sends the password reset code; the password stays in the credential store.</summary>
public sealed class MailSettingsView : UserControl
{
    public MailSettingsView()
    {
        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(FormUi.Text("Poczta e-mail", 20));
        panel.Children.Add(FormUi.Text("Serwer SMTP, przez który aplikacja wysyła kod zmiany hasła.", 13));
        var host = FormUi.Field(panel, "Serwer SMTP (host) *");
        var port = FormUi.Field(panel, "Port *", "587");
        var ssl = FormUi.Check(panel, "Połączenie szyfrowane (SSL/TLS)", true);
        var user = FormUi.Field(panel, "Użytkownik SMTP");
        var password = FormUi.Secret(panel, "Hasło SMTP (puste = zachowaj zapisane)");
        var from = FormUi.Field(panel, "Adres nadawcy *");
        var name = FormUi.Field(panel, "Nazwa nadawcy");
        // The message line is created here but added to the panel only after the save button, so
        // it shows below that button.
        var message = FormUi.Text("", 13);
        var store = App.Services.GetRequiredService<IMailSettingsStore>();
        var session = App.Services.GetRequiredService<AppSession>();
        FormUi.Button(panel, "Zapisz ustawienia poczty", async (_, _) =>
        {
            try
            {
                if (!session.CanConfigure) throw new UnauthorizedAccessException("Tylko administrator może zmieniać ustawienia poczty.");
                // A port that is not a number, such as "abc", and one out of range, such as "0" or
                // "70000", both give this same message.
                if (string.IsNullOrWhiteSpace(host.Text) || !int.TryParse(port.Text, out var number) || number is < 1 or > 65535)
                    throw new ArgumentException("Podaj serwer SMTP i port 1–65535.");
                IxveLia.CCTV.Storage.AccountSecurity.ValidateEmail(from.Text.Trim(), true);
                // The stored settings are read first so that an empty password box keeps the saved
                // password instead of blanking it.
                var stored = await store.LoadAsync();
                await store.SaveAsync(new MailSettings
                {
                    Host = host.Text.Trim(), Port = number, UseSsl = ssl.IsChecked == true, Username = user.Text.Trim(),
                    Password = password.Password.Length > 0 ? password.Password : stored.Password,
                    FromAddress = from.Text.Trim(), FromName = name.Text.Trim()
                });
                // The password box is cleared only after a successful save; a failed save leaves
                // what was typed.
                password.Clear();
                message.Text = "Zapisano ustawienia poczty.";
            }
            catch (Exception ex) { message.Text = ex.Message; }
        });
        panel.Children.Add(message);
        Loaded += async (_, _) =>
        {
            try
            {
                var settings = await store.LoadAsync();
                // The stored password is never put back into the form, so the password box starts
                // empty.
                host.Text = settings.Host; port.Text = settings.Port.ToString(); ssl.IsChecked = settings.UseSsl;
                user.Text = settings.Username; from.Text = settings.FromAddress; name.Text = settings.FromName;
                panel.IsEnabled = session.CanConfigure;
            }
            catch (Exception ex) { message.Text = ex.Message; }
        };
    }
}
