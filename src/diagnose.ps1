# Abstürze im Detail, Teil 1: schreibt bericht_<yyyy-MM-dd_HH-mm>.txt in den Ordner -Ordner, jedes
# absturzartige Ereignis der letzten 30 Tage (Kernel-Power 41, BugCheck 1001, EventLog 6008,
# Display 4101, WHEA-Logger) mit Zeit, Quelle, ID und seinen Werten (der Stoppcode bei 1001 und
# Kernel-Power 41) und die Speicherabbilder in $env:SystemRoot\Minidump. Die Ereignisse bleiben
# als ereignisse_absturz.csv für auswertung.ps1 liegen, außer das Protokoll ließ sich nicht lesen.
param([Parameter(Mandatory = $true)][string]$Ordner)

$zeilen = New-Object System.Collections.Generic.List[string]
function Zeile([string]$Text) { $zeilen.Add($Text) }

# Stoppcode als 0x..., aus "0x00000116 (...)" (1001) oder der Dezimalzahl 278 (Kernel-Power 41).
function Stoppcode($Ereignis) {
    if ($Ereignis.Properties.Count -eq 0) { return '' }
    $roh = "$($Ereignis.Properties[0].Value)".Trim()
    if ($Ereignis.Id -eq 1001 -and $roh -match '^0x([0-9a-fA-F]+)') { $zahl = [Convert]::ToInt64($Matches[1], 16) }
    elseif ($Ereignis.Id -eq 41 -and $roh -match '^\d+$') { $zahl = [long]$roh }
    else { return '' }
    if ($zahl -eq 0) { return '' }
    '0x{0:X}' -f $zahl
}

Zeile ('=== ABSTURZ-EREIGNISSE DER LETZTEN 30 TAGE (Stand ' + (Get-Date -Format 'dd.MM.yyyy HH:mm') + ') ===')
$ereignisse = @()
$gelesen = $true
try {
    $ereignisse = @(Get-WinEvent -FilterHashtable @{ LogName = 'System'; StartTime = (Get-Date).AddDays(-30) } -ErrorAction Stop | Where-Object {
        ($_.Id -eq 41 -and $_.ProviderName -like '*Kernel-Power') -or
        ($_.Id -eq 1001 -and $_.ProviderName -match 'BugCheck|WER-SystemErrorReporting') -or
        ($_.Id -eq 6008 -and $_.ProviderName -eq 'EventLog') -or
        ($_.Id -eq 4101 -and $_.ProviderName -eq 'Display') -or
        ($_.ProviderName -like '*WHEA-Logger') })
}
catch {
    if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { Zeile '[HINWEIS] Das Systemprotokoll konnte nicht gelesen werden.'; $gelesen = $false }
}
if ($gelesen -and $ereignisse.Count -eq 0) { Zeile '[OK]      Keine Absturz-Ereignisse gefunden.' }
$tabelle = foreach ($e in $ereignisse) {
    $code = Stoppcode $e
    $werte = ($e.Properties | ForEach-Object { "$($_.Value)" }) -join ', '
    Zeile ('{0:dd.MM.yyyy HH:mm:ss}  {1}  ID {2}{3}' -f $e.TimeCreated, $e.ProviderName, $e.Id, $(if ($code) { "  Stoppcode $code" } else { '' }))
    if ($werte) { Zeile "      Werte: $werte" }
    [pscustomobject]@{ Zeit = $e.TimeCreated.ToString('yyyy-MM-dd HH:mm:ss'); Quelle = $e.ProviderName; Id = $e.Id; Stoppcode = $code }
}
$csv = Join-Path $Ordner 'ereignisse_absturz.csv'
if ($tabelle) { @($tabelle) | Export-Csv -LiteralPath $csv -Delimiter ';' -NoTypeInformation -Encoding UTF8 }
elseif ($gelesen) { Set-Content -LiteralPath $csv -Value '"Zeit";"Quelle";"Id";"Stoppcode"' -Encoding UTF8 }

Zeile ''
$dumps = Join-Path "$env:SystemRoot" 'Minidump'
Zeile "=== SPEICHERABBILDER ($dumps) ==="
$dateien = @(Get-ChildItem -LiteralPath $dumps -Filter '*.dmp' -ErrorAction SilentlyContinue | Sort-Object LastWriteTime -Descending)
if ($dateien.Count -eq 0) { Zeile '[HINWEIS] Keine Speicherabbilder gefunden.' }
foreach ($d in $dateien) { Zeile ('{0}  {1:dd.MM.yyyy HH:mm}  {2:0} KB' -f $d.Name, $d.LastWriteTime, ($d.Length / 1KB)) }

$zeilen | Set-Content -LiteralPath (Join-Path $Ordner ('bericht_' + (Get-Date -Format 'yyyy-MM-dd_HH-mm') + '.txt')) -Encoding UTF8
