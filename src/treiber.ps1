# Treiber prüfen: schreibt treiber.txt in den Ordner -Ordner, die Geräte mit Problem (Code 28:
# kein Treiber) und die Treiber-Updates, die Windows Update anbietet. Gibt es welche, liegen ihre
# UpdateIDs in treiber_ids.txt und ihre Titel in treiber_neu.txt (je eins pro Zeile).
# Mit -Installieren: erst ein Wiederherstellungspunkt, dann werden die Updates aus treiber_ids.txt
# geladen und installiert; installation.txt hat eine Ergebniszeile je Treiber und den Neustart-Hinweis.
param([Parameter(Mandatory = $true)][string]$Ordner, [switch]$Installieren)

$zeilen = New-Object System.Collections.Generic.List[string]
function Zeile([string]$Text) { $zeilen.Add($Text) }
$kriterien = "IsInstalled=0 and Type='Driver'"

if ($Installieren) {
    Zeile '=== TREIBER-INSTALLATION ==='
    try {
        Checkpoint-Computer -Description 'PC-Diagnose: vor der Treiber-Installation' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop
        Zeile '[OK]      Wiederherstellungspunkt erstellt.'
    }
    catch { Zeile "[ACHTUNG] Der Wiederherstellungspunkt konnte nicht erstellt werden: $($_.Exception.Message)" }
    try {
        $ids = @(Get-Content -LiteralPath (Join-Path $Ordner 'treiber_ids.txt') -Encoding UTF8 -ErrorAction Stop | Where-Object { $_.Trim() })
        $sitzung = New-Object -ComObject Microsoft.Update.Session
        $auswahl = New-Object -ComObject Microsoft.Update.UpdateColl
        foreach ($u in $sitzung.CreateUpdateSearcher().Search($kriterien).Updates) {
            if ($ids -contains $u.Identity.UpdateID) {
                if (-not $u.EulaAccepted) { $u.AcceptEula() }
                [void]$auswahl.Add($u)
            }
        }
        if ($auswahl.Count -eq 0) { Zeile '[HINWEIS] Die Treiber werden nicht mehr angeboten, vermutlich sind sie schon installiert.' }
        else {
            $laden = $sitzung.CreateUpdateDownloader()
            $laden.Updates = $auswahl
            [void]$laden.Download()
            $installer = $sitzung.CreateUpdateInstaller()
            $installer.Updates = $auswahl
            $ergebnis = $installer.Install()
            for ($i = 0; $i -lt $auswahl.Count; $i++) {
                $code = $ergebnis.GetUpdateResult($i).ResultCode
                # 2 = erfolgreich, 3 = mit Fehlern, 4 = fehlgeschlagen, 5 = abgebrochen
                if ($code -eq 2) { Zeile "[OK]      Installiert: $($auswahl.Item($i).Title)" }
                elseif ($code -eq 3) { Zeile "[ACHTUNG] Mit Fehlern installiert: $($auswahl.Item($i).Title)" }
                else { Zeile "[PROBLEM] Nicht installiert (Code $code): $($auswahl.Item($i).Title)" }
            }
            Zeile ''
            Zeile '[HINWEIS] Bitte den PC neu starten, damit die neuen Treiber arbeiten.'
        }
    }
    catch { Zeile "[PROBLEM] Die Installation ist fehlgeschlagen: $($_.Exception.Message)" }
    $zeilen | Set-Content -LiteralPath (Join-Path $Ordner 'installation.txt') -Encoding UTF8
    return
}

Zeile '=== TREIBER-PRÜFUNG ==='
Zeile ''
Zeile 'GERÄTE MIT PROBLEM'
try {
    $geraete = @(Get-CimInstance -ClassName Win32_PnPEntity -ErrorAction Stop | Where-Object { $_.ConfigManagerErrorCode -ne 0 -and $null -ne $_.ConfigManagerErrorCode })
    if ($geraete.Count -eq 0) { Zeile '[OK]      Alle Geräte haben einen funktionierenden Treiber.' }
    foreach ($g in $geraete) {
        if ($g.ConfigManagerErrorCode -eq 28) { Zeile "[PROBLEM] $($g.Name): kein Treiber installiert." }
        else { Zeile "[ACHTUNG] $($g.Name): Problem mit dem Gerät (Code $($g.ConfigManagerErrorCode))." }
    }
}
catch { Zeile '[HINWEIS] Die Geräte konnten nicht gelesen werden.' }

Zeile ''
Zeile 'NEUE TREIBER ÜBER WINDOWS UPDATE'
# Ein Ordner kann von einer früheren Prüfung stammen: alte Listen weg.
Remove-Item -LiteralPath (Join-Path $Ordner 'treiber_ids.txt'), (Join-Path $Ordner 'treiber_neu.txt') -ErrorAction SilentlyContinue
try {
    $sitzung = New-Object -ComObject Microsoft.Update.Session
    $neu = @($sitzung.CreateUpdateSearcher().Search($kriterien).Updates)
    if ($neu.Count -eq 0) { Zeile '[OK]      Windows Update bietet keine neuen Treiber an.' }
    else {
        foreach ($u in $neu) { Zeile "[HINWEIS] Neu: $($u.Title)" }
        Zeile ''
        Zeile '[HINWEIS] Mit "Treiber installieren" werden sie geladen und installiert.'
        $neu | ForEach-Object { $_.Identity.UpdateID } | Set-Content -LiteralPath (Join-Path $Ordner 'treiber_ids.txt') -Encoding UTF8
        $neu | ForEach-Object { $_.Title } | Set-Content -LiteralPath (Join-Path $Ordner 'treiber_neu.txt') -Encoding UTF8
    }
}
catch { Zeile '[HINWEIS] Windows Update konnte nicht gefragt werden (keine Verbindung?).' }

$zeilen | Set-Content -LiteralPath (Join-Path $Ordner 'treiber.txt') -Encoding UTF8
