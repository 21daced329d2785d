/*
 * Lists recorders from the device repository on the left and, on the right, shows either a
 * read-only card for the selected one or an add/edit form built in code. Selecting an item calls
 * Show, while the ＋ or edit button calls EditAsync, whose Save handler validates input, stores any
 * new password in the credential store, saves the device, then reloads the view model, the board
 * and the list. The flags _editing and _busy block refreshes, selection changes and overlapping
 * saves or deletes. _restoringSelection mutes the SelectionChanged handler while the code moves
 * the selection itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.DependencyInjection;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using EvteVik.Desktop.Services;
using EvteVik.Desktop.ViewModels.Protocol;
using IxveLia.CCTV.Storage;

namespace EvteVik.Desktop.Views;

/// <summary>Pełnoprawne formularze dodawania, edycji i usuwania rejestratorów.</summary>
public sealed class DeviceSettingsView : UserControl
{
	Button? _add;
	readonly WrapPanel _footer = new();
	readonly ListBox _list = new() { DisplayMemberPath = "DisplayName" };
	readonly StackPanel _detail = new();
	readonly TextBlock _message = FormUi.Text("", 13);
	/// <summary>
	/// _editing stays true while a form is open, _busy while a save or delete runs, and
	/// _restoringSelection while the code sets _list.SelectedItem so the handler ignores it.
	/// </summary>
	bool _editing, _busy, _restoringSelection;
	/// <summary>
	/// Last device shown from the list, used to put the selection back when the user keeps unsaved
	/// edits.
	/// </summary>
	NvrDevice? _previous;
	/// <summary>
	/// Casts on every access, so it throws if DataContext is not a ProtocolViewModel.
	/// </summary>
	ProtocolViewModel Vm => (ProtocolViewModel)DataContext;
	T Service<T>() where T : notnull => App.Services.GetRequiredService<T>();

	public DeviceSettingsView()
	{
		var grid = new Grid { Margin = new Thickness(16) };
		grid.ColumnDefinitions.Add(new() { Width = new GridLength(280) });
		grid.ColumnDefinitions.Add(new() { Width = new GridLength(20) });
		grid.ColumnDefinitions.Add(new());
		var left = new DockPanel();
		var head = new DockPanel();
		head.Children.Add(FormUi.Text("Rejestratory", 20));
		var add = new Button
		{
			Content = "＋",
			ToolTip = "Dodaj rejestrator",
			Width = 40,
			Margin = new Thickness(8, 0, 0, 8)
		};
		_add = add;
		DockPanel.SetDock(add, Dock.Right);
		// Inserted first and docked right so the title, as the last child, fills the remaining
		// width.
		head.Children.Insert(0, add);
		DockPanel.SetDock(head, Dock.Top);
		left.Children.Add(head);
		left.Children.Add(_list);
		grid.Children.Add(left);
		var right = new DockPanel();
		Grid.SetColumn(right, 2);
		// Message and footer are docked to the bottom before the ScrollViewer, so the
		// ScrollViewer, added last, takes the rest of the space.
		DockPanel.SetDock(_message, Dock.Bottom);
		right.Children.Add(_message);
		DockPanel.SetDock(_footer, Dock.Bottom);
		right.Children.Add(_footer);
		right.Children.Add(new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		grid.Children.Add(right);
		Content = grid;
		_detail.Children.Add(FormUi.Text("Wybierz rejestrator z listy lub kliknij ＋, aby dodać nowy.", 18));
		add.Click += async (_, _) =>
		{
			if (!RequireAdmin() || !CanDiscard()) return;
			await EditAsync(null);
		};
		_list.SelectionChanged += (_, _) =>
		{
			if (_restoringSelection) return;
			if (_list.SelectedItem is NvrDevice device)
			{
				// If the user declines to discard, the selection goes back to _previous with the
				// flag set, so this handler does not run again for that change.
				if (_editing && !CanDiscard()) { _restoringSelection = true; _list.SelectedItem = _previous; _restoringSelection = false; return; }
				_editing = false; _previous = device; Vm.SelectedEndpoint = device; Show(device);
			}
		};
		Loaded += async (_, _) => { try { await RefreshAsync(); } catch (Exception ex) { _message.Text = ex.Message; } };
	}

	/// <summary>
	/// Returns true for users allowed to configure; otherwise Set writes the message and returns
	/// false, so one expression both reports and refuses.
	/// </summary>
	bool RequireAdmin() => Service<AppSession>().CanConfigure || Set("Tylko administrator może zmieniać rejestratory.");
	bool Set(string value) { _message.Text = value; return false; }
	/// <summary>
	/// Prompts only while a form is open; with no edit in progress, discarding is always allowed.
	/// </summary>
	bool CanDiscard() => !_editing || MessageBox.Show(Window.GetWindow(this), "Odrzucić niezapisane zmiany?", "Rejestratory", MessageBoxButton.YesNo) == MessageBoxResult.Yes;

	public async Task RefreshAsync(Guid? selected = null)
	{
		// Leaves an open form alone, so Cancel and Save clear _editing before they call this.
		if (_editing) return;
		_add!.Visibility = Service<AppSession>().CanConfigure ? Visibility.Visible : Visibility.Collapsed;
		var devices = await Service<IDeviceRepository>().GetAllAsync();
		var id = selected ?? (_list.SelectedItem as NvrDevice)?.Id;
		_list.ItemsSource = devices;
		// Prefers the given id, then the current selection, then the first device. After a delete
		// the old id is missing, so the first device is picked. Setting SelectedItem raises
		// SelectionChanged, which calls Show.
		_list.SelectedItem = devices.FirstOrDefault(d => d.Id == id) ?? devices.FirstOrDefault();
		if (devices.Count == 0)
		{
			_detail.Children.Clear(); _detail.Children.Add(FormUi.Text("Kliknij ＋ nad listą, aby dodać pierwszy rejestrator.", 18));
		}
	}

	async Task EditAsync(NvrDevice? device)
	{
		if (!RequireAdmin() || _busy) return;
		if (device == null)
		{
			// A new device starts with no selection; the flag stops the handler from showing a
			// card over the form.
			_restoringSelection = true;
			_list.SelectedItem = null;
			_restoringSelection = false;
		}
		_editing = true; _footer.Children.Clear(); _detail.Children.Clear();
		var body = new StackPanel();
		_detail.Children.Add(FormUi.Card(body));
		body.Children.Add(FormUi.Text(device == null ? "Nowy rejestrator" : "Edycja rejestratora", 24));
		var fields = new UniformGrid { Columns = 2 };
		body.Children.Add(fields);
		// Each field gets its own panel in the two-column grid, so fields fill left to right in
		// pairs.
		StackPanel Col()
		{
			var panel = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
			fields.Children.Add(panel);
			return panel;
		}
		var name = FormUi.Field(Col(), "Nazwa *", device?.DisplayName ?? "");
		var host = FormUi.Field(Col(), "Adres IP lub nazwa hosta *", device?.Host ?? "");
		var port = FormUi.Field(Col(), "Port TCP *", (device?.SdkPort ?? 8000).ToString());
		var login = FormUi.Field(Col(), "Login NVR *", device?.Username ?? "");
		// The password box is never prefilled; left empty on edit, the stored key is kept.
		var password = FormUi.Secret(Col(), device == null ? "Hasło NVR *" : "Nowe hasło NVR (puste = zachowaj zapisane)");
		var location = FormUi.Field(Col(), "Lokalizacja (opcjonalnie)", device?.LocationName ?? "");
		var email = FormUi.Field(Col(), "E-mail administratora rejestratora (opcjonalnie)", device?.AdministratorEmail ?? "");
		var visible = FormUi.Check(body, "Pokaż na liście podglądu na żywo", device == null || Vm.Board.Preference(device.Id).Visible);
		var all = FormUi.Check(body, "Dostęp: wszyscy użytkownicy", device?.AllUsersAccess ?? true);
		var access = new StackPanel();
		body.Children.Add(access);
		var choices = new List<(AppUser User, CheckBox Box)>();
		// Only enabled non-administrator users are offered, since administrators always have
		// access.
		foreach (var user in (await Service<IUserRepository>().GetAllAsync()).Where(u => u.Role != UserRole.Administrator && u.IsEnabled))
		{
			var box = FormUi.Check(access, user.DisplayTitle, device?.AllowedUserIds.Contains(user.Id) ?? false);
			choices.Add((user, box));
		}
		// Disabling the list does not clear its boxes; Save still collects every ticked user.
		access.IsEnabled = !(all.IsChecked ?? false);
		all.Click += (_, _) => access.IsEnabled = !(all.IsChecked ?? false);
		body.Children.Add(FormUi.Text("Administratorzy zawsze mają dostęp. Hasła nie można odsłonić. Zapis nie zmienia konfiguracji rejestratora.", 13));
		// For a new device the id is null, so RefreshAsync falls back to the first device.
		FormUi.Button(_footer, "Anuluj", async (_, _) => { _editing = false; password.Clear(); await RefreshAsync(device?.Id); });
		FormUi.Button(_footer, "Zapisz", async (_, _) =>
		{
			if (_busy) return;
			_busy = true;
			string? newSecret = null;
			var saved = false;
			try
			{
				if (!RequireAdmin()) return;
				// For example, port "70000" fails the range check and "abc" fails TryParse, and
				// both end in the catch with this message.
				if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(host.Text) || string.IsNullOrWhiteSpace(login.Text) || !int.TryParse(port.Text, out var sdkPort) || sdkPort is < 1 or > 65535) throw new ArgumentException("Uzupełnij nazwę, adres, port 1–65535 i login.");
				if (Uri.CheckHostName(host.Text.Trim()) == UriHostNameType.Unknown) throw new ArgumentException("Podaj sam adres IP lub nazwę hosta, bez protokołu i ścieżki.");
				AccountSecurity.ValidateEmail(email.Text.Trim());
				// Edits go to a JSON copy, so a failed save leaves the listed instance unchanged.
				var item = device == null ? new NvrDevice() : Clone(device);
				// A password is required only when the device has no key or its key has no stored
				// value.
				if (password.Password.Length == 0 && (string.IsNullOrEmpty(item.CredentialKey) || string.IsNullOrEmpty(Service<ICredentialStore>().Load(item.CredentialKey)))) throw new ArgumentException("Podaj hasło NVR.");
				item.DisplayName = name.Text.Trim(); item.Host = host.Text.Trim(); item.SdkPort = sdkPort; item.Username = login.Text.Trim();
				item.LocationName = location.Text.Trim(); item.AdministratorEmail = email.Text.Trim(); item.TransportKind = NvrTransportKind.Tcp8000;
				item.AllUsersAccess = all.IsChecked ?? false; item.AllowedUserIds = [.. choices.Where(c => c.Box.IsChecked == true).Select(c => c.User.Id)];
				if (password.Password.Length > 0)
				{
					// A fresh key, made from the device id and a new Guid, keeps the old secret in
					// place until the device itself has been saved.
					newSecret = "hikprotocol:" + item.Id.ToString("N") + ":" + Guid.NewGuid().ToString("N");
					Service<ICredentialStore>().Save(newSecret, password.Password);
					item.CredentialKey = newSecret;
				}
				await Service<IDeviceRepository>().SaveAsync(item);
				saved = true;
				// The old secret is deleted only after the repository save succeeds and only when
				// a new key replaced it.
				if (newSecret != null && device?.CredentialKey is { Length: > 0 } old && old != newSecret) Service<ICredentialStore>().Delete(old);
				// Live-view visibility is kept in the board preferences, not in the device record.
				Vm.Board.Preference(item.Id).Visible = visible.IsChecked ?? false;
				Vm.Board.Save();
				password.Clear(); _editing = false;
				await Vm.LoadDevicesAsync();
				await Vm.Board.ReloadDevicesAsync();
				await RefreshAsync(item.Id);
				_message.Text = "Zapisano rejestrator i uprawnienia. Połączenie nastąpi po powrocie do podglądu.";
			}
			catch (Exception ex)
			{
				// Removes the new secret only if the device was not saved; after a successful save
				// the key stays, because the device now points to it.
				if (newSecret != null && !saved) Service<ICredentialStore>().Delete(newSecret);
				_message.Text = ex.Message;
			}
			finally { _busy = false; }
		});
	}

	async Task DeleteAsync(NvrDevice device)
	{
		// Admin rights, the busy flag and a Yes answer are all required before anything is
		// deleted.
		if (!RequireAdmin() || _busy || MessageBox.Show(Window.GetWindow(this), $"Trwale usunąć rejestrator „{device.DisplayName}” z aplikacji oraz jego zapisane hasło? Nagrania i konfiguracja NVR pozostaną bez zmian.", "Usuń rejestrator", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
		try
		{
			_busy = true;
			var credentialStore = Service<ICredentialStore>();
			// The secret is read before deletion so it can be written back if removing the device
			// fails.
			var oldSecret = string.IsNullOrEmpty(device.CredentialKey) ? null : credentialStore.Load(device.CredentialKey);
			if (!string.IsNullOrEmpty(device.CredentialKey)) credentialStore.Delete(device.CredentialKey);
			try { await Service<IDeviceRepository>().DeleteAsync(device.Id); }
			catch { if (oldSecret != null) credentialStore.Save(device.CredentialKey!, oldSecret); throw; }
			await Vm.LoadDevicesAsync();
			// Passes connect: false here, unlike after a save, which uses the default.
			await Vm.Board.ReloadDevicesAsync(connect: false);
			await RefreshAsync();
			_message.Text = "Usunięto rejestrator i zapisane hasło.";
		}
		catch (Exception ex) { _message.Text = ex.Message; }
		finally { _busy = false; }
	}

	void Show(NvrDevice device)
	{
		_footer.Children.Clear(); _detail.Children.Clear();
		var panel = new StackPanel();
		_detail.Children.Add(FormUi.Card(panel));
		var action = new WrapPanel();
		panel.Children.Add(action);
		// Edit and delete appear only for users who can configure, and each handler checks again
		// anyway.
		if (Service<AppSession>().CanConfigure)
		{
			FormUi.Button(action, "✎ Edytuj", async (_, _) => await EditAsync(device));
			FormUi.Button(action, "🗑 Usuń", async (_, _) => await DeleteAsync(device));
		}
		panel.Children.Add(FormUi.Text(device.DisplayName, 24));
		// Blank values show as "—"; the password row only states whether a key exists.
		foreach (var row in new[] { ("Adres", device.Host), ("Port", device.SdkPort.ToString()), ("Lokalizacja", device.LocationName), ("E-mail administratora", device.AdministratorEmail), ("Login NVR", device.Username), ("Hasło", string.IsNullOrEmpty(device.CredentialKey) ? "Brak zapisanego hasła" : "•••••••• — zapisane w chronionym magazynie Windows") })
			panel.Children.Add(FormUi.Text(row.Item1 + ": " + (string.IsNullOrWhiteSpace(row.Item2) ? "—" : row.Item2), 13));
		var recorder = Vm.Board.Recorders.FirstOrDefault(r => r.Device.Id == device.Id);
		// Reads live state from the board; with no recorder or no cameras it reports that channels
		// are not yet read, and only cameras whose Online is true count as online.
		panel.Children.Add(FormUi.Text("Kanały: " + (recorder?.Cameras.Count > 0 ? $"{recorder.Cameras.Count(c => c.Channel.Online == true)} online / {recorder.Cameras.Count}" : "jeszcze nie odczytano") + " · " + (recorder?.State ?? "Niepołączony"), 13));
		var show = FormUi.Check(panel, "Pokaż na liście podglądu na żywo", Vm.Board.Preference(device.Id).Visible);
		show.IsEnabled = Service<AppSession>().CanConfigure;
		// The checkbox saves the preference at once, without entering edit mode.
		show.Click += (_, _) =>
		{
			if (!RequireAdmin()) return;
			Vm.Board.Preference(device.Id).Visible = show.IsChecked ?? false;
			Vm.Board.Save();
			_message.Text = "Zapisano. Lista podglądu odświeży się po powrocie do podglądu.";
		};
		panel.Children.Add(FormUi.Text(device.AllUsersAccess ? "Dostęp: wszyscy użytkownicy aplikacji i administratorzy" : "Dostęp: wybrani użytkownicy i administratorzy", 13));
	}

	/// <summary>
	/// Copies via a JSON round trip, so only members the serializer writes and reads carry over.
	/// </summary>
	static NvrDevice Clone(NvrDevice device) => System.Text.Json.JsonSerializer.Deserialize<NvrDevice>(System.Text.Json.JsonSerializer.Serialize(device))!;
}
