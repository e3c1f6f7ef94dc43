<#
 Installs the RenvaTro autoload bundle for all users. The desktop runs this script elevated
 (RunPluginInstallerAsync) with the packaged bundle folder and a temp result path, then reads
 {"success": bool, "message": string} from that file together with the exit code. The bundle is
 copied beside the destination first and swapped in only while AutoCAD is still closed; the two
 AutoCAD messages below are the prefixes the desktop treats as "install later".
#>
param(
    [Parameter(Mandatory = $true)][string]$BundleSource,
    [Parameter(Mandatory = $true)][string]$ResultFile
)

$ErrorActionPreference = 'Stop'

function Write-Result([bool]$Success, [string]$Message) {
    $json = @{ success = $Success; message = $Message } | ConvertTo-Json -Compress
    [System.IO.File]::WriteAllText($ResultFile, $json)
}

function Test-AutoCadRunning {
    return @(Get-Process -Name 'acad' -ErrorAction SilentlyContinue).Count -gt 0
}

try {
    if (Test-AutoCadRunning) {
        Write-Result $false 'Close AutoCAD before installing.'
        exit 1
    }
    if (-not (Test-Path -LiteralPath (Join-Path $BundleSource 'PackageContents.xml'))) {
        throw "The bundle at $BundleSource has no PackageContents.xml."
    }

    $plugins = Join-Path $env:ProgramFiles 'Autodesk\ApplicationPlugins'
    $destination = Join-Path $plugins 'RenvaTro.bundle'
    $staging = Join-Path $plugins 'RenvaTro.bundle.installing'
    New-Item -ItemType Directory -Force -Path $plugins | Out-Null
    if (Test-Path -LiteralPath $staging) { Remove-Item -LiteralPath $staging -Recurse -Force }
    Copy-Item -LiteralPath $BundleSource -Destination $staging -Recurse -Force

    if (Test-AutoCadRunning) {
        Remove-Item -LiteralPath $staging -Recurse -Force
        Write-Result $false 'AutoCAD started during installation. Close it and the update will be retried.'
        exit 1
    }
    if (Test-Path -LiteralPath $destination) { Remove-Item -LiteralPath $destination -Recurse -Force }
    Move-Item -LiteralPath $staging -Destination $destination

    Write-Result $true "RenvaTro plug-in installed to $destination."
    exit 0
}
catch {
    Write-Result $false $_.Exception.Message
    exit 1
}
