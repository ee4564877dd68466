# Removes ECHO for this user: the app, its shortcut and its data (schedules, chats, canvases,
# settings and saved API keys); the online account and exported files stay. The desktop window
# starts a temp copy of this script with ECHO_REMOVE_HOST (the service's process id),
# ECHO_REMOVE_PAYLOAD, ECHO_REMOVE_LANG and ECHO_REMOVE_INSTALLATION set.
$ErrorActionPreference = 'SilentlyContinue'
$service = Get-Process -Id $env:ECHO_REMOVE_HOST
if ($service) {
    Stop-Process -InputObject $service -Force
    $service.WaitForExit()
}
Remove-Item -LiteralPath $env:ECHO_REMOVE_PAYLOAD -Recurse -Force
Remove-Item -LiteralPath ([IO.Path]::Combine([Environment]::GetFolderPath('LocalApplicationData'), 'Ixnera', 'ECHO-JP')) -Recurse -Force
Remove-Item -LiteralPath (Join-Path ([Environment]::GetFolderPath('Desktop')) 'ECHO.lnk') -Force
if (Test-Path 'HKCU:\') {
    Remove-Item -LiteralPath "HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\$env:ECHO_REMOVE_INSTALLATION" -Recurse -Force
}
Remove-Item -LiteralPath $PSCommandPath -Force
$done = @{ 'ja' = 'ECHO 日本版を削除しました。'; 'zh-CN' = '已删除 ECHO 日本版。'; 'en' = 'ECHO Japan has been deleted.' }[$env:ECHO_REMOVE_LANG]
try {
    Add-Type -AssemblyName System.Windows.Forms -ErrorAction Stop
    [System.Windows.Forms.MessageBox]::Show($done, 'ECHO') | Out-Null
} catch {
}
