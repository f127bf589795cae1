#!/usr/bin/env bash
# Builds what the program needs, makes the project's network namespaces with the network adapter
# stand-in (unless they are there already) and runs WirelessConfigurationApplication under Mono
# inside the search namespace, on the stand-ins of stubs/ (under Xvfb where there is no display).
# Run as root, after scripts/verify.sh has installed Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs
dotnet build 001_WirelessConfigurationApplication/WirelessConfigurationApplication.csproj -nologo -v q
{ ip netns pids pelroria-adapters 2>/dev/null || true; } | grep -q . || bash scripts/netns.sh
export LD_LIBRARY_PATH="$PWD/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PELRORIA_ADAPTER_STATE="${PELRORIA_ADAPTER_STATE:-$PWD/stubs/build/rp1210-adapter.state}"
export PELRORIA_BT_PAIRINGS="${PELRORIA_BT_PAIRINGS:-$PWD/stubs/build/bluetooth-pairings.state}"
program=(mono 001_WirelessConfigurationApplication/bin/Debug/WirelessConfigurationApplication.exe)
[ -n "${DISPLAY:-}" ] || program=(xvfb-run -a "${program[@]}")
ip netns exec pelroria-search "${program[@]}"
