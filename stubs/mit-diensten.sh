#!/usr/bin/env bash
# Startet die Stand-in-Server aus stubs/dienste/ auf 127.0.0.1, führt den Befehl aus (ohne Bildschirm
# unter Xvfb) und beendet die Server danach wieder. Jede Datei in stubs/dienste/ wird mit "start"
# und "stop" eingelesen und exportiert die Einstellungen, die das Programm auf ihren Server lenken.
set -u
hier=$(cd "$(dirname "$0")" && pwd)
export LANVINIA_LAUF=$(mktemp -d)
# Jeder Server nimmt seinen Port als Abstand zu dieser Basis, so laufen zwei Testläufe nebeneinander.
export LANVINIA_PORTBASIS=${LANVINIA_PORTBASIS:-10000}
for s in "$hier"/dienste/*.sh; do [ -e "$s" ] && . "$s" start; done
[ -n "${DISPLAY:-}" ] || set -- xvfb-run -a "$@"
"$@"; rc=$?
for s in "$hier"/dienste/*.sh; do [ -e "$s" ] && . "$s" stop; done
rm -rf "$LANVINIA_LAUF"
exit $rc
