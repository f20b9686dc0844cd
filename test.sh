#!/usr/bin/env bash
# Builds, then runs the tests in a private network namespace whose only link is loopback, so every
# sync and mDNS packet stays on this machine, with a fresh per-user data folder.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build AnyPaste.slnx
XDG_CONFIG_HOME="$(mktemp -d)"
export XDG_CONFIG_HOME
unshare -n sh -c 'ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo &&
  exec dotnet test AnyPaste.slnx --no-build'
