#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono (xvfb for the raster receipts).
# Ends with the plain line "N passed, N failed" and a non-zero exit when a test fails.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build DraviDex.sln -nologo -v q -clp:ErrorsOnly || exit 1
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
out=tests/DraviDex.Tests/bin/Debug/net48
# The runner runs from the test folder without an AppDomain of its own, so that the program's code
# sees an entry assembly and the test folder as its base directory (SQLite native, stand-in seed).
cp "$pkgs"/xunit.runner.console/2.9.3/tools/net48/xunit.* "$out"/
mkdir -p .test-out
# Mono's SerialPort sets DTR/RTS, which a pty refuses: the shim answers those ioctls (stubs/native).
gcc -shared -fPIC -O2 -o .test-out/libdravidex_ptyshim.so stubs/native/ptyshim.c -ldl || exit 1
shim="$PWD/.test-out/libdravidex_ptyshim.so"
# The spooler stand-in writes each raw print job into this folder.
export DRAVIDEX_SPOOL_DIR="$PWD/.test-out/spool"
rm -rf "$DRAVIDEX_SPOOL_DIR" && mkdir -p "$DRAVIDEX_SPOOL_DIR"
(cd "$out" && xvfb-run -a env LD_PRELOAD="$shim" mono xunit.console.exe DraviDex.Tests.dll -noshadow -noappdomain -parallel none "$@") 2>&1 | tee .test-out/xunit.log
rc=${PIPESTATUS[0]}
line=$(grep -E 'Total: [0-9]+' .test-out/xunit.log | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
[ -n "$line" ] || { total=0; failed=0; errors=1; skipped=0; }
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$rc" -eq 0 ] && [ "$((failed + errors))" -eq 0 ] && [ "$total" -gt 0 ]
