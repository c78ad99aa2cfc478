namespace PrileVio.Services;



/// <summary>Dados de uma versão do launcher.</summary>

public record LauncherRelease(string Version, string FileName, long Size, string Sha256);



/// <summary>Pedido de substituição do executável do launcher.</summary>

public record LauncherUpdateRequest(

    string Target, string Version, long Size, string Sha256);
