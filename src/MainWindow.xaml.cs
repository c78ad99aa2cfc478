/*
 * Main launcher window: it loads the configuration and player preferences with fallbacks, then
 * runs the update flow and starts the game. An Update click first lets the launcher update itself,
 * which can end in a restart, and then runs the client Updater, whose progress reports pass
 * through ShowProgress into the status, progress bar and file panel. The cancellation field is
 * shared by both stages and marks an operation as running; Settings, Play, the Update button and
 * window closing all check it. Status and state are stored as translation keys, so ApplyLanguage
 * can redraw every text after a language change.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrileVio.Services;

namespace PrileVio;

public partial class MainWindow : Window
{
	private PlayerPreferences preferences;
	/// <summary>
	/// Set only while a launcher check or client update runs, and cleared in their finally blocks.
	/// </summary>
	private CancellationTokenSource? cancellation;
	private readonly LauncherConfiguration configuration = new("", true, 4, 2);
	/// <summary>
	/// After a failed self-update this makes the next Update click go straight to the client
	/// update; UpdateClick clears it once used.
	/// </summary>
	internal bool SkipLauncherUpdate { get; set; }
	/// <summary>
	/// Kept as keys and arguments rather than text, so ApplyLanguage can render them again in a
	/// newly chosen language.
	/// </summary>
	private string stateKey = "AwaitingChoice";
	private string statusKey = "ReadyToCheck";
	private object[] statusArguments = Array.Empty<object>();
	/// <summary>
	/// Version returned by the last successful client update; null shows NotVerified and is
	/// restored when the client folder changes.
	/// </summary>
	private string? clientVersion;
	private bool restartingLauncher;
	/// <summary>
	/// Set when the self-update step was cancelled or failed, so UpdateClick stops before the
	/// client update.
	/// </summary>
	private bool bootCancelled;
	/// <summary>
	/// Together these pick the file panel view: a file in progress, the complete view after
	/// ClientReady, or nothing.
	/// </summary>
	private FileTransfer? currentTransfer;
	private bool transferComplete;
	private static Localization.Translations T => Localization.Translations.Current;

	public MainWindow()
	{
		InitializeComponent();
		WindowLayout.Attach(this, 1120, 730);
		// If loading throws, the fallback configuration stays in place and the window still opens,
		// showing InvalidConfig.
		try { configuration = LauncherConfiguration.Load(); }
		catch { statusKey = "InvalidConfig"; }
		// Defaults are set first so preferences has a value even when Load throws.
		preferences = PlayerPreferences.Defaults(configuration);
		try { preferences = PlayerPreferences.Load(configuration); }
		catch { statusKey = "InvalidPreferences"; }
		// Partial downloads left by a launcher that was closed mid-update are removed now, unless
		// another launcher is updating the same folder.
		DownloadWorkspace.CleanIfIdle(preferences.ClientFolder);
		T.SetLanguage(preferences.Language);
		if (configuration.ManifestUrl.Length == 0)
		{
			// An InvalidConfig status takes precedence over UpdateUnavailable.
			if (statusKey != "InvalidConfig") statusKey = "UpdateUnavailable";
			Update.IsEnabled = false;
		}
		// With AutoUpdate the first check starts as soon as the window is shown.
		else if (configuration.AutoUpdate) Loaded += UpdateClick;
		ApplyLanguage();
		// While an operation runs, closing only requests cancellation and refuses to close; the
		// user closes again once the finally block has cleared cancellation. During a launcher
		// restart cancellation is still set, because Shutdown is called before that finally block,
		// so restartingLauncher lets that close through.
		Closing += (_, e) =>
		{
			if (restartingLauncher || cancellation is null) return;
			cancellation.Cancel();
			e.Cancel = true;
			SetStatus("Cancelling");
		};
	}

	private void SetStatus(string key, params object[] arguments)
	{
		statusKey = key; statusArguments = arguments; Status.Text = T.Format(key, arguments);
	}

	private void SetState(string key)
	{
		stateKey = key; StateLabel.Text = T[key];
	}

	/// <summary>
	/// Redraws every translated text from the stored keys and fields; it runs at startup and after
	/// each language change.
	/// </summary>
	private void ApplyLanguage()
	{
		// Gives WPF bindings the chosen language for culture-dependent formatting.
		Language = System.Windows.Markup.XmlLanguage.GetLanguage(T.Language);
		SetStatus(statusKey, statusArguments); SetState(stateKey);
		Update.Content = T[cancellation is null ? "Update" : "Cancel"];
		VersionLabel.Text = clientVersion is null ? T["NotVerified"] : T.Format("Version", clientVersion);
		LauncherBuildLabel.Text = T.Format("LauncherVersion", LauncherSelfUpdater.CurrentVersion.ToString());
		RefreshDestination();
		RefreshDownload();
		RefreshClientSize();
		ConfigureSocialButton(DiscordButton, configuration.Discord, "Discord");
		ConfigureSocialButton(SiteButton, configuration.Site, T["Site"]);
		ConfigureSocialButton(YouTubeButton, configuration.YouTube, "YouTube");
		ConfigureSocialButton(TikTokButton, configuration.TikTok, "TikTok");
	}

	private void RefreshClientSize()
	{
		// Bytes are shown in GiB to one decimal with a '.' separator whatever the culture, e.g.
		// 2_147_483_648 bytes gives "2.0"; a null total shows ClientSizeUnknown.
		ClientSizeLabel.Text = preferences.ClientTotalBytes is long bytes
			? T.Format("ClientTotalSize", (bytes / 1_073_741_824.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
			: T["ClientSizeUnknown"];
		ClientSizeLabel.ToolTip = T["ClientSizeHint"];
	}

	private void RefreshDownload()
	{
		FileNameLabel.Text = currentTransfer?.Path ?? T[transferComplete ? "DownloadsComplete" : "NoDownload"];
		FileNameLabel.ToolTip = FileNameLabel.Text;
		// A zero-byte file counts as 100% to avoid dividing by zero; 50 of 200 bytes gives 25,
		// shown as "25%".
		FileProgress.Value = currentTransfer is { } transfer
			? transfer.TotalBytes == 0 ? 100 : 100.0 * transfer.ReceivedBytes / transfer.TotalBytes
			: transferComplete ? 100 : 0;
		FilePercentLabel.Text = currentTransfer is not null || transferComplete ? $"{FileProgress.Value:0}%" : "—";
		// Sizes and speed are in MiB, so 1_048_576 bytes shows as 1.
		FileSizeLabel.Text = T.Format("FileDownloadSize", (currentTransfer?.ReceivedBytes ?? 0) / 1_048_576.0, (currentTransfer?.TotalBytes ?? 0) / 1_048_576.0);
		SpeedLabel.Text = T.Format("DownloadSpeed", (currentTransfer?.BytesPerSecond ?? 0) / 1_048_576.0);
	}

	private void ShowProgress(UpdateProgress progress)
	{
		// A report carrying the client total is only a size notice: it updates and stores the size
		// and returns without touching status or progress. A failed save is ignored and the size
		// stays on screen.
		if (progress.ClientTotalBytes is long clientTotal)
		{
			preferences = preferences with { ClientTotalBytes = clientTotal };
			RefreshClientSize();
			try { preferences.Save(); }
			catch { }
			return;
		}
		SetStatus(progress.Key, progress.Arguments); Progress.Value = progress.Percent;
		PercentLabel.Text = $"{progress.Percent:0}%";
		// Reports without a transfer keep the last file on display.
		if (progress.Transfer is not null) currentTransfer = progress.Transfer;
		if (progress.Key == "ClientReady")
		{
			currentTransfer = null; transferComplete = true;
		}
		RefreshDownload();
	}

	private void LanguageClick(object sender, RoutedEventArgs e)
	{
		LanguageMenu.PlacementTarget = LanguageButton;
		LanguageMenu.IsOpen = true;
	}

	private void LanguageMenuClick(object sender, RoutedEventArgs e)
	{
		// Only menu items tagged with a language code act. A failed save leaves the new language
		// applied for this session.
		if (sender is not MenuItem { Tag: string code }) return;
		preferences = preferences with { Language = Localization.Translations.Normalize(code) };
		T.SetLanguage(preferences.Language);
		ApplyLanguage();
		try { preferences.Save(); }
		catch { MessageBox.Show(this, T["LanguageNotSaved"]); }
	}

	private void DragWindow(object sender, MouseButtonEventArgs e)
	{
		// Walks up the visual tree from the clicked element, so a press on or inside any Button is
		// left to the button instead of starting a drag.
		for (DependencyObject? element = e.OriginalSource as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
		{
			if (element is Button) return;
		}
		// DragMove needs the left button held down.
		if (e.LeftButton == MouseButtonState.Pressed) DragMove();
	}

	private void MinimizeClick(object sender, RoutedEventArgs e)
	{
		WindowState = WindowState.Minimized;
	}

	private void CloseClick(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private static void ConfigureSocialButton(Button button, string address, string name)
	{
		// An empty or invalid address disables the button and leaves Tag null, which SocialClick
		// ignores.
		bool valid = LauncherConfiguration.TrySocialUri(address, out Uri? uri);
		button.Tag = valid ? uri : null;
		button.IsEnabled = valid;
		button.ToolTip = T.Format(valid ? "LinkOpen" : "LinkMissing", name);
	}

	private void SocialClick(object sender, RoutedEventArgs e)
	{
		// The address is checked again before being handed to the shell.
		if (sender is not Button { Tag: Uri uri } || !LauncherConfiguration.TrySocialUri(uri.AbsoluteUri, out _)) return;
		try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
		catch { MessageBox.Show(this, T["BrowserFailed"]); }
	}

	private void SettingsClick(object sender, RoutedEventArgs e)
	{
		if (cancellation is not null) return;
		SettingsWindow settings = new(preferences) { Owner = this };
		if (settings.ShowDialog() != true) return;
		// Compared case-insensitively, so changing only the letter case keeps the shown progress.
		bool folderChanged = !preferences.ClientFolder.Equals(settings.Preferences.ClientFolder, StringComparison.OrdinalIgnoreCase);
		preferences = settings.Preferences;
		RefreshDestination();
		// A new folder makes the previous result meaningless, so progress, the file panel and the
		// version are reset.
		if (folderChanged)
		{
			Progress.Value = 0; PercentLabel.Text = "0%";
			currentTransfer = null; transferComplete = false;
			RefreshDownload();
			clientVersion = null;
			SetState("AwaitingChoice");
			VersionLabel.Text = T["NotVerified"];
		}
		SetStatus(configuration.ManifestUrl.Length == 0 ? "UpdateUnavailable" : "SettingsSaved");
	}

	private void RefreshDestination()
	{
		DestinationLabel.Text = T.Format("Folder", preferences.ClientFolder);
		DestinationLabel.ToolTip = preferences.ClientFolder;
	}

	private async Task<bool> CheckLauncherUpdate()
	{
		// Returns true only when a new launcher is installed and shutdown has begun; the caller
		// must stop then. It creates its own cancellation so the Update button can cancel this
		// step too.
		if (!configuration.AutoUpdateLauncher || configuration.ManifestUrl.Length == 0) return false;
		cancellation = new CancellationTokenSource();
		Play.IsEnabled = false; SettingsButton.IsEnabled = false;
		Update.IsEnabled = true; Update.Content = T["Cancel"];
		using LauncherSelfUpdater selfUpdater = new();
		try
		{
			Progress<UpdateProgress> reporter = new(p =>
			{
				ShowProgress(p);
				if (p.Key != "DownloadLauncher") return;
				Update.IsEnabled = true; Update.Content = T["Cancel"];
			});
			// A false result ends this step, and UpdateClick goes on to the client update.
			if (!await selfUpdater.Prepare(configuration, reporter, cancellation.Token))
			{
				SetStatus("ReadyToCheck");
				return false;
			}
			// A cancel that arrives after Prepare finished still takes effect here, before
			// anything is installed.
			cancellation.Token.ThrowIfCancellationRequested();
			SetStatus("RestartLauncher");
			Update.IsEnabled = false;
			await selfUpdater.Install();
			// Set before Shutdown so the Closing handler lets the window close and the finally
			// block keeps Play disabled.
			restartingLauncher = true;
			Application.Current.Shutdown();
			return true;
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
			bootCancelled = true;
			SetStatus("Cancelled"); SetState("PausedState");
			return false;
		}
		catch (Exception ex)
		{
			// After recording the failure, the next click skips self-update so the client can
			// still be updated.
			LauncherSelfUpdater.RecordFailure(ex);
			bootCancelled = true;
			SkipLauncherUpdate = true;
			SetStatus("LauncherUpdateFailed"); SetState("PendingState");
			return false;
		}
		finally
		{
			// Runs on every path and returns the window to idle; the speed is zeroed so the last
			// file shows no rate.
			cancellation.Dispose();
			cancellation = null;
			Play.IsEnabled = !restartingLauncher;
			SettingsButton.IsEnabled = true;
			Update.IsEnabled = configuration.ManifestUrl.Length > 0;
			Update.Content = T["Update"];
			Progress.Value = 0; PercentLabel.Text = "0%";
			if (currentTransfer is not null) currentTransfer = currentTransfer with { BytesPerSecond = 0 };
			RefreshDownload();
		}
	}

	/// <summary>
	/// Also attached to Loaded when AutoUpdate is on. A click during a run only cancels it.
	/// </summary>
	private async void UpdateClick(object sender, RoutedEventArgs e)
	{
		if (cancellation is not null)
		{
			cancellation.Cancel();
			return;
		}
		if (!LauncherConfiguration.TryManifestUri(configuration.ManifestUrl, out Uri? url))
		{
			SetStatus("UpdateUnavailable");
			return;
		}
		currentTransfer = null; transferComplete = false;
		RefreshDownload();
		Progress.Value = 0; PercentLabel.Text = "0%";
		bootCancelled = false;
		// The skip lasts for one click: after a failed self-update the next click goes straight to
		// the client, and the one after that tries the launcher again.
		if (SkipLauncherUpdate) SkipLauncherUpdate = false;
		else if (await CheckLauncherUpdate()) return;
		if (bootCancelled) return;
		Play.IsEnabled = false; SettingsButton.IsEnabled = false;
		cancellation = new CancellationTokenSource();
		Update.Content = T["Cancel"];
		SetState("PreparingClient");
		try
		{
			using Updater updater = new(preferences.ClientFolder, preferences.DownloadThreads, preferences.VerificationThreads);
			// The Progress object is created on the UI thread, so ShowProgress runs there.
			string version = await updater.Run(url, new Progress<UpdateProgress>(ShowProgress), cancellation.Token);
			SetState("ReadyState");
			clientVersion = version;
			VersionLabel.Text = T.Format("Version", version);
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
			SetStatus("Cancelled"); SetState("PausedState");
		}
		catch (Exception ex)
		{
			SetStatus(UserErrorMessages.UpdateErrorKey(ex)); SetState("PendingState");
		}
		finally
		{
			cancellation.Dispose();
			cancellation = null;
			Update.Content = T["Update"];
			SettingsButton.IsEnabled = true;
			// Play is enabled again even after a failure or cancel.
			Play.IsEnabled = true;
			if (currentTransfer is not null) currentTransfer = currentTransfer with { BytesPerSecond = 0 };
			RefreshDownload();
		}
	}

	private void PlayClick(object sender, RoutedEventArgs e)
	{
		if (cancellation is not null || restartingLauncher) return;
		try
		{
			using Updater updater = new(preferences.ClientFolder, 4, 2);
			string executable = updater.LocalPath("system/L2.exe");
			// The working directory is the executable's own folder; any failure to start shows
			// GameFailed.
			Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = true });
		}
		catch { MessageBox.Show(this, T["GameFailed"]); }
	}
}
