<#
  Applies a staged PelleNor update. HotUpdateLauncher.Launch runs it from the staging folder with
  -Plan plan.json, which WindowsHotUpdate.PrepareAsync wrote beside payload\. While it holds the
  install's update mutex (HotUpdateLauncher.IsApplyingUpdate), it waits for the old process to exit,
  backs up and replaces the changed files, checks the hash of every file of the manifest, starts the
  new build with --update-health=<plan> and waits for it to write the plan's nonce into the health
  file (HotUpdateLauncher.Acknowledge). On any failure after the old process has gone it stops the
  new build, restores the backup and starts the old build again.
#>
# ASCII only: Windows PowerShell reads a script without a byte-order mark in the ANSI code page.
param([Parameter(Mandatory = $true)][string]$Plan)
$ErrorActionPreference = 'Stop'
$update = [IO.File]::ReadAllText($Plan) | ConvertFrom-Json
$root = $update.installRoot
$stage = Split-Path -Parent $Plan
$program = Join-Path $root 'PelleNor.exe'
# The name IsApplyingUpdate opens: the SHA-256 of the upper-cased install root, in upper-case hex.
$key = [BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash([Text.Encoding]::UTF8.GetBytes($root.ToUpperInvariant()))).Replace('-', '')
$mutex = New-Object Threading.Mutex($false, "Local\PelleNorUpdate-$key")
[void]$mutex.WaitOne()
$failed = $null
try {
    $old = Get-Process -Id $update.processId -ErrorAction SilentlyContinue
    if ($old -and -not $old.WaitForExit(60000)) { throw 'The old build did not exit; nothing was changed.' }
    $replaced = New-Object Collections.ArrayList
    try {
        foreach ($file in $update.files) {
            $relative = $file.Path.Replace('/', [IO.Path]::DirectorySeparatorChar)
            $target = Join-Path $root $relative
            $saved = Join-Path (Join-Path $stage 'backup') $relative
            if ([IO.File]::Exists($target)) { [void][IO.Directory]::CreateDirectory((Split-Path -Parent $saved)); [IO.File]::Copy($target, $saved, $true) }
            # Noted before the copy, so a half-written file is rolled back too; a file without a
            # backup was new and is removed.
            [void]$replaced.Add(@($target, $saved))
            [void][IO.Directory]::CreateDirectory((Split-Path -Parent $target))
            [IO.File]::Copy((Join-Path (Join-Path $stage 'payload') $relative), $target, $true)
        }
        foreach ($file in $update.allFiles) {
            $path = Join-Path $root $file.Path.Replace('/', [IO.Path]::DirectorySeparatorChar)
            if ((Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash -ne $file.Sha256) { throw "Hash check failed: $($file.Path)" }
        }
        $new = Start-Process -FilePath $program -ArgumentList "`"--update-health=$Plan`"" -WorkingDirectory $root -PassThru
        $deadline = (Get-Date).AddSeconds(90)
        # The health file may be missing or still being written; either reads as not yet healthy.
        while (-not $(try { [IO.File]::ReadAllText($update.healthFile) -eq $update.nonce } catch { $false })) {
            if ($new.HasExited -or (Get-Date) -gt $deadline) { throw 'The new build did not report healthy.' }
            Start-Sleep -Milliseconds 500
        }
    }
    catch {
        $failed = $_
        if ($new -and -not $new.HasExited) { $new.Kill(); [void]$new.WaitForExit(10000) }
        foreach ($pair in $replaced) {
            if ([IO.File]::Exists($pair[1])) { [IO.File]::Copy($pair[1], $pair[0], $true) } else { [IO.File]::Delete($pair[0]) }
        }
    }
}
finally { $mutex.ReleaseMutex(); $mutex.Dispose() }
# Started only once the mutex is free: while an update holds it, a launch without --update-health= exits.
if ($failed) { Start-Process -FilePath $program -WorkingDirectory $root; throw $failed }
