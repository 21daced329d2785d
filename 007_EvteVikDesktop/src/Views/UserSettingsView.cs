/*
 * A WPF control that lists application accounts on the left and edits the chosen one on the right,
 * with a footer of action buttons and a status line. RefreshAsync loads accounts, keeps only the
 * signed-in user unless the session can manage users, and selects one. That selection fires
 * SelectionChanged, which rebuilds the editor through EditAsync. Save re-reads users, checks
 * rights again, edits a JSON copy of the account, stores it and then rewrites per-device access
 * lists. Password change and deletion go through AccountSecurity, and every handler reports errors
 * in the status text.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Core.Security;
using EvteVik.Desktop.Services;
using IxveLia.CCTV.Storage;
using Application = System.Windows.Application;
using IoPath = System.IO.Path;
namespace EvteVik.Desktop.Views;

/// <summary>Administracja kontami aplikacji i ich dostępem do rejestratorów.</summary>
public sealed class UserSettingsView : System.Windows.Controls.UserControl
{
    private Button _add=null!;
    private readonly WrapPanel _footer=new();
    private readonly ListBox _list=new(){DisplayMemberPath="DisplayTitle"};
    private readonly StackPanel _detail=new();
    /// <summary>
    /// _busy stops a second Save click from starting while an earlier save is still awaiting; it is
    /// reset in finally, even when the save fails.
    /// </summary>
    private readonly TextBlock _message=FormUi.Text("",13); private bool _busy;
    /// <summary>
    /// Resolves a service from App.Services on every use; GetRequiredService throws if the type is
    /// not registered.
    /// </summary>
    private T Service<T>() where T:notnull=>App.Services.GetRequiredService<T>();

    public UserSettingsView()
    {
        var grid=new Grid{Margin=new Thickness(16)};
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(280)});
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(20)});
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left=new DockPanel();
        var top=new StackPanel();
        top.Children.Add(FormUi.Text("Użytkownicy aplikacji",20));
        // RefreshAsync hides this button for non-managers, and the handler checks the right again
        // before opening an empty editor.
        _add=FormUi.Button(top,"＋ Dodaj użytkownika",async(_,_)=>{
            if(Service<AppSession>().CanManageUsers)await EditAsync(null);
            else _message.Text="Wymagany administrator.";
        });
        DockPanel.SetDock(top,Dock.Top);left.Children.Add(top);left.Children.Add(_list);grid.Children.Add(left);
        var right=new DockPanel();Grid.SetColumn(right,2);
        DockPanel.SetDock(_message,Dock.Bottom);right.Children.Add(_message);
        DockPanel.SetDock(_footer,Dock.Bottom);right.Children.Add(_footer);
        right.Children.Add(new ScrollViewer{Content=_detail,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        grid.Children.Add(right);Content=grid;
        // Setting SelectedItem in RefreshAsync raises this event, so a refresh also rebuilds the
        // editor. A null selection does not match the pattern and is ignored.
        _list.SelectionChanged+=async(_,_)=>{if(_list.SelectedItem is AppUser u)await EditAsync(u);};
        // Errors from the first load go to the status text instead of escaping the event handler.
        Loaded+=async(_,_)=>{try{await RefreshAsync();}catch(Exception ex){_message.Text=ex.Message;}};
    }

    public async Task RefreshAsync(Guid? selected=null)
    {
        var session=Service<AppSession>(); _add.Visibility=session.CanManageUsers?Visibility.Visible:Visibility.Collapsed;
        var users=(await Service<IUserRepository>().GetAllAsync())
            .Where(u=>session.CanManageUsers||u.Id==session.User?.Id).ToArray();
        _list.ItemsSource=users;
        // If the requested id is not in the list, for example after a deletion, the first user is
        // chosen. An empty list leaves nothing selected.
        _list.SelectedItem=users.FirstOrDefault(u=>u.Id==selected)??users.FirstOrDefault();
    }
    private async Task EditAsync(AppUser? user)
    {
        // Non-managers may open only their own account, and nothing opens when no one is signed
        // in.
        var session=Service<AppSession>(); if(session.User==null||session.CanManageUsers==false&&user?.Id!=session.User.Id)return;
        // Clearing the selection for a new account raises SelectionChanged with null, which the
        // handler ignores.
        if(user==null)_list.SelectedItem=null; _footer.Children.Clear();_detail.Children.Clear();
        var stack=new StackPanel();_detail.Children.Add(FormUi.Card(stack));
        stack.Children.Add(FormUi.Text(user==null?"Nowy użytkownik":user.DisplayTitle,24));
        stack.Children.Add(FormUi.Text("To konto aplikacji — niezależne od loginów rejestratorów.",13));
        var login=FormUi.Field(stack,"Login *",user?.Login??"");login.IsEnabled=session.CanManageUsers&&user?.IsProtectedAdmin!=true;
        var name=FormUi.Field(stack,"Nazwa",user?.DisplayName??"");
        var email=FormUi.Field(stack,"E-mail odzyskiwania *",user?.Email??"");
        var old=FormUi.Secret(stack,"Obecne hasło (wymagane przy zmianie własnego e-maila)");
        // The current-password box is shown only on one's own account, the case where Save checks
        // it.
        old.Visibility=user?.Id==session.User.Id?Visibility.Visible:Visibility.Collapsed;
        PasswordBox? password=null,confirm=null;
        if(user==null){password=FormUi.Secret(stack,"Hasło *");confirm=FormUi.Secret(stack,"Powtórz hasło *");}
        var admin=FormUi.Check(stack,"Administrator aplikacji",user?.Role==UserRole.Administrator);
        // An administrator cannot change their own role or the protected admin's role from this
        // form.
        admin.IsEnabled=session.CanManageUsers&&user?.IsProtectedAdmin!=true&&user?.Id!=session.User.Id;
        var automatic=FormUi.Check(stack,"Automatyczne logowanie na tym komputerze",user?.AutoLoginEnabled==true);
        // Auto-login can only be switched off here: the box is enabled only when it is already on.
        automatic.IsEnabled=user?.AutoLoginEnabled==true;
        automatic.ToolTip="Odznacz i zapisz, aby ponownie pytać o hasło. Włączanie tej zgody jest dostępne w oknie logowania.";
        if(user?.IsProtectedAdmin==true)stack.Children.Add(FormUi.Text("Konto głównego Administratora jest chronione przed usunięciem i odebraniem uprawnień.",13));
        stack.Children.Add(FormUi.Text("Dostęp do rejestratorów",18));
        var devices=await Service<IDeviceRepository>().GetAllAsync();
        var choices=new List<(NvrDevice Device,CheckBox Box)>();
        foreach(var d in devices){
            // A new account starts as an operator, so a device open to all users starts ticked.
            var c=FormUi.Check(stack,d.DisplayName,DeviceAccess.Allows(user??new AppUser(),d));
            // Device boxes are locked for administrators, and Save skips device changes when the
            // saved account is an administrator.
            c.IsEnabled=session.CanManageUsers&&user?.Role!=UserRole.Administrator;
            choices.Add((d,c));}
        // Cancel rebuilds the editor from storage through RefreshAsync, discarding unsaved input.
        FormUi.Button(_footer,"Anuluj",async(_,_)=>await RefreshAsync(user?.Id));
        FormUi.Button(_footer,"Zapisz",async(_,_)=>{
            if(_busy)return;_busy=true;
            try{
                var all=await Service<IUserRepository>().GetAllAsync();
                // First throws if the signed-in user no longer exists or is disabled, so Save
                // stops with that message.
                var current=all.First(u=>u.Id==session.User.Id&&u.IsEnabled);
                if(user==null&&current.Role!=UserRole.Administrator)throw new UnauthorizedAccessException();
                all=await Service<IUserRepository>().GetAllAsync();
                var editable=user==null?null:all.First(u=>u.Id==user.Id);
                if(editable!=null&&editable.Id!=current.Id&&current.Role!=UserRole.Administrator)throw new UnauthorizedAccessException();
                // A JSON round trip gives a separate copy to edit, so nothing is changed until
                // SaveAsync succeeds.
                var item=JsonSerializer.Deserialize<AppUser>(JsonSerializer.Serialize(editable ?? new AppUser()))!;
                // Logins are compared trimmed and case-insensitively, so "Admin " clashes with an
                // existing "admin".
                if(string.IsNullOrWhiteSpace(login.Text)||all.Any(u=>u.Id!=item.Id&&string.Equals(u.Login,login.Text.Trim(),StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("Login jest pusty lub zajęty.");
                AccountSecurity.ValidateEmail(email.Text.Trim(),true);
                // Changing one's own e-mail needs the current password, verified against the
                // stored hash and salt.
                if(item.Id==current.Id&&item.Email!=email.Text.Trim()&&!Service<IPasswordHasher>().Verify(old.Password,item.PasswordHash,item.PasswordSalt))
                    throw new UnauthorizedAccessException("Zmiana własnego e-maila wymaga obecnego hasła.");
                // A new e-mail drops any pending password-reset code and its expiry.
                if(item.Email!=email.Text.Trim()){item.PasswordResetHash=null;item.PasswordResetUntilUtc=null;}
                item.Login=login.Text.Trim();item.DisplayName=name.Text.Trim();item.Email=email.Text.Trim();
                // The role comes from the checkbox only when an administrator edits another,
                // unprotected account. Otherwise the copy keeps its role.
                if(current.Role==UserRole.Administrator&&!item.IsProtectedAdmin&&item.Id!=current.Id)
                    item.Role=admin.IsChecked==true?UserRole.Administrator:UserRole.Operator;
                if(user==null){
                    AccountSecurity.ValidatePassword(password?.Password??"",confirm?.Password??"");
                    Service<IPasswordHasher>().CreateHash(password?.Password??"",out var hash,out var salt);
                    item.PasswordHash=hash;item.PasswordSalt=salt;item.SecurityConfigured=true;
                }
                // Unticking auto-login also assigns a fresh AuthenticationVersion.
                if(item.AutoLoginEnabled&&automatic.IsChecked!=true){
                    item.AutoLoginEnabled=false;item.AuthenticationVersion=Guid.NewGuid();
                }
                await Service<IUserRepository>().SaveAsync(item);
                // Access lists change only when an administrator saves a non-administrator
                // account.
                if(current.Role==UserRole.Administrator&&item.Role!=UserRole.Administrator)
                    foreach(var choice in choices){
                        var device=JsonSerializer.Deserialize<NvrDevice>(JsonSerializer.Serialize(choice.Device))!;
                        bool was=DeviceAccess.Allows(item,choice.Device),wants=choice.Box.IsChecked==true;
                        // Devices whose access would not change are left untouched.
                        if(was==wants)continue;
                        if(device.AllUsersAccess){device.AllUsersAccess=false;
                            // A device open to all is turned into an explicit list of every other
                            // non-admin, so they keep access. For example, with operators A, B and
                            // C, unticking C leaves [A, B].
                            device.AllowedUserIds=all.Where(u=>u.Role!=UserRole.Administrator&&u.Id!=item.Id).Select(u=>u.Id).ToList();}
                        if(wants){if(!device.AllowedUserIds.Contains(item.Id))device.AllowedUserIds.Add(item.Id);}
                        else device.AllowedUserIds.Remove(item.Id);
                        await Service<IDeviceRepository>().SaveAsync(device);}
                // Re-signing in with the saved copy keeps the session in step with the edited
                // account.
                if(item.Id==current.Id)session.SignIn(item);
                // Clearing the password boxes keeps the typed passwords from staying on screen
                // after a successful save.
                password?.Clear();confirm?.Clear();old.Clear();await RefreshAsync(item.Id);
                _message.Text="Zapisano konto i dostęp do rejestratorów.";
            }catch(Exception ex){_message.Text=ex.Message;}finally{_busy=false;}
        });
        if(user!=null){
            FormUi.Button(_footer,"Zmień hasło",async(_,_)=>{
                bool own=user.Id==session.User?.Id;
                // The second argument is true for one's own account or the protected admin.
                var dialog=new ChangePasswordDialog(user.Login,own||user.IsProtectedAdmin,user.Email){
                    Owner=Window.GetWindow(this),
                    SendCodeAsync=async()=>{
                        // The delegate returns null on success and the error text on failure.
                        try{await Service<AccountSecurity>().RequestCodeAsync(user.Login);return null!;}
                        catch(Exception ex){return ex.Message;}}};
                if(dialog.ShowDialog()!=true)return;
                try{
                    // The new password is passed twice, as both the password and its confirmation.
                    var updated=await Service<AccountSecurity>().ChangePasswordAsync(
                        user.Id,session.User?.Id,dialog.CurrentPassword,dialog.ResetCode,
                        dialog.NewPassword??"",dialog.NewPassword??"");
                    if(own)session.SignIn(updated);
                    await RefreshAsync(user.Id);
                    _message.Text="Hasło zmienione. Automatyczne logowanie zostało wyłączone.";
                }catch(Exception ex){_message.Text=ex.Message;}});
            // Only managers see Delete, and never on the protected admin or on their own account.
            if(session.CanManageUsers&&!user.IsProtectedAdmin&&user.Id!=session.User.Id)
            FormUi.Button(_footer,"Usuń użytkownika",async(_,_)=>{
                if(MessageBox.Show(Window.GetWindow(this),
                    $"Trwale usunąć konto „{user.DisplayTitle}”?","Użytkownicy",
                    MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
                // The acting user's id goes along with the target id, and the list then reloads
                // with its first user selected.
                try{await Service<AccountSecurity>().DeleteAsync(session.User.Id,user.Id);
                    await RefreshAsync();}catch(Exception ex){_message.Text=ex.Message;}});
        }}
}
