#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds, and runs the tests under Mono and Xvfb
# ./run.sh start  installs what is missing, builds, and starts BelleLix under Mono (under Xvfb where there is no display)
# Both run with the stand-ins in stubs/ (see README.md) and in a HOME of their own.
set -e -o pipefail
cd "$(dirname "$0")"
case "$1" in
test) project=tests/BelleLix.Tests ;;
start) project=src ;;
*) echo "usage: $0 test|start" >&2; exit 2 ;;
esac
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v openbox >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-windows-forms4.0-cil xvfb openbox
fi
# Runs mono under Xvfb, with openbox as the desktop's window manager.
xmono() { xvfb-run -a sh -c 'openbox >/dev/null 2>&1 & exec mono "$@"' mono "$@"; }
dotnet build $project
out=$project/bin/Debug/net48
port=18765
if [ "$1" = test ]; then
    runner=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    export HOME=$(mktemp -d)
else
    sed -i "s#https://plugin-portal.example/#http://127.0.0.1:$port/#" $out/BelleLix.exe.config
    export HOME=$PWD/.home
    mkdir -p "$HOME"
fi

gcc -shared -fPIC -o $out/libshell32.so stubs/shell32/shell32.c
mcs -nologo -out:$out/sketchup-standin.exe stubs/sketchup/SketchUp.cs
mono $out/sketchup-standin.exe 2021 2023
export PATH=$PWD/stubs/bin:$PATH

python3 stubs/portal/portal.py $port >"$HOME/portal.log" 2>&1 &
portal=$!
trap 'kill $portal 2>/dev/null || true' EXIT
until grep -q serving "$HOME/portal.log"; do
    kill -0 $portal 2>/dev/null || { cat "$HOME/portal.log" >&2; exit 1; }
    sleep 0.2
done

if [ "$1" = start ]; then
    if [ -n "$DISPLAY" ]; then mono $out/BelleLix.exe; else xmono $out/BelleLix.exe; fi
    exit
fi
rc=0
xmono "$runner" $out/BelleLix.Tests.dll -parallel none -noshadow | tee "$HOME/xunit.log" || rc=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$HOME/xunit.log" |
    { read t e f s; echo "$((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; }
exit $rc
