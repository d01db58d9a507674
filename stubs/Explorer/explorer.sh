#!/usr/bin/env bash
# Starts the Explorer stand-in under Mono on a virtual display. HOMEDRIVE and HOMEPATH, which a
# Windows session sets, come from $HOME when they are not set.
export HOMEDRIVE="${HOMEDRIVE-}" HOMEPATH="${HOMEPATH-$HOME}"
exec xvfb-run -a mono "$(dirname "$0")/bin/Debug/net48/Explorer.exe" "$@"
