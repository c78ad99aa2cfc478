using System.Globalization;

namespace PrileVio.Localization;

/// <summary>
/// The texts of every screen in English, Russian, Spanish and Brazilian Portuguese.
/// </summary>
public sealed class Translations
{
    public static Translations Current { get; } = new();

    /// <summary>
    /// The language currently shown, always one of the keys of Tables.
    /// </summary>
    public string Language { get; private set; } = "pt-BR";

    /// <summary>
    /// Maps a menu tag or a stored code to one of the four languages. Case is ignored, a region
    /// such as en-US falls back to its language, and pt, an empty or an unknown code give pt-BR.
    /// </summary>
    public static string Normalize(string code) =>
        (code ?? "").Split('-', '_')[0].ToLowerInvariant() switch
        {
            "en" => "en",
            "ru" => "ru",
            "es" => "es",
            _ => "pt-BR"
        };

    public void SetLanguage(string code) => Language = Normalize(code);

    public string this[string key] => Tables[Language][key];

    /// <summary>
    /// Numbers and dates follow the current language's culture, so pt-BR shows 1,5 and en 1.5.
    /// </summary>
    public string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.GetCultureInfo(Language), this[key], arguments);

    internal static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["en"] = new()
        {
            ["AwaitingChoice"] = "Awaiting your choice",
            ["PreparingClient"] = "Preparing the client",
            ["ReadyState"] = "Ready to play",
            ["PausedState"] = "Paused",
            ["PendingState"] = "Update pending",
            ["ReadyToCheck"] = "Click Update to check the client files.",
            ["InvalidConfig"] = "The launcher configuration is invalid, so updates are unavailable.",
            ["InvalidPreferences"] = "Your saved preferences are invalid; the defaults are in use.",
            ["UpdateUnavailable"] = "No update server is configured.",
            ["SettingsSaved"] = "Settings saved.",
            ["Cancelling"] = "Cancelling…",
            ["Cancelled"] = "Update cancelled.",
            ["RestartLauncher"] = "Installing the new launcher; it will restart.",
            ["LauncherUpdateFailed"] = "The launcher could not update itself. Click Update to continue with the client.",
            ["CheckLauncher"] = "Checking for a new launcher…",
            ["FetchManifest"] = "Fetching the file list…",
            ["ClientReady"] = "The client is up to date.",
            ["DownloadLauncher"] = "Downloading the new launcher: {0:0.0} of {1:0.0} MiB",
            ["VerifyProgress"] = "Checking files: {0} of {1} ({2})",
            ["DownloadStart"] = "Downloading {0} files with {1} threads…",
            ["DownloadProgress"] = "Downloading: {0} of {1} files, {2:0.0} of {3:0.0} MiB",
            ["FileUpdated"] = "Updated {0} of {1}: {2}",
            ["Update"] = "Update",
            ["Cancel"] = "Cancel",
            ["NotVerified"] = "Version not verified",
            ["Site"] = "Website",
            ["ClientSizeUnknown"] = "Client size: unknown",
            ["ClientSizeHint"] = "Total size of the client files, known after the first check.",
            ["DownloadsComplete"] = "All downloads complete",
            ["NoDownload"] = "No download in progress",
            ["Version"] = "Client version {0}",
            ["LauncherVersion"] = "Launcher {0}",
            ["ClientTotalSize"] = "Client size: {0} GiB",
            ["DownloadSpeed"] = "{0:0.0} MiB/s",
            ["Folder"] = "Folder: {0}",
            ["LinkOpen"] = "Open {0}",
            ["LinkMissing"] = "{0} is not configured",
            ["FileDownloadSize"] = "{0:0.0} / {1:0.0} MiB",
            ["LanguageNotSaved"] = "The language was changed but could not be saved.",
            ["BrowserFailed"] = "The browser could not be opened.",
            ["GameFailed"] = "The game could not be started. Check the client folder or run Update.",
            ["ChooseFolder"] = "Choose the client folder",
            ["UpdateServerUnreachable"] = "The update server could not be reached. Check your connection and try again.",
            ["UpdateTimedOut"] = "The update server did not answer in time.",
            ["UpdateDataInvalid"] = "The update data is invalid or damaged.",
            ["ClientFolderDenied"] = "No permission to write to the client folder.",
            ["ClientFilesFailed"] = "The client files could not be written, or another update of this folder is running.",
            ["UpdateFailed"] = "The update failed.",
            ["SettingsNotSaved"] = "The settings could not be saved."
        },
        ["ru"] = new()
        {
            ["AwaitingChoice"] = "Ожидание вашего выбора",
            ["PreparingClient"] = "Подготовка клиента",
            ["ReadyState"] = "Готово к игре",
            ["PausedState"] = "Приостановлено",
            ["PendingState"] = "Требуется обновление",
            ["ReadyToCheck"] = "Нажмите «Обновить», чтобы проверить файлы клиента.",
            ["InvalidConfig"] = "Настройки лаунчера неверны, обновление недоступно.",
            ["InvalidPreferences"] = "Сохранённые настройки неверны; используются значения по умолчанию.",
            ["UpdateUnavailable"] = "Сервер обновлений не настроен.",
            ["SettingsSaved"] = "Настройки сохранены.",
            ["Cancelling"] = "Отмена…",
            ["Cancelled"] = "Обновление отменено.",
            ["RestartLauncher"] = "Установка нового лаунчера; он перезапустится.",
            ["LauncherUpdateFailed"] = "Лаунчер не смог обновиться. Нажмите «Обновить», чтобы продолжить с клиентом.",
            ["CheckLauncher"] = "Проверка новой версии лаунчера…",
            ["FetchManifest"] = "Получение списка файлов…",
            ["ClientReady"] = "Клиент обновлён.",
            ["DownloadLauncher"] = "Загрузка нового лаунчера: {0:0.0} из {1:0.0} МиБ",
            ["VerifyProgress"] = "Проверка файлов: {0} из {1} ({2})",
            ["DownloadStart"] = "Загрузка файлов: {0}, потоков: {1}…",
            ["DownloadProgress"] = "Загрузка: {0} из {1} файлов, {2:0.0} из {3:0.0} МиБ",
            ["FileUpdated"] = "Обновлено {0} из {1}: {2}",
            ["Update"] = "Обновить",
            ["Cancel"] = "Отмена",
            ["NotVerified"] = "Версия не проверена",
            ["Site"] = "Сайт",
            ["ClientSizeUnknown"] = "Размер клиента: неизвестен",
            ["ClientSizeHint"] = "Общий размер файлов клиента, известен после первой проверки.",
            ["DownloadsComplete"] = "Все загрузки завершены",
            ["NoDownload"] = "Нет активной загрузки",
            ["Version"] = "Версия клиента {0}",
            ["LauncherVersion"] = "Лаунчер {0}",
            ["ClientTotalSize"] = "Размер клиента: {0} ГиБ",
            ["DownloadSpeed"] = "{0:0.0} МиБ/с",
            ["Folder"] = "Папка: {0}",
            ["LinkOpen"] = "Открыть {0}",
            ["LinkMissing"] = "{0}: ссылка не настроена",
            ["FileDownloadSize"] = "{0:0.0} / {1:0.0} МиБ",
            ["LanguageNotSaved"] = "Язык изменён, но сохранить его не удалось.",
            ["BrowserFailed"] = "Не удалось открыть браузер.",
            ["GameFailed"] = "Не удалось запустить игру. Проверьте папку клиента или нажмите «Обновить».",
            ["ChooseFolder"] = "Выберите папку клиента",
            ["UpdateServerUnreachable"] = "Сервер обновлений недоступен. Проверьте подключение и попробуйте снова.",
            ["UpdateTimedOut"] = "Сервер обновлений не ответил вовремя.",
            ["UpdateDataInvalid"] = "Данные обновления неверны или повреждены.",
            ["ClientFolderDenied"] = "Нет прав на запись в папку клиента.",
            ["ClientFilesFailed"] = "Не удалось записать файлы клиента, или эта папка уже обновляется.",
            ["UpdateFailed"] = "Обновление не удалось.",
            ["SettingsNotSaved"] = "Не удалось сохранить настройки."
        },
        ["es"] = new()
        {
            ["AwaitingChoice"] = "Esperando tu elección",
            ["PreparingClient"] = "Preparando el cliente",
            ["ReadyState"] = "Listo para jugar",
            ["PausedState"] = "En pausa",
            ["PendingState"] = "Actualización pendiente",
            ["ReadyToCheck"] = "Haz clic en Actualizar para comprobar los archivos del cliente.",
            ["InvalidConfig"] = "La configuración del launcher no es válida, así que no hay actualizaciones.",
            ["InvalidPreferences"] = "Tus preferencias guardadas no son válidas; se usan los valores predeterminados.",
            ["UpdateUnavailable"] = "No hay ningún servidor de actualizaciones configurado.",
            ["SettingsSaved"] = "Configuración guardada.",
            ["Cancelling"] = "Cancelando…",
            ["Cancelled"] = "Actualización cancelada.",
            ["RestartLauncher"] = "Instalando el nuevo launcher; se reiniciará.",
            ["LauncherUpdateFailed"] = "El launcher no pudo actualizarse. Haz clic en Actualizar para seguir con el cliente.",
            ["CheckLauncher"] = "Buscando un nuevo launcher…",
            ["FetchManifest"] = "Obteniendo la lista de archivos…",
            ["ClientReady"] = "El cliente está actualizado.",
            ["DownloadLauncher"] = "Descargando el nuevo launcher: {0:0.0} de {1:0.0} MiB",
            ["VerifyProgress"] = "Comprobando archivos: {0} de {1} ({2})",
            ["DownloadStart"] = "Descargando {0} archivos con {1} tareas…",
            ["DownloadProgress"] = "Descargando: {0} de {1} archivos, {2:0.0} de {3:0.0} MiB",
            ["FileUpdated"] = "Actualizado {0} de {1}: {2}",
            ["Update"] = "Actualizar",
            ["Cancel"] = "Cancelar",
            ["NotVerified"] = "Versión sin comprobar",
            ["Site"] = "Sitio web",
            ["ClientSizeUnknown"] = "Tamaño del cliente: desconocido",
            ["ClientSizeHint"] = "Tamaño total de los archivos del cliente, conocido tras la primera comprobación.",
            ["DownloadsComplete"] = "Todas las descargas completadas",
            ["NoDownload"] = "Ninguna descarga en curso",
            ["Version"] = "Versión del cliente {0}",
            ["LauncherVersion"] = "Launcher {0}",
            ["ClientTotalSize"] = "Tamaño del cliente: {0} GiB",
            ["DownloadSpeed"] = "{0:0.0} MiB/s",
            ["Folder"] = "Carpeta: {0}",
            ["LinkOpen"] = "Abrir {0}",
            ["LinkMissing"] = "{0} no está configurado",
            ["FileDownloadSize"] = "{0:0.0} / {1:0.0} MiB",
            ["LanguageNotSaved"] = "El idioma cambió, pero no se pudo guardar.",
            ["BrowserFailed"] = "No se pudo abrir el navegador.",
            ["GameFailed"] = "No se pudo iniciar el juego. Revisa la carpeta del cliente o pulsa Actualizar.",
            ["ChooseFolder"] = "Elige la carpeta del cliente",
            ["UpdateServerUnreachable"] = "No se pudo conectar con el servidor de actualizaciones. Revisa tu conexión e inténtalo de nuevo.",
            ["UpdateTimedOut"] = "El servidor de actualizaciones no respondió a tiempo.",
            ["UpdateDataInvalid"] = "Los datos de actualización no son válidos o están dañados.",
            ["ClientFolderDenied"] = "No hay permiso para escribir en la carpeta del cliente.",
            ["ClientFilesFailed"] = "No se pudieron escribir los archivos del cliente, o ya se está actualizando esta carpeta.",
            ["UpdateFailed"] = "La actualización falló.",
            ["SettingsNotSaved"] = "No se pudo guardar la configuración."
        },
        ["pt-BR"] = new()
        {
            ["AwaitingChoice"] = "Aguardando sua escolha",
            ["PreparingClient"] = "Preparando o cliente",
            ["ReadyState"] = "Pronto para jogar",
            ["PausedState"] = "Pausado",
            ["PendingState"] = "Atualização pendente",
            ["ReadyToCheck"] = "Clique em Atualizar para verificar os arquivos do cliente.",
            ["InvalidConfig"] = "A configuração do launcher é inválida, então as atualizações estão indisponíveis.",
            ["InvalidPreferences"] = "Suas preferências salvas são inválidas; os padrões estão em uso.",
            ["UpdateUnavailable"] = "Nenhum servidor de atualização configurado.",
            ["SettingsSaved"] = "Configurações salvas.",
            ["Cancelling"] = "Cancelando…",
            ["Cancelled"] = "Atualização cancelada.",
            ["RestartLauncher"] = "Instalando o novo launcher; ele será reiniciado.",
            ["LauncherUpdateFailed"] = "O launcher não conseguiu se atualizar. Clique em Atualizar para seguir com o cliente.",
            ["CheckLauncher"] = "Procurando um novo launcher…",
            ["FetchManifest"] = "Obtendo a lista de arquivos…",
            ["ClientReady"] = "O cliente está atualizado.",
            ["DownloadLauncher"] = "Baixando o novo launcher: {0:0.0} de {1:0.0} MiB",
            ["VerifyProgress"] = "Verificando arquivos: {0} de {1} ({2})",
            ["DownloadStart"] = "Baixando {0} arquivos com {1} tarefas…",
            ["DownloadProgress"] = "Baixando: {0} de {1} arquivos, {2:0.0} de {3:0.0} MiB",
            ["FileUpdated"] = "Atualizado {0} de {1}: {2}",
            ["Update"] = "Atualizar",
            ["Cancel"] = "Cancelar",
            ["NotVerified"] = "Versão não verificada",
            ["Site"] = "Site",
            ["ClientSizeUnknown"] = "Tamanho do cliente: desconhecido",
            ["ClientSizeHint"] = "Tamanho total dos arquivos do cliente, conhecido após a primeira verificação.",
            ["DownloadsComplete"] = "Todos os downloads concluídos",
            ["NoDownload"] = "Nenhum download em andamento",
            ["Version"] = "Versão do cliente {0}",
            ["LauncherVersion"] = "Launcher {0}",
            ["ClientTotalSize"] = "Tamanho do cliente: {0} GiB",
            ["DownloadSpeed"] = "{0:0.0} MiB/s",
            ["Folder"] = "Pasta: {0}",
            ["LinkOpen"] = "Abrir {0}",
            ["LinkMissing"] = "{0} não está configurado",
            ["FileDownloadSize"] = "{0:0.0} / {1:0.0} MiB",
            ["LanguageNotSaved"] = "O idioma foi alterado, mas não pôde ser salvo.",
            ["BrowserFailed"] = "Não foi possível abrir o navegador.",
            ["GameFailed"] = "Não foi possível iniciar o jogo. Verifique a pasta do cliente ou clique em Atualizar.",
            ["ChooseFolder"] = "Escolha a pasta do cliente",
            ["UpdateServerUnreachable"] = "Não foi possível contatar o servidor de atualização. Verifique sua conexão e tente novamente.",
            ["UpdateTimedOut"] = "O servidor de atualização não respondeu a tempo.",
            ["UpdateDataInvalid"] = "Os dados da atualização são inválidos ou estão danificados.",
            ["ClientFolderDenied"] = "Sem permissão para gravar na pasta do cliente.",
            ["ClientFilesFailed"] = "Não foi possível gravar os arquivos do cliente, ou outra atualização desta pasta está em andamento.",
            ["UpdateFailed"] = "A atualização falhou.",
            ["SettingsNotSaved"] = "Não foi possível salvar as configurações."
        }
    };
}
