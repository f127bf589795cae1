#!/usr/bin/env bash
# Makes the project's own network, so that a device search never touches this machine's real
# interfaces: namespace pelroria-search (10.77.0.1/24, where the tests and the program run) joined
# by a veth pair to pelroria-adapters, where the network adapter stand-in answers with the
# adapters of stubs/network-adapters.txt. Needs root and stubs/build/netadapter.
set -euo pipefail
cd "$(dirname "$0")/.."
search=pelroria-search
adapters=pelroria-adapters
{ ip netns pids "$adapters" 2>/dev/null || true; } | xargs -r kill
ip netns del "$search" 2>/dev/null || true
ip netns del "$adapters" 2>/dev/null || true
ip netns add "$search"
ip netns add "$adapters"
ip link add pel-search netns "$search" type veth peer name pel-adapters netns "$adapters"
ip -n "$search" addr add 10.77.0.1/24 dev pel-search
ip -n "$search" link set lo up
ip -n "$search" link set pel-search up
ip -n "$search" route add default dev pel-search
for address in $(awk '{print $1}' stubs/network-adapters.txt); do
  ip -n "$adapters" addr add "$address/24" dev pel-adapters
done
ip -n "$adapters" link set lo up
ip -n "$adapters" link set pel-adapters up
# DeviceFinder keeps the interfaces whose address is in the host's DNS entry; `ip netns exec`
# reads this file as /etc/hosts.
mkdir -p "/etc/netns/$search"
printf '127.0.0.1 localhost\n10.77.0.1 %s\n' "$(hostname)" > "/etc/netns/$search/hosts"
ip netns exec "$adapters" stubs/build/netadapter stubs/network-adapters.txt > stubs/build/netadapter.log 2>&1 &
