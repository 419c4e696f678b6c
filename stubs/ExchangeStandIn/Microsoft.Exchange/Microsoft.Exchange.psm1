# A stand-in for the Exchange server reached through PowerShell remoting (New-PSSession -ConfigurationName Microsoft.Exchange,
# Import-PSSession) and the Exchange commands 002_UraniumExchange runs. Linux PowerShell has no WSMan client, so this module is
# imported into the program's runspace (URANIUM_EXCHANGE_STANDIN) and answers the session commands and the Exchange commands.
# The server is the folder in URANIUM_EXCHANGE_DATA: exchange.txt (Fqdn=, AdminDisplayVersion=, User=, Password=),
# roles.txt (role assignments, written here), mailboxes/<smtp>/mailbox.txt (Database=, Type=UserMailbox|SharedMailbox|...)
# with the mailbox's items as files in folders beside it. A .pst is a text file of its own: a header line, then one
# "folder/item|base64 content" line per item. Requests move Queued -> InProgress -> Completed, half the items per statistics read.

$script:Session = $null
$script:Requests = @{}

function Get-StandInSetting([string]$Name) {
    $file = Join-Path $env:URANIUM_EXCHANGE_DATA 'exchange.txt'
    foreach ($line in Get-Content -LiteralPath $file) {
        $i = $line.IndexOf('=')
        if ($i -gt 0 -and $line.Substring(0, $i).Trim() -eq $Name) { return $line.Substring($i + 1).Trim() }
    }
    return ''
}

function Format-StandInSize([long]$Bytes) {
    $units = 'B', 'KB', 'MB', 'GB', 'TB'
    $value = [double]$Bytes; $u = 0
    while ($value -ge 1024 -and $u -lt 4) { $value /= 1024; $u++ }
    $inv = [System.Globalization.CultureInfo]::InvariantCulture
    return $value.ToString('0.###', $inv) + ' ' + $units[$u] + ' (' + $Bytes.ToString('N0', $inv) + ' bytes)'
}

function Assert-StandInSession {
    if ($null -eq $script:Session) { throw 'No session to the Exchange server is open.' }
}

function Get-StandInMailboxFolder([string]$Identity) {
    Assert-StandInSession
    $smtp = $Identity.Trim()
    $folder = Get-ChildItem -LiteralPath (Join-Path $env:URANIUM_EXCHANGE_DATA 'mailboxes') -Directory | Where-Object { $_.Name -eq $smtp } | Select-Object -First 1
    if ($null -eq $folder) { throw "The operation couldn't be performed because object '$smtp' couldn't be found on '$($script:Session.ComputerName)'." }
    return $folder.FullName
}

function Get-StandInItems([string]$Folder) {
    Get-ChildItem -LiteralPath $Folder -File -Recurse | Where-Object { $_.DirectoryName -ne $Folder -or $_.Name -ne 'mailbox.txt' } | Sort-Object FullName
}

function Read-StandInMailbox([string]$Folder) {
    $values = @{}
    foreach ($line in Get-Content -LiteralPath (Join-Path $Folder 'mailbox.txt')) {
        $i = $line.IndexOf('='); if ($i -gt 0) { $values[$line.Substring(0, $i).Trim()] = $line.Substring($i + 1).Trim() }
    }
    [pscustomobject]@{ Identity = (Split-Path $Folder -Leaf); PrimarySmtpAddress = (Split-Path $Folder -Leaf); Database = $values['Database']; RecipientTypeDetails = $values['Type'] }
}

function Assert-StandInRole {
    $user = $script:Session.UserName
    $roles = Join-Path $env:URANIUM_EXCHANGE_DATA 'roles.txt'
    if (-not (Test-Path -LiteralPath $roles) -or -not ((Get-Content -LiteralPath $roles) -contains "Mailbox Import Export|$user")) {
        throw "The user '$user' isn't assigned the role 'Mailbox Import Export'."
    }
}

function ConvertTo-StandInPath([string]$Path) { return $Path.Replace('\', '/') }

function New-PSSession {
    param([string]$ConfigurationName, [string]$ConnectionUri, [pscredential]$Credential, [string]$Authentication)
    $uri = [uri]$ConnectionUri
    if ($ConfigurationName -ne 'Microsoft.Exchange' -or $uri.AbsolutePath -ne '/PowerShell/' -or $uri.Host -ne (Get-StandInSetting 'Fqdn')) {
        throw "Connecting to remote server $($uri.Host) failed with the following error message : The WinRM client cannot process the request."
    }
    if ($null -eq $Credential -or $Credential.UserName -ne (Get-StandInSetting 'User') -or $Credential.GetNetworkCredential().Password -ne (Get-StandInSetting 'Password')) {
        throw "Connecting to remote server $($uri.Host) failed with the following error message : Access is denied."
    }
    [pscustomobject]@{ ComputerName = $uri.Host; ConfigurationName = $ConfigurationName; Authentication = $Authentication; UserName = $Credential.UserName; State = 'Opened' }
}

function Import-PSSession {
    param([Parameter(Mandatory, Position = 0)] $Session)
    if ($Session.State -ne 'Opened') { throw 'The session is not open.' }
    $script:Session = $Session
}

function Remove-PSSession {
    param([Parameter(Position = 0)] $Session)
    if ($null -ne $Session) { $Session.State = 'Closed' }
    $script:Session = $null
}

function Get-ExchangeServer {
    param([string]$Identity)
    Assert-StandInSession
    if ($Identity -ne (Get-StandInSetting 'Fqdn')) { throw "The operation couldn't be performed because object '$Identity' couldn't be found." }
    [pscustomobject]@{ Name = $Identity.Split('.')[0]; Fqdn = $Identity; AdminDisplayVersion = (Get-StandInSetting 'AdminDisplayVersion') }
}

function New-ManagementRoleAssignment {
    param([string]$Role, [string]$User)
    Assert-StandInSession
    $roles = Join-Path $env:URANIUM_EXCHANGE_DATA 'roles.txt'
    if (-not (Test-Path -LiteralPath $roles) -or -not ((Get-Content -LiteralPath $roles) -contains "$Role|$User")) {
        Add-Content -LiteralPath $roles -Value "$Role|$User"
    }
    [pscustomobject]@{ Name = "$Role-$User"; Role = $Role; RoleAssigneeName = $User }
}

function Get-Mailbox {
    param([string]$ResultSize, [string[]]$RecipientTypeDetails, [string]$Server)
    Assert-StandInSession
    if ($Server -and $Server -ne (Get-StandInSetting 'Fqdn')) { throw "The operation couldn't be performed because object '$Server' couldn't be found." }
    foreach ($folder in Get-ChildItem -LiteralPath (Join-Path $env:URANIUM_EXCHANGE_DATA 'mailboxes') -Directory | Sort-Object Name) {
        $mailbox = Read-StandInMailbox $folder.FullName
        if (-not $RecipientTypeDetails -or $RecipientTypeDetails -contains $mailbox.RecipientTypeDetails) { $mailbox }
    }
}

function Get-MailboxStatistics {
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline)] $Identity)
    process {
        $name = if ($Identity.PrimarySmtpAddress) { $Identity.PrimarySmtpAddress } else { [string]$Identity }
        $folder = Get-StandInMailboxFolder $name
        $items = @(Get-StandInItems $folder)
        $bytes = ($items | Measure-Object -Property Length -Sum).Sum
        [pscustomobject]@{ DisplayName = $name; ItemCount = $items.Count; TotalItemSize = [pscustomobject]@{ Value = (Format-StandInSize ([long]$bytes)) } }
    }
}

function New-StandInRequest([string]$Kind, [string]$Name, [string]$Mailbox, [string]$FilePath, [string]$TargetRootFolder) {
    Assert-StandInRole
    $folder = Get-StandInMailboxFolder $Mailbox
    $path = ConvertTo-StandInPath $FilePath
    if ($Kind -eq 'Export') {
        $items = @(Get-StandInItems $folder | ForEach-Object { $_.FullName.Substring($folder.Length + 1) })
        try { Set-Content -LiteralPath $path -Value 'URANIUM-STANDIN-PST 1' -Encoding utf8 -ErrorAction Stop } catch { throw $_ }
    } else {
        $lines = @(Get-Content -LiteralPath $path)
        if ($lines.Count -eq 0 -or $lines[0] -ne 'URANIUM-STANDIN-PST 1') { throw "The file '$FilePath' isn't a valid PST file." }
        $items = @($lines | Select-Object -Skip 1)
    }
    $identity = "$Mailbox\$Name"
    if ($script:Requests.ContainsKey("$Kind|$identity")) { throw "The request '$identity' already exists." }
    $request = [pscustomobject]@{ Kind = $Kind; Identity = $identity; Name = $Name; Mailbox = $Mailbox; Folder = $folder; FilePath = $path
        TargetRootFolder = $TargetRootFolder; Items = $items; Done = 0; Bytes = [long]0; Status = 'Queued'; PercentComplete = 0 }
    $script:Requests["$Kind|$identity"] = $request
    [pscustomobject]@{ Identity = $identity; Name = $Name; Mailbox = $Mailbox; FilePath = $FilePath; Status = 'Queued' }
}

function Get-StandInRequest([string]$Kind, $Identity) {
    Assert-StandInSession
    $id = if ($Identity.Identity) { $Identity.Identity } else { [string]$Identity }
    $request = $script:Requests["$Kind|$id"]
    if ($null -eq $request) { throw "The operation couldn't be performed because object '$id' couldn't be found." }
    return $request
}

# moves a request on by half of its items: copies them into the .pst (export) or into the mailbox (import)
function Step-StandInRequest($Request) {
    if ($Request.Status -in 'Queued', 'InProgress') {
        $Request.Status = 'InProgress'
        $count = [Math]::Max(1, [Math]::Ceiling($Request.Items.Count / 2))
        for ($n = 0; $n -lt $count -and $Request.Done -lt $Request.Items.Count; $n++) {
            $item = $Request.Items[$Request.Done]
            if ($Request.Kind -eq 'Export') {
                $bytes = [System.IO.File]::ReadAllBytes((Join-Path $Request.Folder $item))
                Add-Content -LiteralPath $Request.FilePath -Value ($item.Replace('\', '/') + '|' + [Convert]::ToBase64String($bytes)) -Encoding utf8
            } else {
                $i = $item.LastIndexOf('|')
                $bytes = [Convert]::FromBase64String($item.Substring($i + 1))
                $target = Join-Path (Join-Path $Request.Folder $Request.TargetRootFolder) $item.Substring(0, $i)
                New-Item -ItemType Directory -Force -Path (Split-Path $target) | Out-Null
                [System.IO.File]::WriteAllBytes($target, $bytes)
            }
            $Request.Bytes += $bytes.Length
            $Request.Done++
        }
        if ($Request.Done -ge $Request.Items.Count) { $Request.Status = 'Completed' }
    }
    $Request.PercentComplete = if ($Request.Items.Count -eq 0) { 100 } else { [int](100 * $Request.Done / $Request.Items.Count) }
    [pscustomobject]@{ Identity = $Request.Identity; Name = $Request.Name; Status = $Request.Status; PercentComplete = $Request.PercentComplete
        BytesTransferred = (Format-StandInSize $Request.Bytes); FilePath = $Request.FilePath }
}

function Set-StandInRequestStatus([string]$Kind, $Identity, [string[]]$From, [string]$To) {
    $request = Get-StandInRequest $Kind $Identity
    if ($request.Status -in $From) { $request.Status = $To }
}

function New-MailboxExportRequest { param([string]$Name, [string]$Mailbox, [string]$FilePath) New-StandInRequest 'Export' $Name $Mailbox $FilePath '' }
function Get-MailboxExportRequest { param([string]$Identity) Get-StandInRequest 'Export' $Identity | ForEach-Object { [pscustomobject]@{ Identity = $_.Identity; Status = $_.Status } } }
function Get-MailboxExportRequestStatistics { param([Parameter(Mandatory, Position = 0, ValueFromPipeline)] $Identity) process { Step-StandInRequest (Get-StandInRequest 'Export' $Identity) } }
function Suspend-MailboxExportRequest { param([string]$Identity, [switch]$Confirm) Set-StandInRequestStatus 'Export' $Identity ('Queued', 'InProgress') 'Suspended' }
function Resume-MailboxExportRequest { param([string]$Identity, [switch]$Confirm) Set-StandInRequestStatus 'Export' $Identity 'Suspended' 'Queued' }
function Remove-MailboxExportRequest { param([string]$Identity, [switch]$Confirm) $script:Requests.Remove('Export|' + (Get-StandInRequest 'Export' $Identity).Identity) }

function New-MailboxImportRequest { param([string]$Name, [string]$Mailbox, [string]$FilePath, [string]$TargetRootFolder) New-StandInRequest 'Import' $Name $Mailbox $FilePath $TargetRootFolder }
function Get-MailboxImportRequest { param([string]$Identity) Get-StandInRequest 'Import' $Identity | ForEach-Object { [pscustomobject]@{ Identity = $_.Identity; Status = $_.Status } } }
function Get-MailboxImportRequestStatistics { param([Parameter(Mandatory, Position = 0, ValueFromPipeline)] $Identity) process { Step-StandInRequest (Get-StandInRequest 'Import' $Identity) } }
function Suspend-MailboxImportRequest { param([string]$Identity, [switch]$Confirm) Set-StandInRequestStatus 'Import' $Identity ('Queued', 'InProgress') 'Suspended' }
function Resume-MailboxImportRequest { param([string]$Identity, [switch]$Confirm) Set-StandInRequestStatus 'Import' $Identity 'Suspended' 'Queued' }
function Remove-MailboxImportRequest { param([string]$Identity, [switch]$Confirm) $script:Requests.Remove('Import|' + (Get-StandInRequest 'Import' $Identity).Identity) }

Export-ModuleMember -Function New-PSSession, Import-PSSession, Remove-PSSession, Get-ExchangeServer, New-ManagementRoleAssignment, Get-Mailbox, Get-MailboxStatistics,
    *-MailboxExportRequest, Get-MailboxExportRequestStatistics, *-MailboxImportRequest, Get-MailboxImportRequestStatistics
