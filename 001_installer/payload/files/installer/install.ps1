# Orbi's install script: copies the payload's files/* into the install folder.
# Each step prints "[n/m] <Finnish label>" and the English label on the next line; any error stops it with exit code 1.
# OrbiSetup.exe runs it with -NoPause -NoStart -SkipSignIn and does those steps itself.
param(
    [string]$InstallDir,
    [switch]$NoPause,
    [switch]$NoStart,
    [switch]$SkipSignIn
)
$ErrorActionPreference = 'Stop'
$files = Split-Path -Parent $PSScriptRoot

Write-Output "[1/2] Luodaan asennuskansio"
Write-Output "Creating the install folder"
New-Item -ItemType Directory -Force -Path $InstallDir | Out-Null

Write-Output "[2/2] Kopioidaan Orbin tiedostot"
Write-Output "Copying Orbi's files"
Copy-Item -Path (Join-Path $files '*') -Destination $InstallDir -Recurse -Force
