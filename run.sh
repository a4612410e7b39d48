#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds, and runs the tests under Xvfb
# ./run.sh start  builds and starts BelleLix under Mono (under Xvfb where there is no display)
set -e -o pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-windows-forms4.0-cil xvfb
fi
case "$1" in
test)
    dotnet build tests/BelleLix.Tests
    out=tests/BelleLix.Tests/bin/Debug/net48
    runner=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    export HOME=$(mktemp -d)
    rc=0
    xvfb-run -a mono "$runner" $out/BelleLix.Tests.dll -parallel none | tee "$HOME/xunit.log" || rc=$?
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$HOME/xunit.log" |
        { read t e f s; echo "$((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; }
    exit $rc
    ;;
start)
    dotnet build src
    out=src/bin/Debug/net48
    export HOME=$PWD/.home
    mkdir -p "$HOME"
    if [ -n "$DISPLAY" ]; then mono $out/BelleLix.exe; else xvfb-run -a mono $out/BelleLix.exe; fi
    ;;
*)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
