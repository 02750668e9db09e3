#!/usr/bin/env bash
# The test command: builds everything outside the test network (restore needs the package
# registry), creates the network namespace when it is missing, and runs the tests inside it.
# Run as root.
set -eu
cd "$(dirname "$0")/.."
dotnet build LanteTro.slnx
bash scripts/netns.sh
# Hard links saved by the tests go to a folder of their own, not to the user's settings.
export XDG_CONFIG_HOME="$(mktemp -d)"
ip netns exec lantetro dotnet test --no-build LanteTro.slnx
