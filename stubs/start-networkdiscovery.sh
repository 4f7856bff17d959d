#!/usr/bin/env bash
# Start script of the stand-in network for NetworkDiscovery, which pings and sniffs whole subnets and
# so never runs outside a network namespace of its own. As root, it makes the namespace
# "networkdiscovery" with address .254 of the first host's /24, joined by a veth pair to a second
# namespace "networkdiscovery-hosts" that carries the address of every host of the network file
# (NETWORK_STANDIN_FILE, default network.txt beside this script). The first gets a hosts file with
# their names; the program runs in it with MONO_IOMAP=all and the file's variable. Both namespaces are
# removed when the program ends.
# Usage: start-networkdiscovery.sh [path/to/NetworkDiscovery.exe]
set -e
here=$(cd "$(dirname "$0")" && pwd)
exe=$(readlink -f "${1:-$here/../003_NetworkDiscovery/bin/Debug/net48/NetworkDiscovery.exe}")
export NETWORK_STANDIN_FILE=$(readlink -f "${NETWORK_STANDIN_FILE:-$here/network.txt}")
ns=networkdiscovery
peer=networkdiscovery-hosts

cleanup() {
    ip netns del $ns 2>/dev/null || true
    ip netns del $peer 2>/dev/null || true
    rm -rf /etc/netns/$ns
}
trap cleanup EXIT
cleanup

hosts=$(grep -v '^#' "$NETWORK_STANDIN_FILE" | awk 'NF >= 3 { print $3, $2 }')
first=$(echo "$hosts" | head -n 1 | cut -d' ' -f1)
ip netns add $ns
ip netns add $peer
ip link add nd0 netns $ns type veth peer name nd1 netns $peer
ip -n $ns addr add "${first%.*}.254/24" dev nd0
echo "$hosts" | while read -r address name; do ip -n $peer addr add "$address/24" dev nd1; done
for n in $ns $peer; do ip -n $n link set lo up; done
ip -n $ns link set nd0 up
ip -n $peer link set nd1 up

mkdir -p /etc/netns/$ns
{ echo "127.0.0.1 localhost"; echo "${first%.*}.254 $ns"; echo "$hosts"; } > /etc/netns/$ns/hosts
echo "nameserver 127.0.0.1" > /etc/netns/$ns/resolv.conf

ip netns exec $ns env MONO_IOMAP=all NETWORK_STANDIN_FILE="$NETWORK_STANDIN_FILE" mono "$exe" &
program=$!
trap 'kill $program 2>/dev/null' INT TERM
wait $program || wait $program
