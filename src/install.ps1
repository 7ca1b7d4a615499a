# Installer script of the QUAROTIX Kreativcenter setup (resource racinstaller). The setup starts it
# from its temp folder beside quarotix.zip; progress lines go to stdout, a failure to stderr.
param([switch]$VerifyOnly, [switch]$ManagedUI)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
$step = 'Installationspaket öffnen'
trap {
  [Console]::Error.WriteLine("Fehler beim Schritt '$step': " + $_.Exception.Message)
  exit 1
}
function Report([int]$value, [string]$message) {
  [Console]::WriteLine("QUAROTIX_SETUP_PROGRESS|$value|$message")
}
Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem
Report 36 'Installationspaket öffnen …'
$archive = [System.IO.Compression.ZipFile]::OpenRead((Join-Path $PSScriptRoot 'quarotix.zip'))
try {
  $files = @($archive.Entries | Where-Object { $_.Name -ne '' })
  if (-not ($files | Where-Object { $_.FullName -eq 'QUAROTIX Kreativcenter.exe' })) {
    throw 'Das Paket enthält keine QUAROTIX Kreativcenter.exe.'
  }
  $target = Join-Path $env:LOCALAPPDATA 'Programs\QUAROTIX Kreativcenter'
  $done = 0
  foreach ($entry in $files) {
    $done++
    if ($VerifyOnly) {
      $step = 'Programmdatei prüfen: ' + $entry.FullName
      Report (36 + [int](62 * $done / $files.Count)) "$step …"
      $stream = $entry.Open()
      try { $stream.CopyTo([System.IO.Stream]::Null) } finally { $stream.Dispose() }
    } else {
      $step = 'Programmdatei installieren: ' + $entry.FullName
      Report (36 + [int](52 * $done / $files.Count)) "$step …"
      $path = Join-Path $target $entry.FullName
      New-Item -ItemType Directory -Force -Path (Split-Path $path) | Out-Null
      [System.IO.Compression.ZipFileExtensions]::ExtractToFile($entry, $path, $true)
    }
  }
} finally { $archive.Dispose() }
if ($VerifyOnly) {
  [Console]::WriteLine("$($files.Count) Programmdateien vollständig geprüft.")
  exit 0
}
$url = "[InternetShortcut]`r`nURL=" + (New-Object System.Uri (Join-Path $target 'QUAROTIX Kreativcenter.exe')).AbsoluteUri + "`r`n"
$value = 90
foreach ($folder in @((Join-Path $env:USERPROFILE 'Desktop'), (Join-Path $env:APPDATA 'Microsoft\Windows\Start Menu\Programs'))) {
  $step = 'Verknüpfung anlegen in ' + $folder
  Report $value "$step …"
  New-Item -ItemType Directory -Force -Path $folder | Out-Null
  [System.IO.File]::WriteAllText((Join-Path $folder 'QUAROTIX Kreativcenter.url'), $url)
  $value += 8
}
exit 0
