/*
 * Code-behind for a modal window that reads a start number and an increment from two text boxes,
 * checks them, and publishes them through StartNumber and Increment. Both properties are assigned
 * in the OK handler just before DialogResult is set to true; if the dialog closes any other way,
 * they keep their default of zero.
 */
using System.Windows;
using System.Windows.Controls;

namespace AVCue.App;

/// <summary>
/// Collects the start number and increment for renumbering a run of cues.
/// This only gathers and checks the two numbers.
/// </summary>
public partial class RenumberCuesDialog : Window
{
    public RenumberCuesDialog()
    {
        InitializeComponent();
        // Focus and selection are deferred to Loaded because a control cannot take keyboard focus
        // before the window is shown; selecting all lets typing replace any existing text.
        Loaded += (_, _) =>
        {
            StartBox.Focus();
            StartBox.SelectAll();
        };
    }

    public int StartNumber { get; private set; }
    public int Increment { get; private set; }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces are trimmed and the text is parsed with the current culture. Zero is
        // accepted and negatives are refused, so " 100 " becomes 100, while "-5" or "1.5" keeps
        // the dialog open.
        if (!int.TryParse(
                StartBox.Text.Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture,
                out var start) || start < 0)
        {
            MessageBox.Show(this, "Start number must be a whole number of zero or more.",
                "Renumber Cues", MessageBoxButton.OK, MessageBoxImage.Warning);
            StartBox.Focus();
            StartBox.SelectAll();
            return;
        }

        // Zero and negative increments are refused, so "0" fails here while "10" passes.
        if (!int.TryParse(
                IncrementBox.Text.Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture,
                out var increment) || increment < 1)
        {
            MessageBox.Show(this, "Increment must be a whole number of one or more.",
                "Renumber Cues", MessageBoxButton.OK, MessageBoxImage.Warning);
            IncrementBox.Focus();
            IncrementBox.SelectAll();
            return;
        }

        // Both values are stored before DialogResult is set, because setting it to true closes the
        // modal window.
        StartNumber = start;
        Increment = increment;
        DialogResult = true;
    }
}
