#!/usr/bin/env bash
# Creates the test network namespace "lantetro" when it is missing (as root): both ends of one
# veth pair, 10.77.0.1 and 10.77.0.2, so that discovery traffic never reaches the machine's own
# interfaces.
set -eu
ns=lantetro
ip netns list | grep -qw "$ns" && exit 0
ip netns add $ns
ip -n $ns link set lo up
ip -n $ns link add v0 type veth peer name v1
ip -n $ns addr add 10.77.0.1/24 dev v0
ip -n $ns addr add 10.77.0.2/24 dev v1
ip -n $ns link set v0 up
ip -n $ns link set v1 up
ip netns exec $ns sysctl -qw net.ipv4.conf.all.accept_local=1 net.ipv4.conf.v0.accept_local=1 \
    net.ipv4.conf.v1.accept_local=1 net.ipv4.conf.all.rp_filter=0 net.ipv4.conf.v0.rp_filter=0 \
    net.ipv4.conf.v1.rp_filter=0
ip -n $ns route add 224.0.0.0/4 dev v0
