#!/usr/bin/env bash
# Stand-in for the OCRR install folder and the Windows Service Control Manager: lays out run/, where
# the service's fixed Windows paths are plain file names, and hosts the built service under
# mono-service in a PID namespace of its own, so its "python" check and kill see only its processes.
# Ctrl-C or SIGTERM stops the service and runs OnStop.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/run
dotnet build "$root/src" -v q -nologo
mkdir -p "$run"
cp "$(readlink -f "$(python3 -c 'import sys; print(sys.executable)')")" "$run/python"
ini="$run/C:\\Program Files (x86)\\OCRR\\config\\configuration.ini"
[ -f "$ini" ] || echo "python=$run/python" > "$ini"
cp "$root/stubs/ocrr_engine.py" "$run/C:\\Program Files (x86)\\OCRR\\ocrr_engine.py"
echo "Service log: $run/C:\\Program Files (x86)\\OCRR\\logs\\ServiceLog.txt"
unshare --pid --fork --mount-proc mono-service --no-daemon -d:"$run" "$root/src/bin/Debug/net48/OCRR_Engine.exe" &
service=$!
trap 'pkill -TERM -P $service' INT TERM
while kill -0 $service 2>/dev/null; do wait $service || true; done
