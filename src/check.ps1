# Komplett-Check: die Ampel-Übersicht in ergebnis.txt im Ordner -Ordner. Freier Platz je Laufwerk,
# Zustand der Laufwerke, freier Arbeitsspeicher, Abstürze und unerwartete Abschaltungen der
# letzten 30 Tage, Hardware-Fehler, Geräte mit Problem und die Tage seit dem letzten Start. Eine
# Zeile je Befund mit [OK], [ACHTUNG], [PROBLEM] oder [HINWEIS]; jede Problemzeile nennt die
# Kachel, die genauer hinsieht. Eine fehlende Quelle wird ein [HINWEIS], kein Abbruch.
param([Parameter(Mandatory = $true)][string]$Ordner)

$zeilen = New-Object System.Collections.Generic.List[string]
function Zeile([string]$Text) { $zeilen.Add($Text) }

# Ereignisse des Systemprotokolls seit 30 Tagen; $null, wenn das Protokoll nicht lesbar ist.
function Ereignisse([hashtable]$Filter) {
    $Filter.LogName = 'System'
    $Filter.StartTime = (Get-Date).AddDays(-30)
    try { , @(Get-WinEvent -FilterHashtable $Filter -ErrorAction Stop) }
    catch {
        if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { , @() } else { $null }
    }
}

Zeile ('=== KOMPLETT-CHECK vom ' + (Get-Date -Format 'dd.MM.yyyy HH:mm') + ' ===')
Zeile ''

Zeile 'SPEICHERPLATZ UND LAUFWERKE'
try {
    $laufwerke = @(Get-CimInstance -ClassName Win32_LogicalDisk -ErrorAction Stop | Where-Object { $_.DriveType -eq 3 -and $_.Size -gt 0 })
    if ($laufwerke.Count -eq 0) { Zeile '[HINWEIS] Keine lokalen Laufwerke gefunden.' }
    foreach ($l in $laufwerke) {
        $frei = 100.0 * $l.FreeSpace / $l.Size
        $text = 'Laufwerk {0} hat {1:0} % frei ({2:0.0} von {3:0.0} GB).' -f $l.DeviceID, $frei, ($l.FreeSpace / 1GB), ($l.Size / 1GB)
        if ($frei -lt 10) { Zeile "[PROBLEM] $text Platz schaffen: Unnötiges löschen oder auf ein anderes Laufwerk verschieben." }
        elseif ($frei -lt 20) { Zeile "[ACHTUNG] $text Bald wird es knapp." }
        else { Zeile "[OK]      $text" }
    }
}
catch { Zeile '[HINWEIS] Der freie Platz der Laufwerke konnte nicht gelesen werden.' }

try {
    $platten = @(Get-CimInstance -ClassName MSFT_PhysicalDisk -Namespace 'root/Microsoft/Windows/Storage' -ErrorAction Stop)
    if ($platten.Count -eq 0) { Zeile '[HINWEIS] Der Zustand der Laufwerke ist nicht bekannt.' }
    foreach ($p in $platten) {
        switch ([int]$p.HealthStatus) {
            0 { Zeile "[OK]      $($p.FriendlyName) ist in Ordnung." }
            1 { Zeile "[ACHTUNG] $($p.FriendlyName) meldet eine Warnung. Wichtige Daten sichern; Einzelheiten unter `"Sensoren & System`", System-Übersicht." }
            2 { Zeile "[PROBLEM] $($p.FriendlyName) meldet einen Defekt. Sofort die Daten sichern; Einzelheiten unter `"Sensoren & System`", System-Übersicht." }
            default { Zeile "[HINWEIS] Der Zustand von $($p.FriendlyName) ist unbekannt." }
        }
    }
}
catch { Zeile '[HINWEIS] Der Zustand der Laufwerke konnte nicht gelesen werden.' }
Zeile ''

Zeile 'ARBEITSSPEICHER UND START'
try {
    $os = Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop | Select-Object -First 1
    if (-not $os) { throw 'kein Betriebssystem' }
    # FreePhysicalMemory in KB; unter 1500 MB frei wird es eng (wie in der Auswertung)
    $freiMB = $os.FreePhysicalMemory / 1KB
    $text = 'Freier Arbeitsspeicher: {0:0.0} von {1:0.0} GB.' -f ($freiMB / 1KB), ($os.TotalVisibleMemorySize / 1MB)
    if ($freiMB -lt 1500) { Zeile "[PROBLEM] $text Andere Programme schließen; ruckelt es im Spiel, `"Spiel aufzeichnen`" benutzen." }
    else { Zeile "[OK]      $text" }
    $tage = [int][math]::Floor(((Get-Date) - $os.LastBootUpTime).TotalDays)
    if ($tage -gt 7) { Zeile "[HINWEIS] Der PC läuft seit $tage Tagen ohne Neustart. Ein Neustart behebt oft Kleinigkeiten." }
    else { Zeile "[OK]      Letzter Start vor $tage Tagen." }
}
catch { Zeile '[HINWEIS] Arbeitsspeicher und Startzeit konnten nicht gelesen werden.' }
Zeile ''

Zeile 'ABSTÜRZE UND FEHLER DER LETZTEN 30 TAGE'
$abstuerze = Ereignisse @{ Id = 41, 1001, 6008 }
if ($null -eq $abstuerze) { Zeile '[HINWEIS] Das Ereignisprotokoll konnte nicht gelesen werden.' }
else {
    $neustarts = @($abstuerze | Where-Object { $_.Id -eq 41 -and $_.ProviderName -like '*Kernel-Power' }).Count
    $bluescreens = @($abstuerze | Where-Object { $_.Id -eq 1001 -and $_.ProviderName -match 'BugCheck|WER-SystemErrorReporting' }).Count
    $abschaltungen = @($abstuerze | Where-Object { $_.Id -eq 6008 -and $_.ProviderName -eq 'EventLog' }).Count
    if ($neustarts + $bluescreens + $abschaltungen -eq 0) { Zeile '[OK]      Keine Abstürze und keine unerwarteten Abschaltungen.' }
    else {
        Zeile ("[PROBLEM] $bluescreens Bluescreen(s), $neustarts Neustart(s) ohne Herunterfahren, $abschaltungen unerwartete Abschaltung(en)." +
            ' Genauer: Kachel "Abstürze im Detail".')
    }
}
$whea = Ereignisse @{ ProviderName = 'Microsoft-Windows-WHEA-Logger' }
if ($null -eq $whea) { Zeile '[HINWEIS] Hardware-Fehler konnten nicht gelesen werden.' }
elseif ($whea.Count -eq 0) { Zeile '[OK]      Keine Hardware-Fehler gemeldet.' }
else { Zeile "[PROBLEM] Windows meldete $($whea.Count) Hardware-Fehler (WHEA). Genauer: Kachel `"Abstürze im Detail`"." }
Zeile ''

Zeile 'GERÄTE'
try {
    $geraete = @(Get-CimInstance -ClassName Win32_PnPEntity -ErrorAction Stop | Where-Object { $_.ConfigManagerErrorCode -ne 0 -and $null -ne $_.ConfigManagerErrorCode })
    if ($geraete.Count -eq 0) { Zeile '[OK]      Alle Geräte arbeiten.' }
    foreach ($g in $geraete) {
        $grund = if ($g.ConfigManagerErrorCode -eq 28) { 'kein Treiber installiert' } else { "Problem, Code $($g.ConfigManagerErrorCode)" }
        Zeile "[PROBLEM] $($g.Name): $grund. Genauer: Kachel `"Treiber prüfen`"."
    }
}
catch { Zeile '[HINWEIS] Die Geräte konnten nicht gelesen werden.' }

$zeilen | Set-Content -LiteralPath (Join-Path $Ordner 'ergebnis.txt') -Encoding UTF8
