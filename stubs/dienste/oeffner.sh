# Die Öffner-Stand-ins aus stubs/oeffner/ (xdg-open, explorer.exe) vorn auf PATH; was sie öffnen sollen, steht in LANVINIA_GEOEFFNET.
case "$1" in
start)
    export PATH="$hier/oeffner:$PATH"
    export LANVINIA_GEOEFFNET=${LANVINIA_GEOEFFNET:-$LANVINIA_LAUF/geoeffnet.txt} ;;
esac
