#!/usr/bin/env bash
# Runs the example in the test network with stand-ins started for the run: a core (Core1, design
# Demo, system "Demo System") and an I/O frame (Frame1) on 10.77.0.2, and the cloud on
# 127.0.0.1:8080 serving example/cores.json to demo@example.com, password "demo". The arguments go
# to the example. Run as root.
set -eu
cd "$(dirname "$0")/.."
dotnet build LanteTro.slnx >/dev/null
bash scripts/netns.sh
# Saved hard links go to a fresh folder unless XDG_CONFIG_HOME names one.
export XDG_CONFIG_HOME="${XDG_CONFIG_HOME:-$(mktemp -d)}"
run="ip netns exec lantetro mono"
standin=stubs/StandIn/bin/Debug/net48/StandIn.exe
trap 'kill $(jobs -p) 2>/dev/null' EXIT
$run $standin device --name Core1 --part-number CORE-1 --design-code 7f3a9c --design-name Demo --system-name "Demo System" &
$run $standin device --name Frame1 --type ioframe --part-number IOF-1 --http-port 0 &
$run $standin cloud --cores-file example/cores.json --user demo@example.com --password demo &
sleep 1
$run example/bin/Debug/net48/Example.exe "$@"
