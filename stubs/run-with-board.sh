#!/usr/bin/env bash
# Starts the AURA board stand-in at /tmp/ttyAURA (its log and state in $AURA_BOARD_STATE, by default
# /tmp/aura-board), then AuraHost with the pty shim; the board stops when AuraHost exits.
cd "$(dirname "$0")/.." || exit 1
state=${AURA_BOARD_STATE:-/tmp/aura-board}
mkdir -p "$state"
stubs/board/aura-board --link /tmp/ttyAURA --log "$state/board.log" --state "$state" >/dev/null &
board=$!
sleep 0.3
LANG=C.UTF-8 LD_PRELOAD=$PWD/stubs/board/libptyshim.so mono src/bin/Debug/net48/AuraHost.exe "$@"
status=$?
kill "$board"
exit $status
