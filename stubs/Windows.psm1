# Stand-in for Windows: answers, from a machine description, the Windows-only commands that
# src/Checks.ps1 calls (Get-ItemProperty on HKLM:\ and HKCU:\ paths, Get-CimInstance Win32_Service,
# Get-ScheduledTask, Get-LocalGroupMember, Get-MpThreat), so that the script runs under PowerShell 7
# on a machine that is not Windows. The description is the JSON file named by $env:MACHINE_DESCRIPTION,
# else sample-machine.json beside this module. A section that it leaves out makes its command fail,
# as on a Windows where that part is missing. Processes stay real; APPDATA and ProgramData point at
# the described machine's folders, named relative to the description file.
$descriptionPath = if ($env:MACHINE_DESCRIPTION) { $env:MACHINE_DESCRIPTION } else { Join-Path $PSScriptRoot 'sample-machine.json' }
$Machine = Get-Content -LiteralPath $descriptionPath -Raw -ErrorAction Stop | ConvertFrom-Json
$machineFolder = Split-Path -Parent (Resolve-Path -LiteralPath $descriptionPath).ProviderPath
$env:APPDATA = if ($Machine.AppData) { Join-Path $machineFolder $Machine.AppData }
$env:ProgramData = if ($Machine.ProgramData) { Join-Path $machineFolder $Machine.ProgramData }

# Registry keys are the names under "Registry", such as HKLM:\SOFTWARE\...\Run, each holding its
# values. A trailing \* returns every child key of the path.
function Get-ItemProperty
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Path)
    if ($Path -notmatch '^(HKLM|HKCU):\\') { return Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters }
    if ($null -eq $Machine.Registry) { throw (New-Object System.Security.SecurityException 'Requested registry access is not allowed.') }
    $keys = @($Machine.Registry.PSObject.Properties)
    if ($Path.EndsWith('\*'))
    {
        $parent = $Path.Substring(0, $Path.Length - 1)
        $keys = @($keys | Where-Object { $_.Name.StartsWith($parent, [StringComparison]::OrdinalIgnoreCase) -and $_.Name.Length -gt $parent.Length -and $_.Name.IndexOf('\', $parent.Length) -lt 0 })
    }
    else
    {
        $keys = @($keys | Where-Object { $_.Name -eq $Path })
        if ($keys.Count -eq 0) { throw (New-Object System.Management.Automation.ItemNotFoundException "Cannot find path '$Path' because it does not exist.") }
    }
    foreach ($key in $keys)
    {
        $entry = [ordered]@{}
        foreach ($value in $key.Value.PSObject.Properties) { $entry[$value.Name] = $value.Value }
        $entry.PSChildName = $key.Name.Substring($key.Name.LastIndexOf('\') + 1)
        [pscustomobject]$entry
    }
}

function Get-CimInstance
{
    [CmdletBinding()]
    param([string]$ClassName)
    if ($ClassName -ne 'Win32_Service' -or $null -eq $Machine.Services) { throw "Invalid class '$ClassName'." }
    $Machine.Services
}

function Get-ScheduledTask
{
    [CmdletBinding()]
    param()
    if ($null -eq $Machine.ScheduledTasks) { throw 'The Task Scheduler service is not available.' }
    $Machine.ScheduledTasks
}

# "LocalGroupMembers" maps a group's SID to its members.
function Get-LocalGroupMember
{
    [CmdletBinding()]
    param([string]$SID)
    if ($null -eq $Machine.LocalGroupMembers.$SID) { throw "Group $SID was not found." }
    $Machine.LocalGroupMembers.$SID
}

# Without "DefenderThreats" the machine has no Microsoft Defender.
function Get-MpThreat
{
    [CmdletBinding()]
    param()
    if ($null -eq $Machine.DefenderThreats) { throw 'Microsoft Defender is not available on this machine.' }
    $Machine.DefenderThreats
}
