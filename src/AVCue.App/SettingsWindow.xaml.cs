/*
 * A WPF window that edits application-wide options across five panels chosen from a section list:
 * graphics adapter, licence registration, remote OSC control, update checks and logs. The
 * constructor fills every control from the injected AppSettings, OscSettings and
 * RegistrationService, then subscribes to the OSC and registration change events, which OnClosed
 * removes again. GPU and startup-check changes are written into the shared AppSettings and saved
 * through the store at once, and a GPU change is also passed to the applyGpu callback. OSC edits
 * go straight onto OscSettings properties. Registration and update actions await service calls
 * while a busy flag keeps their buttons disabled, and they report results as coloured status text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AVCue.App.ViewModels;
using AVCue.App.Updates;
using AVCue.Infrastructure;
using AVCue.Infrastructure.Registration;
using AVCue.Infrastructure.Osc;
using AVCue.Infrastructure.Settings;
using AVCue.Infrastructure.Updates;
using AVCue.Media.Video;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace AVCue.App;

/// <summary>Application-wide settings. Only genuinely global things live here.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared settings object, changed in place and persisted through _store after each GPU or
    /// startup-check change.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _store;
    private readonly RegistrationService _registration;
    private readonly UpdateService _updates;
    private readonly OscSettings _osc;
    private readonly ILoggerFactory _loggerFactory;
    private readonly System.Action _openLogs;
    /// <summary>
    /// Receives the newly chosen adapter LUID, or null when Automatic is chosen.
    /// </summary>
    private readonly System.Action<long?> _applyGpu;
    /// <summary>
    /// True while an activate, deactivate or refresh call is awaited; RefreshRegistrationPanel
    /// reads it so a mid-call refresh does not re-enable the buttons.
    /// </summary>
    private bool _registrationBusy;
    /// <summary>
    /// Stops OnCheckForUpdates from starting a second check while one is running.
    /// </summary>
    private bool _updateBusy;

    /// <summary>
    /// Static frozen brushes shared by all instances; they also colour success (green) and failure
    /// (red) messages in both the registration and update panels.
    /// </summary>
    private static readonly Brush LicencedBrush = FrozenBrush(0x43, 0xD1, 0x7A);
    private static readonly Brush UnlicencedBrush = FrozenBrush(0xE0, 0xB3, 0x4A);
    private static readonly Brush ErrorBrush = FrozenBrush(0xE0, 0x5A, 0x5A);

    public SettingsWindow(
        AppSettings settings,
        AppSettingsStore store,
        RegistrationService registration,
        UpdateService updates,
        OscSettings osc,
        ILoggerFactory loggerFactory,
        System.Action openLogs,
        System.Action<long?> applyGpu)
    {
        // Must run first, because everything below assigns to controls named in the XAML.
        InitializeComponent();
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
        _registration = registration ?? throw new System.ArgumentNullException(nameof(registration));
        _updates = updates ?? throw new System.ArgumentNullException(nameof(updates));
        _osc = osc ?? throw new System.ArgumentNullException(nameof(osc));
        _loggerFactory = loggerFactory ?? throw new System.ArgumentNullException(nameof(loggerFactory));
        _openLogs = openLogs ?? throw new System.ArgumentNullException(nameof(openLogs));
        _applyGpu = applyGpu ?? throw new System.ArgumentNullException(nameof(applyGpu));

        // An adapter is recommended only when there are at least two, and it is the one with the
        // most dedicated video memory; with 4 GB and 8 GB adapters the 8 GB one gets "
        // (Recommended)", while a lone adapter gets no tag.
        var adapters = GpuCatalog.Enumerate();
        long? recommended = adapters.Count > 1
            ? adapters.OrderByDescending(adapter => adapter.DedicatedVideoMemory).First().Luid
            : null;
        // The null-LUID Automatic entry is always first, so it serves as the fallback selection.
        var choices = new List<GpuChoice> { new(null, "Automatic (Recommended)") };
        // Adapters that share a name are numbered in enumeration order; two adapters both named X
        // become "X (GPU 1)" and "X (GPU 2)", while unique names get no suffix.
        var nameCounts = adapters.GroupBy(adapter => adapter.Name).ToDictionary(group => group.Key, group => group.Count());
        var duplicateIndexes = new Dictionary<string, int>();
        foreach (var adapter in adapters)
        {
            var duplicateSuffix = string.Empty;
            if (nameCounts[adapter.Name] > 1)
            {
                // TryGetValue leaves index at 0 for a name not yet seen, so the first duplicate
                // becomes 1.
                duplicateIndexes.TryGetValue(adapter.Name, out var index);
                index++;
                duplicateIndexes[adapter.Name] = index;
                duplicateSuffix = $" (GPU {index})";
            }

            choices.Add(new GpuChoice(
                adapter.Luid,
                adapter.Name + duplicateSuffix + (adapter.Luid == recommended ? " (Recommended)" : string.Empty)));
        }

        GpuBox.ItemsSource = choices;
        // A saved LUID that matches no current adapter falls back to Automatic in the list, but
        // _settings.GpuLuid itself is left unchanged; a saved null matches the Automatic entry
        // directly.
        GpuBox.SelectedItem = choices.FirstOrDefault(choice => choice.Luid == _settings.GpuLuid) ?? choices[0];
        // Subscribed only after the initial selection is set, so filling the box does not save or
        // apply anything.
        GpuBox.SelectionChanged += OnGpuChanged;
        GpuNote.Text = _settings.GpuLuid is null
            ? "Automatic uses the adapter Windows considers best when the cue list is idle."
            : "The selected adapter will be used when the cue list is idle.";

        LogsPathText.Text = AVCuePaths.LogsDirectory;
        RegistrationServerText.Text = "Licence server: " + _registration.ApiBaseUrl;
        CurrentVersionText.Text = "Current version: AV-Cue " + AppVersion.Current;
        CheckOnStartupBox.IsChecked = _settings.CheckForUpdatesOnStartup;
        OscEnabledBox.IsChecked = _osc.IsEnabled;
        OscAdapterBox.ItemsSource = OscAdapterCatalog.Enumerate();
        OscAdapterBox.SelectedItem = OscAdapterCatalog.Resolve(_osc.AdapterId);
        OscAdapterBox.IsEnabled = _osc.IsEnabled;
        // Invariant culture keeps the port as plain digits, matching the int.TryParse checks
        // below.
        OscFeedbackPortBox.Text = _osc.FeedbackPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        OscFeedbackPortBox.IsEnabled = _osc.IsEnabled;
        OscStatusText.Text = _osc.Status;
        // Both subscriptions are removed in OnClosed, so the services stop calling into this
        // window after it closes.
        _osc.PropertyChanged += OnOscChanged;
        _registration.Changed += OnRegistrationChanged;
        RefreshRegistrationPanel();
        // Starts on index 0, which OnSectionChanged maps to the graphics panel.
        Sections.SelectedIndex = 0;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        _registration.Changed -= OnRegistrationChanged;
        _osc.PropertyChanged -= OnOscChanged;
        base.OnClosed(e);
    }

    private void OnGpuChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores non-GpuChoice selections and reselecting the current adapter, so nothing is
        // saved or re-applied needlessly.
        if (GpuBox.SelectedItem is not GpuChoice choice || _settings.GpuLuid == choice.Luid)
        {
            return;
        }

        // The setting is stored and saved before the callback applies it.
        _settings.GpuLuid = choice.Luid;
        _store.Save(_settings);
        _applyGpu(choice.Luid);
        GpuNote.Text = choice.Luid is null
            ? "Automatic will be used when the cue list is idle."
            : "The selected adapter will be used when the cue list is idle.";
    }

    private void OnSectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While the XAML is still loading, the section list can already raise this event before
        // the panels exist; in that case the method returns.
        if (GraphicsPanel is null)
        {
            return;
        }

        // Indexes 0 to 4 must stay in the same order as the entries of the section list.
        var selected = Sections.SelectedIndex;
        GraphicsPanel.Visibility = selected == 0 ? Visibility.Visible : Visibility.Collapsed;
        RegistrationPanel.Visibility = selected == 1 ? Visibility.Visible : Visibility.Collapsed;
        RemotePanel.Visibility = selected == 2 ? Visibility.Visible : Visibility.Collapsed;
        UpdatesPanel.Visibility = selected == 3 ? Visibility.Visible : Visibility.Collapsed;
        LogsPanel.Visibility = selected == 4 ? Visibility.Visible : Visibility.Collapsed;
        // The registration panel is rebuilt each time it is shown, so it reflects the current
        // licence state.
        if (selected == 1)
        {
            RefreshRegistrationPanel();
        }
    }

    private void OnRegistrationChanged(object? sender, System.EventArgs e)
    {
        // Changed may be raised off the UI thread, so in that case the refresh is queued on the
        // dispatcher instead of touching controls directly.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshRegistrationPanel);
            return;
        }
        RefreshRegistrationPanel();
    }

    private async void OnActivateRegistration(object sender, RoutedEventArgs e)
    {
        // A null or whitespace-only key counts as empty and stops here with an error message.
        var key = (LicenceKeyBox.Text ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            ShowRegistrationMessage("Enter a licence key first.", false);
            return;
        }

        // The busy message has no success flag, so it shows in the Accent colour.
        SetRegistrationBusy(true, "Activating…");
        try
        {
            var result = await _registration.ActivateAsync(key);
            ShowRegistrationMessage(result.Message, result.Succeeded);
            if (result.Succeeded)
            {
                // Shows the key the service now holds, falling back to the trimmed input when the
                // service has none.
                LicenceKeyBox.Text = _registration.LicenceKey ?? key;
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions are caught here because an async void handler has no caller to observe
            // them.
            ShowRegistrationMessage("Activation failed: " + ex.Message, false);
        }
        finally
        {
            // The busy flag is cleared before the refresh so the buttons are re-enabled to match
            // the new licence state.
            SetRegistrationBusy(false);
            RefreshRegistrationPanel();
        }
    }

    private async void OnDeactivateRegistration(object sender, RoutedEventArgs e)
    {
        if (!_registration.IsLicenced)
        {
            return;
        }

        // Any answer other than Yes cancels without contacting the service.
        if (MessageBox.Show(
                this,
                "Deactivate this computer?\n\nThe licence will be freed so it can be activated on another computer.",
                "Deactivate licence",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        SetRegistrationBusy(true, "Deactivating…");
        try
        {
            var result = await _registration.DeactivateAsync();
            ShowRegistrationMessage(result.Message, result.Succeeded);
            if (result.Succeeded)
            {
                // After a successful deactivation the key box is cleared, and
                // RefreshRegistrationPanel refills it only if the service still reports a key.
                LicenceKeyBox.Text = string.Empty;
            }
        }
        catch (System.Exception ex)
        {
            ShowRegistrationMessage("Deactivation failed: " + ex.Message, false);
        }
        finally
        {
            SetRegistrationBusy(false);
            RefreshRegistrationPanel();
        }
    }

    private async void OnRefreshRegistration(object sender, RoutedEventArgs e)
    {
        SetRegistrationBusy(true, "Checking the licence server…");
        try
        {
            var result = await _registration.RefreshAsync();
            ShowRegistrationMessage(result.Message, result.Succeeded);
        }
        catch (System.Exception ex)
        {
            ShowRegistrationMessage("Refresh failed: " + ex.Message, false);
        }
        finally
        {
            SetRegistrationBusy(false);
            RefreshRegistrationPanel();
        }
    }

    private void OnBuyLicence(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the store URL in its default handler; failures
            // appear as a registration error message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _registration.StoreUrl,
                UseShellExecute = true
            });
        }
        catch (System.Exception ex)
        {
            ShowRegistrationMessage("Could not open the store: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Chooses one of three states. Licenced (green) shows the edition, with "Perpetual" when none
    /// is given, plus any error. A non-transient error without a licence (red) shows as "Licence
    /// issue". Otherwise the panel shows Unlicenced (amber), with any transient error appended.
    /// </summary>
    private void RefreshRegistrationPanel()
    {
        var licenced = _registration.IsLicenced;
        var hasError = !string.IsNullOrWhiteSpace(_registration.LastError);
        string status, detail;
        Brush dot;
        if (licenced)
        {
            status = "Licenced";
            dot = LicencedBrush;
            var edition = string.IsNullOrWhiteSpace(_registration.Edition) ? "Perpetual" : _registration.Edition;
            // Dates are shown in local time; a null date drops its whole " · …" segment from the
            // detail.
            var updates = _registration.UpdatesUntilUtc?.ToLocalTime().ToString("d MMM yyyy");
            var checkedAt = _registration.LastCheckedUtc?.ToLocalTime().ToString("d MMM, HH:mm");
            detail = edition + " licence"
                   + (updates is null ? string.Empty : " · updates until " + updates)
                   + (checkedAt is null ? string.Empty : " · checked " + checkedAt);
            if (hasError)
            {
                detail += " · " + _registration.LastError;
            }
        }
        else if (hasError && !_registration.LastErrorIsTransient)
        {
            status = "Licence issue";
            dot = ErrorBrush;
            // hasError guarantees LastError is non-blank in this branch.
            detail = _registration.LastError!;
        }
        else
        {
            status = "Unlicenced";
            dot = UnlicencedBrush;
            detail = "Unlicenced shows are limited to 10 cues and 3 overrides.";
            if (hasError)
            {
                detail += " " + _registration.LastError;
            }
        }

        RegistrationStatusText.Text = status;
        RegistrationStatusText.Foreground = dot;
        RegistrationStatusDot.Fill = dot;
        RegistrationDetailText.Text = detail;
        RegistrationMachineText.Text = "Computer: " + System.Environment.MachineName;
        RegistrationServerText.Text = "Licence server: " + _registration.ApiBaseUrl;
        // Fills the key box only when it is empty, so a key the user is typing is not overwritten.
        if (string.IsNullOrWhiteSpace(LicenceKeyBox.Text) && !string.IsNullOrWhiteSpace(_registration.LicenceKey))
        {
            LicenceKeyBox.Text = _registration.LicenceKey;
        }
        ActivateRegistrationButton.IsEnabled = !_registrationBusy;
        // Deactivation also needs an active licence.
        DeactivateRegistrationButton.IsEnabled = !_registrationBusy && licenced;
        RefreshRegistrationButton.IsEnabled = !_registrationBusy;
    }

    /// <summary>
    /// Applies the same button rules as RefreshRegistrationPanel; a blank or null message leaves
    /// the current message text unchanged.
    /// </summary>
    private void SetRegistrationBusy(bool busy, string? message = null)
    {
        _registrationBusy = busy;
        ActivateRegistrationButton.IsEnabled = !busy;
        DeactivateRegistrationButton.IsEnabled = !busy && _registration.IsLicenced;
        RefreshRegistrationButton.IsEnabled = !busy;
        if (!string.IsNullOrWhiteSpace(message))
        {
            ShowRegistrationMessage(message);
        }
    }

    private void ShowRegistrationMessage(string message, bool? success = null)
    {
        RegistrationMessageText.Text = message;
        // A null success shows the message in the "Accent" resource colour; FindResource throws if
        // that resource cannot be found.
        RegistrationMessageText.Foreground = success switch
        {
            true => LicencedBrush,
            false => ErrorBrush,
            _ => (Brush)FindResource("Accent")
        };
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e) => _openLogs();

    private void OnOscEnabledChanged(object sender, RoutedEventArgs e)
    {
        var enabled = OscEnabledBox.IsChecked == true;
        OscAdapterBox.IsEnabled = enabled;
        OscFeedbackPortBox.IsEnabled = enabled;
        // The value is written only when it differs from the current OscSettings value.
        if (_osc.IsEnabled != enabled)
        {
            _osc.IsEnabled = enabled;
        }
    }

    private void OnOscAdapterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OscAdapterBox.SelectedItem is not OscAdapterChoice choice ||
            string.Equals(_osc.AdapterId, choice.Id, System.StringComparison.Ordinal))
        {
            return;
        }

        _osc.AdapterId = choice.Id;
    }

    private void OnOscFeedbackPortChanged(object sender, TextChangedEventArgs e)
    {
        // Text that does not parse or lies outside 0 to 65535 is ignored while typing, so _osc
        // keeps its last valid port; typing "70000" changes nothing.
        if (!int.TryParse(OscFeedbackPortBox.Text.Trim(), out var port) || port is < 0 or > 65535)
        {
            return;
        }

        _osc.FeedbackPort = port;
    }

    private void OnOscFeedbackPortLostFocus(object sender, RoutedEventArgs e)
    {
        // On focus loss, invalid text is replaced by the port _osc currently holds, so the box
        // never stays showing an unused value.
        if (!int.TryParse(OscFeedbackPortBox.Text.Trim(), out var port) || port is < 0 or > 65535)
        {
            OscFeedbackPortBox.Text = _osc.FeedbackPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private void OnOscChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change triggers a full status refresh, marshalled to the UI thread when
        // needed.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshOscStatus);
            return;
        }
        RefreshOscStatus();
    }

    private void RefreshOscStatus()
    {
        OscStatusText.Text = _osc.Status;
        // Re-syncs the enabled state from the settings; the checkbox itself is not updated here.
        OscAdapterBox.IsEnabled = _osc.IsEnabled;
        OscFeedbackPortBox.IsEnabled = _osc.IsEnabled;
    }

    private void OnCheckOnStartupChanged(object sender, RoutedEventArgs e)
    {
        var enabled = CheckOnStartupBox.IsChecked == true;
        // Saves only on an actual change.
        if (_settings.CheckForUpdatesOnStartup == enabled)
        {
            return;
        }
        _settings.CheckForUpdatesOnStartup = enabled;
        _store.Save(_settings);
    }

    private async void OnCheckForUpdates(object sender, RoutedEventArgs e)
    {
        if (_updateBusy)
        {
            return;
        }
        SetUpdateBusy(true, "Checking for updates...");
        try
        {
            var result = await _updates.CheckAsync(AppVersion.Current);
            switch (result.Status)
            {
                // Busy is cleared before the modal UpdateWindow opens; the finally block clears it
                // again, which has no further effect.
                case UpdateCheckStatus.UpdateAvailable when result.Update is not null:
                    ShowUpdateStatus(result.Message, true);
                    SetUpdateBusy(false);
                    new UpdateWindow(_updates, result.Update, _settings, _store, _loggerFactory) { Owner = this }.ShowDialog();
                    break;
                case UpdateCheckStatus.Current:
                    ShowUpdateStatus(result.Message, true);
                    break;
                case UpdateCheckStatus.Failed:
                    ShowUpdateStatus(result.Message, false);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            ShowUpdateStatus("The update check failed: " + ex.Message, false);
        }
        finally
        {
            SetUpdateBusy(false);
        }
    }

    private void SetUpdateBusy(bool busy, string? message = null)
    {
        _updateBusy = busy;
        CheckUpdatesButton.IsEnabled = !busy;
        // Only a null message leaves the status text unchanged; an empty string clears it.
        if (message is not null)
        {
            ShowUpdateStatus(message);
        }
    }

    private void ShowUpdateStatus(string message, bool? success = null)
    {
        UpdateStatusText.Text = message;
        UpdateStatusText.Foreground = success switch
        {
            true => LicencedBrush,
            false => ErrorBrush,
            _ => (Brush)FindResource("Accent")
        };
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Freezing makes the brush immutable, so the static instances can be shared freely.
    /// </summary>
    private static Brush FrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Item shown in the GPU list; a null Luid stands for Automatic.
    /// </summary>
    private sealed record GpuChoice(long? Luid, string Name);
}
