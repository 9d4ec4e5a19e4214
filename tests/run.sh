#!/usr/bin/env bash
# The README's test command: builds the program and its tests, then runs them inside a private
# network namespace (root needed for unshare), so that the receiver stand-ins and the network
# discovery test see only loopback and a veth pair on 10.77.0.0/24, never a real network.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build tests/EnigmaSuite.Tests.csproj -nologo -v q

unshare -n bash -euo pipefail -c '
  ip link set lo up
  ip link add es-veth0 type veth peer name es-veth1
  ip addr add 10.77.0.1/24 dev es-veth0
  ip addr add 10.77.0.2/24 dev es-veth1
  ip link set es-veth0 up
  ip link set es-veth1 up
  dotnet test tests/EnigmaSuite.Tests.csproj --no-build -nologo
'
