# Downloads yt-dlp.exe, ffmpeg.exe and ffprobe.exe from their public release pages into tools\ at
# the project root; the app's build copies tools\ beside the app. Needs Windows and the internet.
$ErrorActionPreference = 'Stop'
$tools = Join-Path $PSScriptRoot '..\tools'
New-Item -ItemType Directory -Force $tools | Out-Null
Invoke-WebRequest 'https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe' -OutFile "$tools\yt-dlp.exe"
$zip = Join-Path $env:TEMP 'videod-ffmpeg.zip'
$unpacked = Join-Path $env:TEMP 'videod-ffmpeg'
Invoke-WebRequest 'https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip' -OutFile $zip
Expand-Archive $zip $unpacked -Force
Get-ChildItem $unpacked -Recurse -Include ffmpeg.exe, ffprobe.exe | Copy-Item -Destination $tools
Write-Host "yt-dlp ve ffmpeg $tools klasörüne indirildi."
