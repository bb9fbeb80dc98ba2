# Stand-in for the dgmp client's prepare step: the real Days Gone multiplayer client is not part of
# this repository. It builds runtime\ beside this script, a linked copy of the game that the launcher
# starts with the mod: folders are junctions and files hard links (copied only across drives), so the
# game is never copied in full and its own folder is left untouched.
# On failure it writes one line to logs\prepare-error.log and exits with 1.
param([Parameter(Mandatory = $true)][string]$GameRoot)

$ErrorActionPreference = 'Stop'
$runtime = Join-Path $PSScriptRoot 'runtime'
$errorLog = Join-Path $PSScriptRoot 'logs\prepare-error.log'

function Add-Link([string]$source, [string]$target) {
    if (Test-Path -LiteralPath $target) { return }
    if ((Get-Item -LiteralPath $source).PSIsContainer) {
        New-Item -ItemType Junction -Path $target -Target $source | Out-Null
        return
    }
    try {
        New-Item -ItemType HardLink -Path $target -Target $source | Out-Null
    } catch {
        Copy-Item -LiteralPath $source -Destination $target
    }
}

try {
    $game = (Resolve-Path -LiteralPath $GameRoot).Path
    if (-not (Test-Path -LiteralPath (Join-Path $game 'BendGame\Binaries\Win64\DaysGone.exe'))) {
        throw "В папке $game нет BendGame\Binaries\Win64\DaysGone.exe"
    }

    Remove-Item -LiteralPath $errorLog -ErrorAction SilentlyContinue
    # Real folders along the way down to Win64; everything beside that way is linked.
    $source = $game
    $target = $runtime
    foreach ($step in @('BendGame', 'Binaries', 'Win64', $null)) {
        New-Item -ItemType Directory -Force -Path $target | Out-Null
        foreach ($entry in Get-ChildItem -LiteralPath $source -Force) {
            if ($entry.Name -ne $step) { Add-Link $entry.FullName (Join-Path $target $entry.Name) }
        }
        if ($null -eq $step) { break }
        $source = Join-Path $source $step
        $target = Join-Path $target $step
    }

    if (-not (Test-Path -LiteralPath (Join-Path $runtime 'BendGame\Binaries\Win64\DaysGone.exe'))) {
        throw 'Копия игры не собрана.'
    }
    exit 0
} catch {
    New-Item -ItemType Directory -Force -Path (Split-Path $errorLog) | Out-Null
    Set-Content -LiteralPath $errorLog -Value ($_.Exception.Message -replace '\r?\n', ' ') -Encoding UTF8
    exit 1
}
