using System.Net.Http;
using System.Text.Json;
using PrileVio.Localization;

namespace PrileVio.Services;

/// <summary>Turns failures into messages for the player.</summary>
public static class UserErrorMessages
{
    /// <summary>
    /// The Translations key for a failed client update, one a kind of failure. The user's own
    /// cancel is caught before this, so a cancel here is a time-out.
    /// </summary>
    public static string UpdateErrorKey(Exception error) => error switch
    {
        HttpRequestException => "UpdateServerUnreachable",
        OperationCanceledException => "UpdateTimedOut",
        InvalidDataException or JsonException => "UpdateDataInvalid",
        UnauthorizedAccessException => "ClientFolderDenied",
        IOException => "ClientFilesFailed",
        _ => "UpdateFailed"
    };

    /// <summary>
    /// Validate's own texts are shown as they are; any other failure shows SettingsNotSaved.
    /// </summary>
    public static string SettingsFailed(Exception error) =>
        error is InvalidDataException ? error.Message : Translations.Current["SettingsNotSaved"];
}
