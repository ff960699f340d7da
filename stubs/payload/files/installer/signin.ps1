# Stand-in for the Google sign-in, a sign-in service that is not rebuilt here: no sign-in is done.
param([switch]$FromInstaller)

Write-Output "Google sign-in is not done here (stand-in); nothing to do."
exit 0
