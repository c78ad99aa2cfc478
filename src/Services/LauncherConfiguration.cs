/*
 * Loads the launcher's settings from a launcher.ini embedded in the assembly and turns them into a
 * validated record. Parse first folds every "key = value" line into a case-insensitive dictionary
 * keyed "Section.Key". It then reads each known setting with a fallback. URLs, booleans, thread
 * counts and social links are checked along the way, and any malformed line, duplicate key or bad
 * value throws InvalidDataException.
 */
using System.Globalization;
using System.IO;



namespace PrileVio.Services;



/// <summary>Configuração pública embutida do launcher.</summary>

public sealed record LauncherConfiguration(

    string ManifestUrl,

    bool AutoUpdate,

    int DownloadThreads,

    int VerificationThreads)

{

    public string Discord { get; init; } = "";

    public string Site { get; init; } = "";

    public string YouTube { get; init; } = "";

    public string TikTok { get; init; } = "";

    public bool AutoUpdateLauncher { get; init; } = true;

    public string LauncherManifestUrl { get; init; } = "";



    /// <summary>Lê o launcher.ini embutido como recurso no assembly.</summary>

    public static LauncherConfiguration Load()

    {

        using Stream stream = typeof(LauncherConfiguration).Assembly

            .GetManifestResourceStream("PrileVio.launcher.ini")

            ?? throw new InvalidDataException("Configuração do launcher não encontrada.");

        using StreamReader reader = new(stream);

        return Parse(reader.ReadToEnd());

    }



    /// <summary>Interpreta INI com seções e chaves.</summary>

    public static LauncherConfiguration Parse(string text)

    {

        // Lookups ignore case, so "launcher.autoupdate" and "Launcher.AutoUpdate" are the same key
        // and count as a duplicate.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

        string section = "";

        using StringReader lines = new(text);

        string? line;

        while ((line = lines.ReadLine()) != null)

        {

            string trimmed = line.Trim();

            if (trimmed.Length == 0 || trimmed[0] is ';' or '#') continue;

            // A header such as "[Links]" prefixes every following key until the next header. Keys
            // before any header become ".Key", which no lookup below reads.
            if (trimmed[0] is '[' && trimmed[^1] is ']')
            {
                section = trimmed[1..^1].Trim();
                continue;
            }

            int separator = trimmed.IndexOf('=');

            // A line with no '=' (index -1) or with an empty key (index 0) is rejected. Only the
            // first '=' splits, so "A=b=c" gives key "A" and value "b=c".
            if (separator <= 0)

                throw new InvalidDataException("Linha inválida no launcher.ini.");

            string key = section + "." + trimmed[..separator].Trim();

            string value = trimmed[(separator + 1)..].Trim();

            // A repeated key is an error rather than a silent overwrite.
            if (!values.TryAdd(key, value))
                throw new InvalidDataException("Configuração duplicada: " + key);
        }

        string Get(string key, string fallback)

            => values.GetValueOrDefault(key, fallback);

        int Threads(string key, int fallback)

        {

            // An absent key falls back to "16". A present value like "0", "17" or "four" throws.
            if (!int.TryParse(Get(key, fallback.ToString(CultureInfo.InvariantCulture)), out int value)

                || value < 1 || value > 16)

                throw new InvalidDataException(key + " deve ser um número de 1 a 16.");

            return value;

        }



        string manifest = Get("Launcher.ManifestUrl", "");

        // An empty manifest URL is accepted as "not configured", and only a non-empty one must
        // pass TryManifestUri.
        if (manifest.Length > 0

            && !TryManifestUri(manifest, out _))

            throw new InvalidDataException("ManifestUrl inválida no launcher.ini.");



        // bool.TryParse accepts "true" or "false" in any letter case, so values like "1" or "yes"
        // throw.
        if (!bool.TryParse(Get("Launcher.AutoUpdate", "true"), out bool auto))

            throw new InvalidDataException("AutoUpdate deve ser true ou false.");

        if (!bool.TryParse(Get("Launcher.AutoUpdateLauncher", "true"), out bool selfUpdate))

            throw new InvalidDataException("AutoUpdateLauncher deve ser true ou false.");

        string selfUrl = Get("Launcher.LauncherManifestUrl", "");

        if (selfUrl.Length > 0

            && !TryManifestUri(selfUrl, out _))

            throw new InvalidDataException("LauncherManifestUrl inválida.");

        // Each social link is read from "Links.<name>", may be empty, and otherwise must be an
        // absolute HTTP or HTTPS URL without user info.
        string Link(string name)

        {

            string value = Get("Links." + name, "");

            if (value.Length > 0 && !TrySocialUri(value, out _))

                throw new InvalidDataException(

                    "Links." + name + " precisa ser uma URL HTTP ou HTTPS válida.");

            return value;

        }



        // Link and Threads run while the record is built, so a bad thread count or link is
        // reported only after the URL and boolean checks above have passed.
        return new LauncherConfiguration(

            manifest,

            auto,

            Threads("Performance.DownloadThreads", 16),

            Threads("Performance.VerificationThreads", 16))

        {

            Discord = Link("Discord"),

            Site = Link("Site"),

            YouTube = Link("YouTube"),

            TikTok = Link("TikTok"),

            AutoUpdateLauncher = selfUpdate,

            LauncherManifestUrl = selfUrl

        };

    }



    /// <summary>Aceita apenas URLs HTTP/HTTPS sem credenciais, fragmento ou query.</summary>

    public static bool TryManifestUri(string value, out Uri uri)

        => Uri.TryCreate(value, UriKind.Absolute, out uri!)

           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)

           && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Fragment)

           && string.IsNullOrEmpty(uri.Query);



    /// <summary>Valida links sociais exibidos no painel e bloqueia userinfo/credenciais.</summary>

    public static bool TrySocialUri(string value, out Uri uri)

        => Uri.TryCreate(value, UriKind.Absolute, out uri!)

           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)

           && string.IsNullOrEmpty(uri.UserInfo);

}
