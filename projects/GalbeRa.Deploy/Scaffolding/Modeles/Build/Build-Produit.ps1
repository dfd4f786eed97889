# Construction signée de __NOM__ : version augmentée, application publiée, MSI construit, signé et vérifié.
#   pwsh -File Build-__PRODUIT__.ps1 -Changement Aucun|Correctif|Mineure|Majeure -Signature Azure|YubiKey
param(
    [ValidateSet('Aucun', 'Correctif', 'Mineure', 'Majeure')] [string] $Changement = 'Correctif',
    [ValidateSet('Azure', 'YubiKey')] [string] $Signature = 'Azure'
)
$ErrorActionPreference = 'Stop'
$racine = Split-Path -Parent $PSScriptRoot
$installateur = Join-Path $racine 'Installer'
$wixproj = Join-Path $installateur '__PRODUIT__.Installer.wixproj'
$projet = Join-Path $racine '__PROJET_APP__'

# Version : X.Y.Z du .wixproj, augmentée selon le changement.
$texte = Get-Content -Raw $wixproj
$version = [version]([regex]::Match($texte, '<ProductVersion>(.+?)</ProductVersion>').Groups[1].Value)
$version = switch ($Changement) {
    'Majeure' { [version]::new($version.Major + 1, 0, 0) }
    'Mineure' { [version]::new($version.Major, $version.Minor + 1, 0) }
    'Correctif' { [version]::new($version.Major, $version.Minor, $version.Build + 1) }
    default { $version }
}
Set-Content -NoNewline $wixproj ($texte -replace '<ProductVersion>.+?</ProductVersion>', "<ProductVersion>$version</ProductVersion>")

# Application publiée dans Installer\publish, programme signé.
$publication = Join-Path $installateur 'publish'
Remove-Item -Recurse -Force $publication -ErrorAction SilentlyContinue
dotnet publish $projet -c Release -r win-x64 --self-contained false -o $publication -p:Version=$version
if ($LASTEXITCODE) { throw 'dotnet publish a échoué.' }
deploy signer --signature $Signature (Join-Path $publication '__EXE__.exe')
if ($LASTEXITCODE) { throw 'Signature du programme en échec.' }

# MSI construit, signé, vérifié.
dotnet build $wixproj -c Release
if ($LASTEXITCODE) { throw 'Construction du MSI en échec.' }
$msi = Get-ChildItem -Recurse (Join-Path $installateur 'bin\Release') -Filter "__PRODUIT__-$version.msi" | Select-Object -First 1
deploy signer --signature $Signature --description '__NOM__' $msi.FullName
if ($LASTEXITCODE) { throw 'Signature du MSI en échec.' }
deploy verifier $msi.FullName
if ($LASTEXITCODE) { throw 'Vérification du MSI en échec.' }
Write-Host "Prêt à publier : $($msi.FullName)"
