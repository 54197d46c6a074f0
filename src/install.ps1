# Installs Smart Ticker again from this folder: runs the setup beside this script silently (/S),
# which restores the shortcuts and the Apps entry and keeps the profile. Arguments given to this
# script (for example /TESTROOT=) are passed on, each quoted so paths with spaces survive.
$setup = Join-Path $PSScriptRoot 'Smart Ticker Setup.exe'
$p = Start-Process -FilePath $setup -ArgumentList (@('/S') + ($args | ForEach-Object { "`"$_`"" })) -Wait -PassThru
exit $p.ExitCode
