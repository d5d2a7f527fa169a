# Lets the terminals of the shop's local network reach this computer's database server.
# LanConnectionWindow.EnableFirewall runs it elevated once the main computer is enabled.
# Exit codes: 0 done; 42 the network of the interface holding -Address is Public (nothing changed);
# any other code, the setup failed.
param(
    [Parameter(Mandatory = $true)][string]$DatabaseExecutable,
    [Parameter(Mandatory = $true)][ValidateRange(1, 65535)][int]$Port,
    [Parameter(Mandatory = $true)][string]$Address
)
$ErrorActionPreference = 'Stop'

$interface = (Get-NetIPAddress -IPAddress $Address).InterfaceIndex
if ((Get-NetConnectionProfile -InterfaceIndex $interface).NetworkCategory -eq 'Public') { exit 42 }

# One inbound rule for the database server program on its port, from the local subnet only.
$name = 'Bravivia-LAN-Database'
$rule = @{ Program = $DatabaseExecutable; Protocol = 'TCP'; LocalPort = $Port; RemoteAddress = 'LocalSubnet'; Action = 'Allow'; Enabled = 'True' }
if (Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue) { Set-NetFirewallRule -Name $name @rule }
else { New-NetFirewallRule -Name $name -DisplayName 'Bravivia local network database' -Direction Inbound @rule | Out-Null }
exit 0
