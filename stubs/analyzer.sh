#!/usr/bin/env bash
# Stand-in for the EasyLyte analyzer on its serial line.
#   analyzer.sh line [N]  - a pty pair from socat: the program's end is linked as /dev/ttyUSB<N> (default 0), so
#                           Mono lists it; the analyzer's end is /tmp/easylyte-analyzer. Runs until stopped.
#   analyzer.sh send      - the analyzer prints: sends stubs/easylyte-printout.txt (without its # lines) down the line.
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in
    line) exec socat PTY,link=/dev/ttyUSB"${2:-0}",raw,echo=0 PTY,link=/tmp/easylyte-analyzer,raw,echo=0 ;;
    send) grep -v '^#' easylyte-printout.txt > /tmp/easylyte-analyzer ;;
    *) echo "usage: $0 line [N] | send" >&2; exit 2 ;;
esac
