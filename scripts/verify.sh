#!/usr/bin/env bash
# Installs what is missing, builds the stand-ins (stubs/) and the solution, and runs every test
# under Mono (forms under Xvfb) inside the project's own network namespace (scripts/netns.sh).
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
for package in mono-complete libgdiplus xvfb xauth iproute2; do
  dpkg -s "$package" >/dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need
fi
make -s -C stubs
dotnet build Pelroria.slnx -nologo -v q
bash scripts/netns.sh
trap '{ ip netns pids pelroria-adapters || true; } | xargs -r kill' EXIT
export LD_LIBRARY_PATH="$PWD/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" DOTNET_CLI_TELEMETRY_OPTOUT=1
ip netns exec pelroria-search timeout 1200 xvfb-run -a dotnet test Pelroria.slnx --no-build -nologo
