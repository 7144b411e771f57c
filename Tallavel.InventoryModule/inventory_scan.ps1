<#
    Inventory scanner for Windows (inventory_scan.py is the one for other systems).

    The inventory module runs it as
        powershell.exe -NoProfile -ExecutionPolicy Bypass -File inventory_scan.ps1 -Categories hardware,operating_system,network_users,software
    and reads the one JSON object it prints. Keys and fields are spelled as the module's snapshot
    model reads them. Unknown categories are ignored; an error ends the script with exit code 1.
#>
param([string]$Categories = 'hardware,operating_system,network_users,software')

$ErrorActionPreference = 'Stop'
# UTF-8 output, as the module reads it (where the process has no console, the default stays).
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false } catch { }

# The named fields of a management object that have a value; dates as sortable strings.
function ConvertTo-Entry($source, [string[]]$fields) {
    $entry = [ordered]@{}
    foreach ($field in $fields) {
        $value = $source.$field
        if ($value -is [datetime]) { $value = $value.ToString('s') }
        if ($null -ne $value) { $entry[$field] = $value }
    }
    $entry
}

function Get-Hardware($data) {
    $system = Get-CimInstance Win32_ComputerSystem
    $data.ComputerSystem = ConvertTo-Entry $system 'Description', 'Domain', 'DomainRole', 'Manufacturer', 'Model', 'Name',
        'NumberOfProcessors', 'PrimaryOwnerName', 'TotalPhysicalMemory', 'UserName'
    $data.ComputerSystem.DNSHostname = $system.DNSHostName
    $data.Bios = ConvertTo-Entry (Get-CimInstance Win32_BIOS) 'Name', 'Version', 'InstallDate', 'ReleaseDate',
        'SMBIOSBIOSVersion', 'SerialNumber'
    $data.Cpu = ConvertTo-Entry (Get-CimInstance Win32_Processor | Select-Object -First 1) 'AddressWidth', 'Architecture',
        'Caption', 'CpuStatus', 'CurrentClockSpeed', 'DataWidth', 'Description', 'DeviceID', 'Manufacturer', 'Name',
        'NumberOfCores', 'NumberOfLogicalProcessors', 'Revision', 'Status', 'Version'
    $data.ComputerSystemProduct = ConvertTo-Entry (Get-CimInstance Win32_ComputerSystemProduct) 'UUID', 'IdentifyingNumber', 'Version'
    $enclosure = Get-CimInstance Win32_SystemEnclosure | Select-Object -First 1
    $data.SystemEnclosure = ConvertTo-Entry $enclosure 'SerialNumber', 'SMBIOSAssetTag'
    $chassis = @($enclosure.ChassisTypes)[0]
    if ($chassis -gt 2) {
        $data.DeviceType = if (8, 9, 10, 14, 31, 32 -contains $chassis) { 'Laptop' } elseif (17, 23, 28 -contains $chassis) { 'Server' } else { 'Desktop' }
    }
    $data.Minidumps = @{ Count = @(Get-ChildItem "$env:SystemRoot\Minidump" -Filter *.dmp -ErrorAction SilentlyContinue).Count }

    $slots = (Get-CimInstance Win32_PhysicalMemoryArray | Measure-Object MemoryDevices -Sum).Sum
    $data.PhysicalMemory = @(Get-CimInstance Win32_PhysicalMemory | ForEach-Object {
        $entry = ConvertTo-Entry $_ 'DeviceLocator', 'Name', 'Status', 'MemoryType', 'Speed', 'Capacity'
        $entry.UniqueIdentifier = $_.Tag
        $entry.MemoryDevices = $slots
        $entry
    })

    $connectionNames = @{}
    Get-CimInstance Win32_NetworkAdapter | ForEach-Object { $connectionNames[[string]$_.DeviceID] = $_.NetConnectionID }
    $data.NetworkAdapterConfiguration = @(Get-CimInstance Win32_NetworkAdapterConfiguration | Where-Object { $_.MACAddress } | ForEach-Object {
        $entry = ConvertTo-Entry $_ 'DHCPEnabled', 'DHCPServer', 'Description', 'DNSDomain', 'DNSServerSearchOrder', 'Index',
            'IPAddress', 'IPEnabled', 'IPSubnet', 'MACAddress', 'ServiceName'
        if ($_.DefaultIPGateway) { $entry.DefaultIPGateway = @($_.DefaultIPGateway)[0] }
        $entry.NetConnectionID = $connectionNames[[string]$_.Index]
        $entry
    })

    $partitions = @(Get-CimInstance Win32_DiskPartition)
    $data.DiskDrive = @(Get-CimInstance Win32_DiskDrive | ForEach-Object {
        $entry = ConvertTo-Entry $_ 'DeviceID', 'FirmwareRevision', 'Index', 'InterfaceType', 'Manufacturer', 'Model', 'Name',
            'Size', 'SerialNumber', 'Status', 'PNPDeviceID'
        $index = $_.Index
        $used = ($partitions | Where-Object { $_.DiskIndex -eq $index } | Measure-Object Size -Sum).Sum
        $entry.UnpartitionedSpace = [uint64][math]::Max([double]$_.Size - [double]$used, 0)
        $entry
    })
    $data.LogicalDisk = @(Get-CimInstance Win32_LogicalDisk -Filter 'DriveType = 3' | ForEach-Object {
        $entry = ConvertTo-Entry $_ 'Description', 'DriveType', 'FileSystem', 'FreeSpace', 'Name', 'Size'
        $partition = Get-CimAssociatedInstance -InputObject $_ -ResultClassName Win32_DiskPartition | Select-Object -First 1
        if ($partition) {
            $entry.DiskIndex = $partition.DiskIndex
            $entry.StartingOffset = $partition.StartingOffset
            $entry.BootPartition = $partition.BootPartition
        }
        $entry
    })

    $data.VideoController = @(Get-CimInstance Win32_VideoController | ForEach-Object {
        $entry = ConvertTo-Entry $_ 'DriverDate', 'DriverVersion', 'InstalledDisplayDrivers', 'Name', 'VideoProcessor'
        $entry.DeviceId = $_.DeviceID
        $entry
    })
}

function Get-OperatingSystem($data) {
    $data.OperatingSystem = ConvertTo-Entry (Get-CimInstance Win32_OperatingSystem) 'Caption', 'Description', 'InstallDate',
        'LastBootUpTime', 'Name', 'NumberOfLicensedUsers', 'RegisteredUser', 'SerialNumber', 'ServicePackMajorVersion',
        'ServicePackMinorVersion', 'Version'
}

function Get-NetworkUsers($data) {
    $data.NetworkLoginProfile = @(Get-CimInstance Win32_NetworkLoginProfile | ForEach-Object {
        ConvertTo-Entry $_ 'Name', 'NumberOfLogons', 'FullName', 'UserType', 'LastLogon', 'HomeDirectory'
    })
}

function Get-Software($data) {
    $uninstallKeys = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
        'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
    $data.Software = @(Get-ItemProperty $uninstallKeys -ErrorAction SilentlyContinue | Where-Object { $_.DisplayName } | ForEach-Object {
        $entry = ConvertTo-Entry $_ 'DisplayName', 'DisplayVersion', 'InstallDate', 'InstallLocation', 'PSChildName',
            'Publisher', 'UninstallString'
        $entry.MajorVersion = $_.VersionMajor
        $entry.MinorVersion = $_.VersionMinor
        $entry.Source = $_.InstallSource
        $entry
    })
}

$scans = @{
    hardware         = 'Get-Hardware'
    operating_system = 'Get-OperatingSystem'
    network_users    = 'Get-NetworkUsers'
    software         = 'Get-Software'
}
$data = [ordered]@{}
foreach ($category in $Categories.Split(',')) {
    $scan = $scans[$category.Trim()]
    if ($scan) { & $scan $data }
}
$data | ConvertTo-Json -Depth 5 -Compress
