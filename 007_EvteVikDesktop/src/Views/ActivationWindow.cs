/*
 * Builds a dialog in code that registers this machine's licence and checks for approval through
 * LicenseService. Both action buttons share the _busy flag, so only one request runs at a time.
 * Both buttons end in CheckNowAsync, which closes the dialog with DialogResult true once the
 * service reports the licence as allowed. Any exception's message replaces the status text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvteVik.Desktop.Services.Licensing;

namespace EvteVik.Desktop.Views;

public sealed class ActivationWindow : Window
{
    /// <summary>
    /// Set while a register or check request is awaited; clicks during that time are dropped, not
    /// queued.
    /// </summary>
    private bool _busy;
    public ActivationWindow(LicenseService service, LicenseResult initial, string? suggestedEmail=null)
    {
        Title="HIKusPOKus — licencja stanowiska"; Width=620; Height=620; MinHeight=520; WindowStartupLocation=WindowStartupLocation.CenterScreen;
        var panel=new StackPanel { Margin=new Thickness(28)};
        Content=new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        panel.Children.Add(FormUi.Text("Aktywuj to stanowisko",25));
        panel.Children.Add(FormUi.Text("Podaj e-mail licencji. Każdy komputer wymaga osobnej akceptacji administratora. Ten sam e-mail może obejmować kilka stanowisk.",13));
        // Prefers the email the service already holds, then the suggested one, then empty.
        var email=FormUi.Field(panel,"E-mail licencji",service.Email.Length>0?service.Email:(suggestedEmail??""));
        var machine=FormUi.Field(panel,"Identyfikator tego komputera",service.MachineId); machine.IsReadOnly=true; machine.FontSize=11.0;
        panel.Children.Add(FormUi.Text("Zgłoszenie przekazuje e-mail, skrót identyfikatora sprzętu, publiczny klucz instalacji, nazwę komputera i wersję aplikacji. Nie przekazuje obrazu ani haseł NVR.",13));
        var state=FormUi.Text(initial.Message,13); panel.Children.Add(state);
        var row=new WrapPanel(); panel.Children.Add(row);
        FormUi.Button(row,"Wyślij zgłoszenie",async (_,_)=>{
            // Registration is followed at once by a check, so an already approved registration
            // closes the dialog without a second click.
            if(_busy)return; _busy=true; try { state.Text="Wysyłanie zgłoszenia…"; await service.RegisterAsync(email.Text); await CheckNowAsync(); } catch(Exception error){ state.Text=error.Message; } finally { _busy=false; }
        });
        FormUi.Button(row,"Sprawdź zatwierdzenie",async (_,_)=>{
            if(_busy)return; _busy=true; try { state.Text="Sprawdzanie…"; await CheckNowAsync(); } catch(Exception error){ state.Text=error.Message; } finally { _busy=false; }
        });
        FormUi.Button(row,"Zamknij",(_,_)=>DialogResult=false);
        panel.Children.Add(FormUi.Text("Potwierdzenie jest sprawdzane co 15 minut. Podpisana licencja pozwala pracować bez serwera maksymalnie 24 godziny od ostatniego potwierdzenia.",13));

        // A local function that captures the state text and the window; setting DialogResult true
        // closes a window opened with ShowDialog.
        async Task CheckNowAsync()
        {
            var result=await service.CheckAsync(); state.Text=result.Message;
            if(result.Allowed) DialogResult=true;
        }
    }
}
