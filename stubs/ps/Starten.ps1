# Teil des Stellvertreters für powershell.exe: lädt die Windows-Befehle aus Windows.psm1 und ruft
# das Skript mit seinen Argumenten auf.
param([string]$Skript)
Import-Module (Join-Path $PSScriptRoot 'Windows.psm1')
& $Skript @args
