#!/usr/bin/env bash
# Makes the network namespace "tuya-pairing" for trying Wi-Fi pairing, so that the pairing
# broadcasts never reach the machine's real network: loopback up and a veth pair whose two ends
# both live inside it. Run as root; "stubs/pairing-netns.sh delete" removes it again.
set -euo pipefail
ns=tuya-pairing
if [ "${1:-}" = delete ]; then
    ip netns delete "$ns"
    exit 0
fi
ip netns add "$ns"
ip -n "$ns" link set lo up
ip -n "$ns" link add tuya-app type veth peer name tuya-dev
ip -n "$ns" addr add 10.77.0.1/24 dev tuya-app
ip -n "$ns" addr add 10.77.0.2/24 dev tuya-dev
ip -n "$ns" link set tuya-app up
ip -n "$ns" link set tuya-dev up
echo "Namespace $ns ready. In it: ip netns exec $ns dotnet run --project stubs/TuyaStandIn -- --pairing"
echo "and, in a terminal: ip netns exec $ns dotnet run --project example -- ap   (or smartlink)"
