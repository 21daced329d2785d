/*
 * Code-behind for a password change dialog with two modes. In the self-service mode the user gives
 * the current password or an emailed code; in the other mode only the new password, typed twice.
 * OnForgot calls the caller-supplied SendCodeAsync and switches the form to code entry. OnOk
 * validates the input, then sets NewPassword plus either CurrentPassword or ResetCode before
 * closing with DialogResult true.
 */
using System.Threading.Tasks;
using System.Windows;

namespace EvteVik.Desktop.Views;

public partial class ChangePasswordDialog : Window
{
    private readonly bool _requireCurrent;
    private readonly bool _hasEmail;

    /// <summary>
    /// Assigned only when OnOk succeeds, so read it only after a true dialog result.
    /// </summary>
    public string NewPassword { get; private set; }
    public string? CurrentPassword { get; private set; }
    public string? ResetCode { get; private set; }
    public bool UsedResetCode { get; private set; }

    /// <summary>
    /// Returns null when the code was sent; any other string is an error message shown to the user.
    /// </summary>
    public System.Func<Task<string?>>? SendCodeAsync { get; set; }

    public ChangePasswordDialog(string who, bool requireCurrent, string email)
    {
        InitializeComponent();
        _requireCurrent = requireCurrent;
        _hasEmail = !string.IsNullOrWhiteSpace(email);
        if (requireCurrent)
        {
            IntroText.Text = "Zmieniasz własne hasło (" + who + "). Podaj obecne albo poproś o kod na e-mail (ważny 10 min). Nowe hasło wpisz dwa razy.";
            CurrentPanel.Visibility = Visibility.Visible;
            ForgotBtn.IsEnabled = _hasEmail;
            ForgotBtn.Content = _hasEmail ? "Nie pamiętam hasła — wyślij kod na " + email : "Najpierw dopisz e-mail do konta";
        }
        else
        {
            IntroText.Text = "Ustaw nowe hasło dla " + who + ". Wpisz je dwa razy. Obecne nie jest wymagane.";
            CurrentPanel.Visibility = Visibility.Collapsed;
            Height = 340;
        }
        // Focus waits for Loaded because controls cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => (requireCurrent ? CurrentBox : (UIElement)NewBox).Focus();
    }

    private async void OnForgot(object sender, RoutedEventArgs e)
    {
        if (SendCodeAsync == null || !_hasEmail) return;
        ForgotBtn.IsEnabled = false;
        ErrorText.Text = "Wysyłanie kodu…";
        try
        {
            var sent = await SendCodeAsync();
            // A non-null result is error text, and the button is re-enabled so the user can retry.
            if (sent != null)
            {
                ErrorText.Text = sent;
                ForgotBtn.IsEnabled = true;
                return;
            }
            // From here on OnOk asks for the code instead of the current password, even though the
            // mode would otherwise require the password.
            UsedResetCode = true;
            CurrentPanel.Visibility = Visibility.Collapsed;
            CodePanel.Visibility = Visibility.Visible;
            CodeHint.Text = "Kod z wiadomości e-mail (ważny 10 minut).";
            ErrorText.Text = "Kod wysłany. Sprawdź skrzynkę.";
            CodeBox.Focus();
        }
        catch (System.Exception ex)
        {
            ErrorText.Text = ex.Message;
            ForgotBtn.IsEnabled = true;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // These length and match checks run in both modes; each failure shows a message and leaves
        // the dialog open.
        if (NewBox.Password.Length < 8)
        {
            ErrorText.Text = "Nowe hasło musi mieć co najmniej 8 znaków.";
            return;
        }
        if (NewBox.Password != ConfirmBox.Password)
        {
            ErrorText.Text = "Nowe hasło i powtórzenie nie są takie same.";
            return;
        }
        if (UsedResetCode)
        {
            // The trimmed length must be exactly 6, so " 123456 " is stored as "123456".
            if (string.IsNullOrWhiteSpace(CodeBox.Text) || CodeBox.Text.Trim().Length != 6)
            {
                ErrorText.Text = "Podaj 6-cyfrowy kod z e-maila.";
                return;
            }
            ResetCode = CodeBox.Text.Trim();
            // On success at most one of ResetCode and CurrentPassword is non-null; in the mode
            // without a current password, neither is set.
            CurrentPassword = null;
        }
        else if (_requireCurrent)
        {
            if (string.IsNullOrEmpty(CurrentBox.Password))
            {
                ErrorText.Text = "Podaj obecne hasło albo użyj kodu z e-maila.";
                return;
            }
            if (CurrentBox.Password == NewBox.Password)
            {
                ErrorText.Text = "Nowe hasło musi być inne niż obecne.";
                return;
            }
            CurrentPassword = CurrentBox.Password;
        }
        NewPassword = NewBox.Password;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
