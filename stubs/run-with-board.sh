#!/usr/bin/env bash
# Starts the AURA board stand-in at /tmp/ttyAURA (its log and state in $AURA_BOARD_STATE, by default
# /tmp/aura-board), then AuraHost with the pty shim and the sound device stand-in (local audition
# is written to $AURA_BOARD_STATE/sound.raw); the board stops when AuraHost exits.
cd "$(dirname "$0")/.." || exit 1
state=${AURA_BOARD_STATE:-/tmp/aura-board}
mkdir -p "$state"
stubs/board/aura-board --link /tmp/ttyAURA --log "$state/board.log" --state "$state" >/dev/null &
board=$!
sleep 0.3
LANG=C.UTF-8 LD_PRELOAD=$PWD/stubs/board/libptyshim.so \
  ALSA_CONFIG_PATH=/usr/share/alsa/alsa.conf:$PWD/stubs/sound/asoundrc AURA_SOUND_OUT=${AURA_SOUND_OUT:-$state/sound.raw} \
  mono src/bin/Debug/net48/AuraHost.exe "$@"
status=$?
kill "$board"
exit $status
