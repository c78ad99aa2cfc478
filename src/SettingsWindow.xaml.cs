/*
 * Dialog that edits a copy of the player preferences: the client folder and the download and
 * verification thread counts. Save validates and writes the new values, and only then exposes them
 * through Preferences and closes with a true result, which MainWindow reads. On failure the dialog
 * stays open and shows the error.
 */
using System.Windows;
using PrileVio.Services;
using Microsoft.Win32;

namespace PrileVio;

public partial class SettingsWindow : Window
{
    public PlayerPreferences Preferences { get; private set; }

    public SettingsWindow(PlayerPreferences preferences)
    {
        InitializeComponent();
        WindowLayout.Attach(this, 640, 530);
        Preferences = preferences;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(preferences.Language);
        FolderInput.Text = preferences.ClientFolder;
        // Both thread pickers offer the values 1 to 16.
        DownloadInput.ItemsSource = Enumerable.Range(1, 16);
        VerificationInput.ItemsSource = Enumerable.Range(1, 16);
        DownloadInput.SelectedItem = preferences.DownloadThreads;
        VerificationInput.SelectedItem = preferences.VerificationThreads;
    }

    private void BrowseClick(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = Localization.Translations.Current["ChooseFolder"],
            Multiselect = false
        };
        // The folder picker starts in the typed folder only if it exists.
        if (Directory.Exists(FolderInput.Text)) dialog.InitialDirectory = FolderInput.Text;
        if (dialog.ShowDialog(this) == true) FolderInput.Text = dialog.FolderName;
    }

    private void UseLauncherFolderClick(object sender, RoutedEventArgs e)
    {
        FolderInput.Text = PlayerPreferences.ExecutableFolder;
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The path is trimmed and Validate may throw; Save runs before Preferences is
            // replaced, so a failure leaves the old values.
            PlayerPreferences updated = (Preferences with
            {
                ClientFolder = FolderInput.Text.Trim(),
                DownloadThreads = (int)DownloadInput.SelectedItem,
                VerificationThreads = (int)VerificationInput.SelectedItem
            }).Validate();
            updated.Save();
            Preferences = updated;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = UserErrorMessages.SettingsFailed(ex);
        }
    }
}
