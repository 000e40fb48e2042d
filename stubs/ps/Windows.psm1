# Stellvertreter für die Windows-Befehle, die die Skripte von PC-Diagnose benutzen, außerhalb von
# Windows: Get-CimInstance, Get-WinEvent, Checkpoint-Computer und die COM-Objekte von Windows
# Update (Microsoft.Update.Session, Microsoft.Update.UpdateColl). Sie lesen den Stellvertreter-PC im
# Ordner $env:STANDIN_PC (<Klasse>.csv, ereignisse.csv, updates.csv); ohne ihn ist der PC leer.

function Datei([string]$Name) {
    if ($env:STANDIN_PC) { Join-Path $env:STANDIN_PC $Name }
}

# Eine ';'-Tabelle mit Kopfzeile; ohne Datei keine Zeilen.
function Tabelle([string]$Name) {
    $pfad = Datei $Name
    if ($pfad -and (Test-Path -LiteralPath $pfad)) { Get-Content -LiteralPath $pfad -Encoding UTF8 | Where-Object { $_.Trim() } | ConvertFrom-Csv -Delimiter ';' }
}

# Werte wie WMI sie liefert: ganze Zahlen als Zahl, CIM-Datum als DateTime, leer als null.
function Wert([string]$Text) {
    if ($Text -eq '') { return $null }
    if ($Text -match '^-?\d{1,18}$') { return [long]$Text }
    if ($Text -match '^(\d{14})\.(\d{6})([+-])(\d{3})$') {
        $zeit = [datetime]::ParseExact($Matches[1], 'yyyyMMddHHmmss', [cultureinfo]::InvariantCulture)
        $abstand = [int]$Matches[4] * $(if ($Matches[3] -eq '-') { -1 } else { 1 })
        return [datetime]::SpecifyKind($zeit.AddMinutes(-$abstand), 'Utc').ToLocalTime()
    }
    $Text
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$ClassName, [string]$Namespace = 'root/cimv2')
    foreach ($zeile in Tabelle "$ClassName.csv") {
        $objekt = [ordered]@{}
        foreach ($p in $zeile.PSObject.Properties) { $objekt[$p.Name] = Wert $p.Value }
        [pscustomobject]$objekt
    }
}

function Get-WinEvent {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][hashtable]$FilterHashtable)
    $f = $FilterHashtable
    $treffer = foreach ($e in Tabelle 'ereignisse.csv') {
        $zeit = [datetime]::ParseExact($e.TimeCreated, 'yyyy-MM-dd HH:mm:ss', [cultureinfo]::InvariantCulture)
        if ($f.LogName -and @($f.LogName) -notcontains $e.LogName) { continue }
        if ($f.ProviderName -and @($f.ProviderName) -notcontains $e.ProviderName) { continue }
        if ($f.Id -and @($f.Id) -notcontains [int]$e.Id) { continue }
        if ($f.Level -and @($f.Level) -notcontains [int]$e.Level) { continue }
        if ($f.StartTime -and $zeit -lt $f.StartTime) { continue }
        [pscustomobject]@{
            LogName      = $e.LogName
            ProviderName = $e.ProviderName
            Id           = [int]$e.Id
            Level        = [int]$e.Level
            TimeCreated  = $zeit
            Properties   = @(if ($e.Properties) { $e.Properties -split '\|' | ForEach-Object { [pscustomobject]@{ Value = $_ } } })
            Message      = $e.Message
        }
    }
    if (-not $treffer) {
        # wie unter Windows: ohne Treffer ein Fehler
        Write-Error -Message 'No events were found that match the specified selection criteria.' -ErrorId 'NoMatchingEventsFound' -Category ObjectNotFound
        return
    }
    $treffer | Sort-Object TimeCreated -Descending
}

function Checkpoint-Computer {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Description, [string]$RestorePointType = 'APPLICATION_INSTALL')
    $pfad = Datei 'wiederherstellungspunkte.txt'
    if (-not $pfad) { throw 'Kein Stellvertreter-PC (STANDIN_PC) für den Wiederherstellungspunkt.' }
    Add-Content -LiteralPath $pfad -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ";$RestorePointType;$Description") -Encoding UTF8
}

# --- Windows Update über updates.csv (UpdateID;Title;Type;IsInstalled) ---

function Update-Liste { @(Tabelle 'updates.csv') }

function Neue-Sammlung { , [System.Collections.ArrayList]::new() }

function Neues-Update($zeile) {
    $u = [pscustomobject]@{
        Title        = $zeile.Title
        Identity     = [pscustomobject]@{ UpdateID = $zeile.UpdateID }
        Type         = $(if ($zeile.Type -eq 'Driver') { 2 } else { 1 })
        IsInstalled  = $zeile.IsInstalled -eq '1'
        EulaAccepted = $true
    }
    $u | Add-Member ScriptMethod AcceptEula { $this.EulaAccepted = $true }
    $u
}

# Kriterien wie "IsInstalled=0 and Type='Driver'"
function Suchen([string]$Kriterien) {
    $treffer = Neue-Sammlung
    foreach ($zeile in Update-Liste) {
        $passt = $true
        foreach ($teil in $Kriterien -split '\s+and\s+') {
            if ($teil -match "^\s*(\w+)\s*=\s*'?([^']*)'?\s*$" -and $zeile.($Matches[1]) -ne $Matches[2]) { $passt = $false }
        }
        if ($passt) { [void]$treffer.Add((Neues-Update $zeile)) }
    }
    [pscustomobject]@{ ResultCode = 2; Updates = $treffer }
}

# Markiert die Updates in updates.csv als installiert.
function Installieren($Updates) {
    $ids = @($Updates | ForEach-Object { $_.Identity.UpdateID })
    $liste = Update-Liste
    foreach ($zeile in $liste) { if ($ids -contains $zeile.UpdateID) { $zeile.IsInstalled = '1' } }
    $liste | ConvertTo-Csv -Delimiter ';' -NoTypeInformation | ForEach-Object { $_ -replace '"', '' } | Set-Content -LiteralPath (Datei 'updates.csv') -Encoding UTF8
    foreach ($u in $Updates) { $u.IsInstalled = $true }
}

function Neue-Sitzung {
    $sitzung = [pscustomobject]@{}
    $sitzung | Add-Member ScriptMethod CreateUpdateSearcher {
        $s = [pscustomobject]@{}
        $s | Add-Member ScriptMethod Search { param($Kriterien) Suchen $Kriterien }
        $s
    }
    $sitzung | Add-Member ScriptMethod CreateUpdateDownloader {
        $d = [pscustomobject]@{ Updates = $null }
        $d | Add-Member ScriptMethod Download { [pscustomobject]@{ ResultCode = 2 } }
        $d
    }
    $sitzung | Add-Member ScriptMethod CreateUpdateInstaller {
        $i = [pscustomobject]@{ Updates = $null }
        $i | Add-Member ScriptMethod Install {
            Installieren $this.Updates
            $r = [pscustomobject]@{ ResultCode = 2 }
            $r | Add-Member ScriptMethod GetUpdateResult { param($Index) [pscustomobject]@{ ResultCode = 2 } }
            $r
        }
        $i
    }
    $sitzung
}

function New-Object {
    [CmdletBinding(DefaultParameterSetName = 'Net')]
    param(
        [Parameter(ParameterSetName = 'Net', Mandatory = $true, Position = 0)][string]$TypeName,
        [Parameter(ParameterSetName = 'Net', Position = 1)][object[]]$ArgumentList,
        [Parameter(ParameterSetName = 'Com', Mandatory = $true)][string]$ComObject,
        [hashtable]$Property)
    if ($PSCmdlet.ParameterSetName -eq 'Com') {
        switch ($ComObject) {
            'Microsoft.Update.Session' { return Neue-Sitzung }
            'Microsoft.Update.UpdateColl' { return , (Neue-Sammlung) }
            default { throw "COM-Objekt $ComObject gibt es hier nicht." }
        }
    }
    Microsoft.PowerShell.Utility\New-Object @PSBoundParameters
}

Export-ModuleMember -Function Get-CimInstance, Get-WinEvent, Checkpoint-Computer, New-Object
