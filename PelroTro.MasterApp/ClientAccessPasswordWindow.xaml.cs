using System.Windows;

namespace PelroTro.MasterApp;

/// <summary>Asks for the access password a Client requires before a session is opened.</summary>
public partial class ClientAccessPasswordWindow : Window
{
    public ClientAccessPasswordWindow(string siteName, string displayId, string? errorMessage, bool rememberPassword)
    {
        InitializeComponent();
        TitleText.Text = $"Client «{siteName}» защищён паролем";
        SubtitleText.Text = $"ID {displayId}";
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            ErrorText.Text = errorMessage;
            ErrorText.Visibility = Visibility.Visible;
        }

        RememberInput.IsChecked = rememberPassword;
        Loaded += (_, _) => PasswordInput.Focus();
    }

    public string Password { get; private set; } = "";

    public bool RememberPassword { get; private set; }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        OkButton.IsEnabled = PasswordInput.Password.Length > 0;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the PasswordChanged check so an empty password never closes the dialog with a
        // true result, whatever raised the click.
        if (PasswordInput.Password.Length == 0)
        {
            return;
        }

        Password = PasswordInput.Password;
        RememberPassword = RememberInput.IsChecked == true;
        // Setting DialogResult closes the modal dialog, so Password and RememberPassword are set
        // first for the caller to read after ShowDialog returns.
        DialogResult = true;
    }
}
