/*
 * Drives the main window into fixed states for previewing its layout: a chosen display language,
 * applied as the language menu does but not saved, or a sample mid-download view with Play
 * disabled and Cancel shown.
 */
using System.Windows.Controls;
using PrileVio.Localization;
using PrileVio.Services;

namespace PrileVio;

public partial class MainWindow
{
	internal void SetPreviewLanguage(string code)
	{
		preferences = preferences with { Language = Translations.Normalize(code) };
		T.SetLanguage(preferences.Language);
		ApplyLanguage();
	}

	internal void SetPreviewDownload()
	{
		preferences = preferences with { ClientTotalBytes = 19_971_597_926L };
		RefreshClientSize();
		ShowProgress(new UpdateProgress("DownloadProgress", 64, 128, 200, 512.0, 800.0)
		{
			Transfer = new FileTransfer("textures/Aden_Walls.utx", 50_960_794, 134_217_728, 13_002_342)
		});
		SetState("PreparingClient");
		Play.IsEnabled = false;
		Update.Content = T["Cancel"];
	}
}
