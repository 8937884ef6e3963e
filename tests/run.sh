#!/bin/bash
# Builds everything, then runs the tests under Xvfb inside a network namespace of their own: a veth
# pair with both ends in it, 10.77.0.2 (the launcher, default route via the other end) and
# 10.77.0.1 (the router stand-in; also 10.77.0.3, where a test restarts it). UPnP discovery then
# finds only the stand-in. Needs root.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/RalmeVex.Tests.csproj
ns=rvx-test-$$
ip netns add $ns
trap 'ip netns del $ns' EXIT
ip -n $ns link add rvx0 type veth peer name rvx1
ip -n $ns addr add 10.77.0.2/24 dev rvx0
ip -n $ns addr add 10.77.0.1/24 dev rvx1
ip -n $ns addr add 10.77.0.3/24 dev rvx1
for link in lo rvx0 rvx1; do ip -n $ns link set $link up; done
ip -n $ns route add default via 10.77.0.1 dev rvx0
export PATH="$PWD/stubs:$PATH" MONO_IOMAP=all
cd tests/bin/Debug/net48
ip netns exec $ns xvfb-run -a mono xunit.console.exe RalmeVex.Tests.dll -noappdomain -parallel none
