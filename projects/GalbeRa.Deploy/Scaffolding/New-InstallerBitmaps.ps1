# Images de l'installateur WiX à partir de l'icône de l'application : banner.bmp (493 x 58, en haut des écrans)
# et dialog.bmp (493 x 312, accueil et fin). Windows (System.Drawing).
#   pwsh -File New-InstallerBitmaps.ps1 -Icone <application.ico> -Nom '<nom affiché>' -Dossier <Installer\Assets>
param(
    [Parameter(Mandatory)] [string] $Icone,
    [Parameter(Mandatory)] [string] $Nom,
    [Parameter(Mandatory)] [string] $Dossier
)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Drawing

function New-Image([int] $largeur, [int] $hauteur, [int] $cote, [int] $x, [int] $y, [float] $taille, [string] $fichier) {
    $image = [System.Drawing.Bitmap]::new($largeur, $hauteur)
    $dessin = [System.Drawing.Graphics]::FromImage($image)
    $dessin.Clear([System.Drawing.Color]::White)
    $dessin.InterpolationMode = [System.Drawing.Drawing2D.InterpolationMode]::HighQualityBicubic
    $icone = [System.Drawing.Icon]::new($Icone, $cote, $cote)
    $dessin.DrawImage($icone.ToBitmap(), $x, $y, $cote, $cote)
    $police = [System.Drawing.Font]::new('Segoe UI', $taille)
    if ($hauteur -gt 100) {
        $dessin.DrawString($Nom, $police, [System.Drawing.Brushes]::Black, [System.Drawing.RectangleF]::new(20, 200, 140, 100))
    }
    $image.Save((Join-Path $Dossier $fichier), [System.Drawing.Imaging.ImageFormat]::Bmp)
    $dessin.Dispose(); $image.Dispose(); $icone.Dispose(); $police.Dispose()
}

New-Item -ItemType Directory -Force $Dossier | Out-Null
New-Image 493 58 48 437 5 10 'banner.bmp'
New-Image 493 312 128 26 40 12 'dialog.bmp'
Write-Host "Images créées dans $Dossier"
