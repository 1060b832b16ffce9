# The nine read-only checks that Program.RunChecks runs in Windows PowerShell 5.1. Writes one JSON
# object {Checks, Indicators, Threats} to standard output and exits 0. Nothing is changed, started
# or stopped. Each check runs in its own try, so one failure marks only that check incomplete.
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'
$InformationPreference = 'SilentlyContinue'

# Known remote-support and remote-control tools, matched case-insensitively as parts of names,
# display names, paths and commands.
$KnownTools = @(
    'TeamViewer', 'AnyDesk', 'Splashtop', 'ScreenConnect', 'ConnectWise Control', 'LogMeIn',
    'GoToAssist', 'GoToMyPC', 'GoTo Resolve', 'GoTo Opener', 'RustDesk', 'UltraViewer',
    'Chrome Remote Desktop', 'remoting_host', 'TightVNC', 'UltraVNC', 'RealVNC', 'TigerVNC',
    'VNC Server', 'vncserver', 'winvnc', 'tvnserver', 'Ammyy', 'Supremo', 'Zoho Assist',
    'ZohoAssist', 'BeyondTrust', 'Bomgar', 'Radmin', 'DameWare', 'NoMachine', 'Remote Utilities',
    'rutserv', 'MeshAgent', 'HopToDesk', 'Iperius Remote', 'DWAgent', 'AeroAdmin', 'RemotePC'
)
# Properties that Get-ItemProperty adds to every key; they are not registry values.
$ProviderProperties = 'PSPath', 'PSParentPath', 'PSChildName', 'PSDrive', 'PSProvider'
$Checks = New-Object System.Collections.ArrayList
$Indicators = New-Object System.Collections.ArrayList
$Threats = New-Object System.Collections.ArrayList

function Test-KnownTool([object[]]$Text)
{
    foreach ($value in $Text)
    {
        if ($null -eq $value) { continue }
        foreach ($tool in $KnownTools)
        {
            if (([string]$value).IndexOf($tool, [StringComparison]::OrdinalIgnoreCase) -ge 0) { return $true }
        }
    }
    return $false
}

function Add-Indicator([string]$Check, [string]$ProgramName, [string]$Evidence, [string]$ProgramState)
{
    $row = [ordered]@{ Check = $Check; ProgramName = $ProgramName; Evidence = $Evidence }
    if ($ProgramState) { $row.ProgramState = $ProgramState }
    [void]$Indicators.Add([pscustomobject]$row)
}

function Invoke-Check([string]$Name, [scriptblock]$Body)
{
    $completed = $true
    try { & $Body | Out-Null } catch { $completed = $false }
    [void]$Checks.Add([pscustomobject]@{ Name = $Name; Completed = $completed })
}

# A key that does not exist holds no entries; any other failure, such as denied access, stops the
# check.
function Get-RegistryValues([string]$Path)
{
    try { Get-ItemProperty -Path $Path -ErrorAction Stop }
    catch [System.Management.Automation.ItemNotFoundException] { }
}

Invoke-Check 'Installed software (machine and current user)' {
    foreach ($key in 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\',
                     'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\',
                     'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\')
    {
        foreach ($entry in Get-RegistryValues ($key + '*'))
        {
            if ($entry.DisplayName -and (Test-KnownTool $entry.DisplayName, $entry.InstallLocation))
            {
                Add-Indicator 'Installed software' $entry.DisplayName ($entry.DisplayName + ' | ' + $entry.InstallLocation + ' | ' + $key + $entry.PSChildName)
            }
        }
    }
}

Invoke-Check 'Running processes' {
    foreach ($process in Get-Process)
    {
        if (Test-KnownTool $process.ProcessName, $process.Path)
        {
            Add-Indicator 'Running processes' $process.ProcessName ('PID ' + $process.Id + ' | ' + $process.Path)
        }
    }
}

Invoke-Check 'Background services' {
    foreach ($service in Get-CimInstance -ClassName Win32_Service -ErrorAction Stop)
    {
        if (Test-KnownTool $service.Name, $service.DisplayName, $service.PathName)
        {
            $name = if ($service.DisplayName) { $service.DisplayName } else { $service.Name }
            $state = if ($service.State -eq 'Running') { 'Service running' } else { 'Service configured' }
            Add-Indicator 'Background services' $name ($service.Name + ' | ' + $service.State + ' | ' + $service.PathName) $state
        }
    }
}

Invoke-Check 'Registry startup entries' {
    foreach ($key in 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run',
                     'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce',
                     'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run',
                     'HKCU:\Software\Microsoft\Windows\CurrentVersion\RunOnce')
    {
        foreach ($values in Get-RegistryValues $key)
        {
            foreach ($value in $values.PSObject.Properties)
            {
                if ($ProviderProperties -notcontains $value.Name -and (Test-KnownTool $value.Name, $value.Value))
                {
                    Add-Indicator 'Registry startup entries' $value.Name ($key + ' | ' + $value.Name + ' | ' + $value.Value)
                }
            }
        }
    }
}

Invoke-Check 'Startup folders' {
    foreach ($root in $env:APPDATA, $env:ProgramData)
    {
        $folder = [IO.Path]::Combine($root, 'Microsoft', 'Windows', 'Start Menu', 'Programs', 'Startup')
        foreach ($file in Get-ChildItem -LiteralPath $folder -File -Force -ErrorAction Stop)
        {
            if (Test-KnownTool $file.Name) { Add-Indicator 'Startup folders' $file.BaseName $file.FullName }
        }
    }
}

Invoke-Check 'Scheduled tasks' {
    foreach ($task in Get-ScheduledTask -ErrorAction Stop)
    {
        $commands = @($task.Actions | ForEach-Object { ([string]$_.Execute + ' ' + $_.Arguments).Trim() })
        if (Test-KnownTool (@($task.TaskName, $task.TaskPath) + $commands))
        {
            Add-Indicator 'Scheduled tasks' $task.TaskName ($task.TaskPath + $task.TaskName + ' | ' + ($commands -join ' ; '))
        }
    }
}

Invoke-Check 'Windows Remote Desktop settings' {
    $key = 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server'
    if ((Get-ItemProperty -Path $key -ErrorAction Stop).fDenyTSConnections -eq 0)
    {
        Add-Indicator 'Windows Remote Desktop settings' 'Windows Remote Desktop' ($key + ' | fDenyTSConnections = 0')
    }
}

# S-1-5-32-555 is the built-in Remote Desktop Users group, whatever the system's language.
Invoke-Check 'Windows Remote Desktop account membership' {
    foreach ($member in Get-LocalGroupMember -SID 'S-1-5-32-555' -ErrorAction Stop)
    {
        Add-Indicator 'Windows Remote Desktop account membership' 'Remote Desktop Users' ('S-1-5-32-555 | ' + $member.Name)
    }
}

Invoke-Check 'Microsoft Defender threats' {
    foreach ($threat in Get-MpThreat -ErrorAction Stop)
    {
        [void]$Threats.Add([pscustomobject]@{ Name = [string]$threat.ThreatName; Severity = [int]$threat.SeverityID; Active = [bool]$threat.IsActive })
    }
}

[pscustomobject]@{ Checks = $Checks; Indicators = $Indicators; Threats = $Threats } | ConvertTo-Json -Depth 4 -Compress
exit 0
