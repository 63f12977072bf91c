using System.Windows;

namespace AVCue.App;

/// <summary>Displays the user manual.</summary>
public partial class UserManualWindow : Window
{
    private static UserManualWindow? _instance;

    public UserManualWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the manual, reusing the single window instance when it is already open.
    /// </summary>
    public static void ShowManual(Window? owner)
    {
        // Only a visible instance is reused.
        if (_instance is { IsVisible: true })
        {
            _instance.Activate();
            return;
        }

        var window = new UserManualWindow();
        if (owner is not null && owner != window)
        {
            window.Owner = owner;
        }

        // WPF cannot reopen a closed window, so closing clears the reference and the next call
        // builds a fresh one.
        window.Closed += (_, _) => _instance = null;
        window.Show();
        _instance = window;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
