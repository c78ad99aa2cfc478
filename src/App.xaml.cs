/*
 * Decides at startup whether to run the launcher normally or to render a headless preview image.
 * With "--preview-language-menu" and an output path, it lays out the main window's language
 * context menu and saves it as a PNG. The "--preview", "--preview-download" and
 * "--preview-settings" commands lay out the main or settings window at a fixed or fitted size and
 * check that named controls fit inside it and do not overlap. They then write a PNG plus a JSON
 * file of control bounds. With any other arguments the main window is shown, and a finished
 * launcher self-update is acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PrileVio;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Preview argument counts: 2 is command and output path, 3 adds a language, 5 adds outer
    /// width, outer height and device scale, and 6 adds all of these with the language last.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MainWindow = new MainWindow();
        if (e.Args.Length == 2 && e.Args[0] == "--preview-language-menu")
        {
            var menu = (System.Windows.Controls.ContextMenu)MainWindow.FindName("LanguageMenu");
            menu.ApplyTemplate();
            // The menu is never opened as a popup, so measuring against infinite space gives its
            // natural size, which Arrange then applies before rendering.
            menu.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            menu.Arrange(new Rect(menu.DesiredSize));
            menu.UpdateLayout();
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(menu.ActualWidth), (int)Math.Ceiling(menu.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(menu);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // File.Create overwrites any existing file at the output path.
            using var stream = System.IO.File.Create(e.Args[1]);
            encoder.Save(stream);
            // Shutdown ends the app here, so the main window is never shown.
            Shutdown();
            return;
        }
        // Only these counts and commands reach the preview branch; any other combination falls
        // through to a normal launch.
        if ((e.Args.Length is 2 or 5 || e.Args.Length is 3 or 6) &&
            (e.Args[0] == "--preview" || e.Args[0] == "--preview-download" || e.Args[0] == "--preview-settings"))
        {
            var settings = e.Args[0] == "--preview-settings";
            // The language is the last argument only for 3 or 6 arguments, so "pt-BR" is used when
            // none is given.
            var language = e.Args.Length is 3 or 6 ? e.Args[^1] : "pt-BR";
            ((MainWindow)MainWindow).SetPreviewLanguage(language);
            if (e.Args[0] == "--preview-download")
                ((MainWindow)MainWindow).SetPreviewDownload();
            // The settings window gets default preferences built from the loaded launcher
            // configuration, with the language replaced by its normalized form.
            Window target = settings
                ? new SettingsWindow(PrileVio.Services.PlayerPreferences.Defaults(PrileVio.Services.LauncherConfiguration.Load()) with { Language = PrileVio.Localization.Translations.Normalize(language) })
                : MainWindow;
            double targetWidth = settings ? 624 : 1120, targetHeight = settings ? 491 : 730;
            double deviceScale = 1;
            if (e.Args.Length is 5 or 6)
            {
                double outerWidth = double.Parse(e.Args[2], System.Globalization.CultureInfo.InvariantCulture);
                double outerHeight = double.Parse(e.Args[3], System.Globalization.CultureInfo.InvariantCulture);
                deviceScale = double.Parse(e.Args[4], System.Globalization.CultureInfo.InvariantCulture);
                if (outerWidth <= 0 || outerHeight <= 0 || deviceScale <= 0) throw new ArgumentOutOfRangeException("Preview dimensions");
                // Outer sizes are in device pixels, so they are divided by the scale first; for
                // example 2240 x 1460 at scale 2 becomes 1120 x 730 before fitting.
                var fitted = PrileVio.Services.WindowLayout.FitSize(outerWidth / deviceScale, outerHeight / deviceScale, settings ? 640 : 1120, settings ? 530 : 730);
                // For the settings window, 16 and 39 are taken off the fitted size, with each
                // result kept at least 1.
                targetWidth = settings ? Math.Max(1, fitted.Width - 16) : fitted.Width;
                targetHeight = settings ? Math.Max(1, fitted.Height - 39) : fitted.Height;
            }
            var root = (FrameworkElement)target.Content;
            root.Measure(new Size(targetWidth, targetHeight));
            root.Arrange(new Rect(0, 0, targetWidth, targetHeight));
            root.UpdateLayout();
            var names = settings
                ? new[] { "FolderInput", "DownloadInput", "VerificationInput", "SaveButton", "CancelButton" }
                : new[] { "LanguageButton", "SettingsButton", "DiscordButton", "SiteButton", "YouTubeButton", "TikTokButton", "Play", "Update", "Status", "StateLabel", "PercentLabel", "DestinationLabel", "ClientSizeLabel", "FileNameLabel", "FilePercentLabel", "FileProgress", "FileSizeLabel", "SpeedLabel", "Progress", "VersionLabel", "LauncherBuildLabel" };
            var controls = new List<object>();
            var bounds = new Dictionary<string, Rect>();
            foreach (var name in names)
            {
                var item = (FrameworkElement)target.FindName(name);
                var rect = item.TransformToAncestor(root).TransformBounds(new Rect(0, 0, item.ActualWidth, item.ActualHeight));
                // Each edge may stick out by 1 unit, but a control with zero width or height
                // fails.
                bool inside = rect.Left >= -1 && rect.Top >= -1 && rect.Right <= targetWidth + 1 && rect.Bottom <= targetHeight + 1 && rect.Width > 0 && rect.Height > 0;
                if (!inside) throw new InvalidOperationException("Control outside preview: " + name);
                bounds[name] = rect;
                controls.Add(new { name, inside, x = rect.X, y = rect.Y, width = rect.Width, height = rect.Height });
            }
            if (!settings)
            {
                string[] buttons = { "DiscordButton", "SiteButton", "YouTubeButton", "TikTokButton" };
                // Compares each pair of neighbours from left to right, allowing 1 unit of overlap.
                for (int i = 1; i < buttons.Length; i++)
                    if (bounds[buttons[i - 1]].Right > bounds[buttons[i]].Left + 1)
                        throw new InvalidOperationException("Social buttons overlap");
                if (bounds["TikTokButton"].Bottom > bounds["StateLabel"].Top) throw new InvalidOperationException("Social row overlaps updater");
                if (bounds["Status"].Right > bounds["Play"].Left) throw new InvalidOperationException("Status overlaps play button");
                if (bounds["LanguageButton"].Right > bounds["SettingsButton"].Left + 1) throw new InvalidOperationException("Language button overlaps settings");
                if (bounds["StateLabel"].Right > bounds["ClientSizeLabel"].Left + 1) throw new InvalidOperationException("State overlaps client size");
                if (bounds["FileNameLabel"].Right > bounds["FilePercentLabel"].Left + 1) throw new InvalidOperationException("File name overlaps percent");
                if (bounds["FileSizeLabel"].Right > bounds["SpeedLabel"].Left + 1) throw new InvalidOperationException("File size overlaps speed");
                if (bounds["DestinationLabel"].Bottom > targetHeight) throw new InvalidOperationException("Destination clipped");
            }
            // The pixel size is the logical size times the scale, rounded up; for example 1120 at
            // scale 1.25 gives 1400. The DPI of 96 times the scale makes logical units fill those
            // pixels.
            int width = (int)Math.Ceiling(targetWidth * deviceScale), height = (int)Math.Ceiling(targetHeight * deviceScale);
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96 * deviceScale, 96 * deviceScale, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = System.IO.File.Create(e.Args[1])) encoder.Save(stream);
            // The bounds go to the output path with ".json" appended, for example "shot.png.json".
            System.IO.File.WriteAllText(e.Args[1] + ".json", System.Text.Json.JsonSerializer.Serialize(new { width, height, scale = deviceScale, controls }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Shutdown();
        }
        else
        {
            ((MainWindow)MainWindow).SkipLauncherUpdate = e.Args.Length != 0 && e.Args[0] == "--launcher-update-failed";
            MainWindow.Show();
            if (e.Args.Length == 2 && e.Args[0] == "--launcher-update-complete")
            {
                // Any exception from acknowledging the update is swallowed, so the window that is
                // already shown keeps running.
                try { PrileVio.Services.LauncherSelfUpdater.Acknowledge(e.Args[1]); }
                catch { }
            }
        }
    }
}
