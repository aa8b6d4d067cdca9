# Stand-in for Windows Firewall's NetSecurity module, with only the cmdlets and parameters that the
# firewall policy (src/FirewallPolicy.ps1) calls. The rules are kept as JSON in one file:
# $env:NETSECURITY_RULES_FILE, else firewall-rules.json in the local application data folder.
function Get-RulesFile { if ($env:NETSECURITY_RULES_FILE) { $env:NETSECURITY_RULES_FILE } else { Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'firewall-rules.json' } }
function Read-Rules { $file = Get-RulesFile; if (Test-Path $file) { @(Get-Content -Raw $file | ConvertFrom-Json) } else { @() } }
function Save-Rules($rules) { ConvertTo-Json -InputObject @($rules) -Depth 3 | Set-Content (Get-RulesFile) }

function Get-NetFirewallRule {
    [CmdletBinding()] param([string]$Name)
    $rule = Read-Rules | Where-Object Name -eq $Name
    if (-not $rule) { Write-Error "No MSFT_NetFirewallRule objects found with property 'InstanceID' equal to '$Name'." -Category ObjectNotFound; return }
    $rule
}
function Remove-NetFirewallRule {
    [CmdletBinding()] param([string]$Name)
    if (Get-NetFirewallRule -Name $Name) { Save-Rules @(Read-Rules | Where-Object Name -ne $Name) }
}
function New-NetFirewallRule {
    [CmdletBinding()] param([string]$Name, [string]$DisplayName, [string]$Direction, [string]$Action, [string]$Program)
    if (Read-Rules | Where-Object Name -eq $Name) { throw "Cannot create a file when that file already exists." }
    $rule = [pscustomobject]@{ Name = $Name; DisplayName = $DisplayName; Direction = $Direction; Action = $Action; Program = $Program }
    Save-Rules (@(Read-Rules) + $rule); $rule
}
function Get-NetFirewallApplicationFilter {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)] $AssociatedNetFirewallRule)
    process { [pscustomobject]@{ Program = $AssociatedNetFirewallRule.Program } }
}
Export-ModuleMember -Function Get-NetFirewallRule, Remove-NetFirewallRule, New-NetFirewallRule, Get-NetFirewallApplicationFilter
