# Abstürze im Detail, Teil 2: liest ereignisse_absturz.csv, die diagnose.ps1 im Ordner -Ordner
# hinterlassen hat, und schreibt das Fazit nach fazit.txt: wie oft was vorkam und die
# wahrscheinliche Ursache. Stoppcode 0x124 oder WHEA: Hardware; 0x116/0x117 oder Display 4101:
# Grafiktreiber; 0x1A/0x50: Arbeitsspeicher; Kernel-Power 41 ohne Stoppcode: Strom weg oder hart
# ausgeschaltet. [OK], wenn nichts gefunden wurde.
param([Parameter(Mandatory = $true)][string]$Ordner)

$zeilen = New-Object System.Collections.Generic.List[string]
function Zeile([string]$Text) { $zeilen.Add($Text) }

Zeile '=== FAZIT: ABSTÜRZE DER LETZTEN 30 TAGE ==='
$csv = Join-Path $Ordner 'ereignisse_absturz.csv'
if (-not (Test-Path -LiteralPath $csv)) {
    Zeile '[HINWEIS] Keine Ereignisliste gefunden, das Fazit fehlt. Bitte die Prüfung noch einmal starten.'
}
else {
    $e = @(Import-Csv -LiteralPath $csv -Delimiter ';' -Encoding UTF8)
    $ohneCode = @($e | Where-Object { $_.Id -eq '41' -and -not $_.Stoppcode }).Count
    $bluescreens = @($e | Where-Object { $_.Id -eq '1001' }).Count
    $abschaltungen = @($e | Where-Object { $_.Id -eq '6008' }).Count
    $grafik = @($e | Where-Object { $_.Id -eq '4101' }).Count
    $whea = @($e | Where-Object { $_.Quelle -like '*WHEA-Logger' }).Count
    $codes = @($e | Where-Object { $_.Stoppcode } | ForEach-Object { $_.Stoppcode.ToUpper().Replace('0X', '0x') } | Sort-Object -Unique)

    if ($e.Count -eq 0) { Zeile '[OK]      Keine Abstürze, Bluescreens oder Hardware-Fehler gefunden.' }
    else {
        Zeile "Gefunden: $bluescreens Bluescreen(s), $ohneCode Neustart(s) ohne Stoppcode, $abschaltungen unerwartete Abschaltung(en), $grafik Grafiktreiber-Neustart(s), $whea Hardware-Fehler (WHEA)."
        if ($codes) { Zeile ('Stoppcodes: ' + ($codes -join ', ')) }
        Zeile ''
        $erkannt = $false
        if ($codes -contains '0x124' -or $whea -gt 0) {
            Zeile '[PROBLEM] Wahrscheinlich ein Hardware-Fehler (Stoppcode 0x124 oder WHEA): Prozessor, Arbeitsspeicher oder Netzteil. Übertakten zurücknehmen, Temperaturen unter "Sensoren & System" ansehen.'
            $erkannt = $true
        }
        if ($codes -contains '0x116' -or $codes -contains '0x117' -or $grafik -gt 0) {
            Zeile '[PROBLEM] Wahrscheinlich der Grafiktreiber (Stoppcode 0x116/0x117 oder Display 4101): Grafiktreiber neu installieren ("Treiber prüfen"), Übertaktung der Grafikkarte zurücknehmen.'
            $erkannt = $true
        }
        if ($codes -contains '0x1A' -or $codes -contains '0x50') {
            Zeile '[PROBLEM] Wahrscheinlich der Arbeitsspeicher (Stoppcode 0x1A/0x50): den Arbeitsspeicher testen (Windows-Speicherdiagnose, mdsched), XMP/EXPO testweise ausschalten.'
            $erkannt = $true
        }
        if ($ohneCode -gt 0) {
            Zeile '[ACHTUNG] Der PC ging ohne Bluescreen aus (Kernel-Power 41 ohne Stoppcode): Strom weg oder hart ausgeschaltet. Netzteil, Stromkabel und Steckdosenleiste prüfen.'
            $erkannt = $true
        }
        if (-not $erkannt) { Zeile '[HINWEIS] Keine eindeutige Ursache. Die Einzelheiten unten zeigen, was Windows gemeldet hat.' }
    }
}
$zeilen | Set-Content -LiteralPath (Join-Path $Ordner 'fazit.txt') -Encoding UTF8
