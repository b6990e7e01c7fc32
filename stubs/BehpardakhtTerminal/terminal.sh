#!/usr/bin/env bash
# Starts the terminal stand-in on a private address of its own: a network namespace joined to
# this machine by a veth pair (10.231.0.1 here, 10.231.0.2 in the namespace), since Dalsaza
# calls only private IPv4 terminals. Needs root. Usage: terminal.sh PORT BALANCE
set -e
if ! ip netns list | grep -qw dalvevia-pos; then
    ip netns add dalvevia-pos
    ip link add dalpos0 type veth peer name dalpos1
    ip link set dalpos1 netns dalvevia-pos
    ip addr add 10.231.0.1/30 dev dalpos0
    ip link set dalpos0 up
    ip netns exec dalvevia-pos ip addr add 10.231.0.2/30 dev dalpos1
    ip netns exec dalvevia-pos ip link set dalpos1 up
fi
exec ip netns exec dalvevia-pos dotnet "$(dirname "$0")/bin/Debug/net10.0/BehpardakhtTerminal.dll" 10.231.0.2 "$1" "$2"
