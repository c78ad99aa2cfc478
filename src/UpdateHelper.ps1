# Swaps the launcher for the release that LauncherSelfUpdater.Prepare left in the operation folder
# (new.exe and request.json). LauncherSelfUpdater.Install starts it with Windows PowerShell and
# waits for helper-ready; the new launcher acknowledges with --launcher-update-complete by writing
# ready. Any failure puts the old launcher back and starts it with --launcher-update-failed.
param(
    [Parameter(Mandatory = $true)][int]$ParentPid,
    [Parameter(Mandatory = $true)][string]$OperationDirectory
)

$ErrorActionPreference = 'Stop'
Set-Content -LiteralPath (Join-Path $OperationDirectory 'helper-ready') -Value $PID

$request = Get-Content -LiteralPath (Join-Path $OperationDirectory 'request.json') -Raw | ConvertFrom-Json
$target = $request.Target
$candidate = Join-Path $OperationDirectory 'new.exe'
$backup = $target + '.old'
$keptAside = $false
$launched = $null

try {
    # The launcher's file stays locked until it exits, so its exit is awaited for up to 60 s.
    $parent = Get-Process -Id $ParentPid -ErrorAction SilentlyContinue
    if ($parent -and -not $parent.WaitForExit(60000)) { throw 'The launcher did not exit.' }

    if ((Get-Item -LiteralPath $candidate).Length -ne [long]$request.Size) { throw 'new.exe has the wrong size.' }
    # -ne compares strings ignoring case, so either case of hex digits matches.
    if ((Get-FileHash -LiteralPath $candidate -Algorithm SHA256).Hash -ne $request.Sha256) { throw 'new.exe has the wrong SHA-256.' }

    Move-Item -LiteralPath $target -Destination $backup -Force
    $keptAside = $true
    Copy-Item -LiteralPath $candidate -Destination $target -Force
    $launched = Start-Process -FilePath $target -ArgumentList "--launcher-update-complete `"$OperationDirectory`"" -PassThru

    # The new launcher has 60 s to show its window and write ready.
    $ready = Join-Path $OperationDirectory 'ready'
    $deadline = (Get-Date).AddSeconds(60)
    while (-not (Test-Path -LiteralPath $ready)) {
        if ((Get-Date) -ge $deadline) { throw 'The new launcher did not acknowledge the update.' }
        Start-Sleep -Milliseconds 200
    }

    Remove-Item -LiteralPath $backup -Force
    Remove-Item -LiteralPath $OperationDirectory -Recurse -Force
}
catch {
    if ($launched -and -not $launched.HasExited) {
        $launched.Kill()
        $launched.WaitForExit()
    }
    if ($keptAside) { Move-Item -LiteralPath $backup -Destination $target -Force }
    Set-Content -LiteralPath (Join-Path $OperationDirectory 'failed') -Value $_.Exception.Message
    Start-Process -FilePath $target -ArgumentList '--launcher-update-failed'
}
