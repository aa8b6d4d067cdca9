# Firewall policy of the complete setup helper, embedded as ScreenBridge.FirewallPolicy and run by
# Windows PowerShell. SCREENBRIDGE_FIREWALL_ROOT is the installation folder. SCREENBRIDGE_FIREWALL_ACTION
# "allow" puts in place the inbound rule that allows Root\ScreenBridge.exe, replacing this policy's
# earlier rule; "status" only reports it. The result is one line on stdout and exit code 0; a
# failure writes its message to stderr and exits 1.
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
$name = 'ScreenBridge-Inbound'
$program = Join-Path $env:SCREENBRIDGE_FIREWALL_ROOT 'ScreenBridge.exe'
if ($env:SCREENBRIDGE_FIREWALL_ACTION -eq 'allow') {
    Remove-NetFirewallRule -Name $name -ErrorAction SilentlyContinue
    New-NetFirewallRule -Name $name -DisplayName 'ScreenBridge' -Direction Inbound -Action Allow -Program $program | Out-Null
}
$rule = Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue
if ($rule -and $rule.Action -eq 'Allow' -and ($rule | Get-NetFirewallApplicationFilter).Program -eq $program) { "Firewall rule present: inbound allowed for $program" }
else { "Firewall rule missing: inbound not allowed for $program" }
exit 0
