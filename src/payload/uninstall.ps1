# Removes what the installer made: stops the launcher, removes the shortcuts, the uninstall entry
# and the install folder.
$appName = 'Know God More'
$installRoot = $PSScriptRoot

$processId = 0
$pidText = Get-Content -LiteralPath (Join-Path $installRoot 'server.pid') -ErrorAction SilentlyContinue
if ([int]::TryParse("$pidText".Trim(), [ref]$processId)) {
    $process = Get-Process -Id $processId -ErrorAction SilentlyContinue
    # As in the installer, only a PowerShell process is stopped: a stale pid can name another one.
    if ($process -and $process.ProcessName.ToLowerInvariant().Contains('powershell')) {
        $process.Kill()
        $process.WaitForExit(2500) | Out-Null
    }
}

$desktop = [IO.Path]::Combine([Environment]::GetFolderPath('DesktopDirectory'), "$appName.lnk")
$startMenu = [IO.Path]::Combine([Environment]::GetFolderPath('Programs'), $appName)
Remove-Item -LiteralPath $desktop -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $startMenu -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath "HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\$appName" -Recurse -Force -ErrorAction SilentlyContinue
# The install folder is this script's working folder, so the process and PowerShell both leave it
# before it is deleted.
$temp = [IO.Path]::GetTempPath()
[Environment]::CurrentDirectory = $temp
Set-Location -LiteralPath $temp
Remove-Item -LiteralPath $installRoot -Recurse -Force
Write-Host "$appName has been uninstalled."
