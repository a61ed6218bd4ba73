#!/usr/bin/env bash
# Starts the MobileVNC agent as a user would on this machine: builds if needed, starts Xvfb when there
# is no DISPLAY and a tray (trayer) for the tray icon, writes settings.json (relayUrl -> the stub relay
# on 127.0.0.1) and the registry Run key into a stand-in user profile under .run/, starts the agent
# under mono, and runs the stub relay in the foreground. Ending the relay ends what this started.
set -euo pipefail
cd "$(dirname "$0")"
port=${RELAY_PORT:-8765}
run=$PWD/.run
profile=$run/profile
agent=src/bin/Debug/net48/MobileVNC.WindowsAgent.exe
relay=stubs/relay/bin/Debug/net10.0/relay.dll

[ -f "$agent" ] && [ -f "$relay" ] || dotnet build MobileVNC.slnx

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
    n=90
    while [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
    Xvfb ":$n" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!)
    export DISPLAY=":$n"
    for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
    echo "Xvfb on DISPLAY=$DISPLAY"
fi
trayer --edge bottom --align right --widthtype request >/dev/null 2>&1 & pids+=($!)

mkdir -p "$profile/.config/MobileVNC" "$profile/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
echo "{\"relayUrl\": \"ws://127.0.0.1:$port\"}" > "$profile/.config/MobileVNC/settings.json"

HOME=$profile XDG_CONFIG_HOME=$profile/.config mono "$agent" 2>"$run/agent.err" & pids+=($!)
echo "Agent started (stderr in $run/agent.err, log in $profile/.config/MobileVNC/agent.log)"
dotnet "$relay" "http://127.0.0.1:$port" "$run/frames"
