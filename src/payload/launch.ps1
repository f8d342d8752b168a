# Opens the app: serves the files of app/ on a fixed localhost port and opens that address in the
# browser, until this process is stopped. The installer reads server.pid to stop it.
$appDir = Join-Path $PSScriptRoot 'app'
Set-Content -LiteralPath (Join-Path $PSScriptRoot 'server.pid') -Value $PID
$address = 'http://localhost:48042/'
$types = @{
    '.html' = 'text/html; charset=utf-8'; '.css' = 'text/css'; '.js' = 'text/javascript'
    '.json' = 'application/json'; '.png' = 'image/png'; '.jpg' = 'image/jpeg'; '.gif' = 'image/gif'
    '.svg' = 'image/svg+xml'; '.ico' = 'image/x-icon'; '.woff2' = 'font/woff2'
}

$listener = New-Object System.Net.HttpListener
$listener.Prefixes.Add($address)
$listener.Start()
try { Start-Process $address -ErrorAction Stop } catch { }

# The loop is skipped where the listener could not start, as when the port is in use.
while ($listener.IsListening) {
    $context = $listener.GetContext()
    $name = [Uri]::UnescapeDataString($context.Request.Url.AbsolutePath).TrimStart('/')
    if ($name -eq '') { $name = 'index.html' }
    $file = [IO.Path]::GetFullPath((Join-Path $appDir $name))
    $response = $context.Response
    # Only files under app/ are served.
    if ($file.StartsWith($appDir + [IO.Path]::DirectorySeparatorChar) -and (Test-Path -LiteralPath $file -PathType Leaf)) {
        $bytes = [IO.File]::ReadAllBytes($file)
        $type = $types[[IO.Path]::GetExtension($file).ToLowerInvariant()]
        if ($type) { $response.ContentType = $type } else { $response.ContentType = 'application/octet-stream' }
        $response.OutputStream.Write($bytes, 0, $bytes.Length)
    } else {
        $response.StatusCode = 404
    }
    $response.Close()
}
