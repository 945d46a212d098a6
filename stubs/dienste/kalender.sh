# Radicale als CalDAV-Server auf Portbasis + 232 (Benutzer test, Kennwort geheim, mit dem Kalender stubs/kalender/privat) und
# der Anmelde-Stand-in stubs/kalender/anmeldung.py auf + 233, der auch die Abo-Dateien aus LANVINIA_ABO_ORDNER ausliefert.
# LANVINIA_KALENDER_ANMELDUNG lenkt das Programm auf den Stand-in; LANVINIA_CALDAV nennt den Tests den Server.
case "$1" in
start)
    port=$((LANVINIA_PORTBASIS + 232))
    mkdir -p "$LANVINIA_LAUF/radicale/collection-root/test" "$LANVINIA_LAUF/abo"
    cp -r "$hier/kalender/privat" "$LANVINIA_LAUF/radicale/collection-root/test/"
    radicale -C "$hier/kalender/radicale.conf" -H 127.0.0.1:$port --storage-filesystem-folder "$LANVINIA_LAUF/radicale" \
        --auth-htpasswd-filename "$hier/kalender/benutzer" & echo $! > "$LANVINIA_LAUF/radicale.pid"
    python3 "$hier/kalender/anmeldung.py" $((port + 1)) http://127.0.0.1:$port/ "$LANVINIA_LAUF/abo" & echo $! > "$LANVINIA_LAUF/anmeldung.pid"
    export LANVINIA_CALDAV=http://127.0.0.1:$port/ LANVINIA_KALENDER_ANMELDUNG=http://127.0.0.1:$((port + 1))/ LANVINIA_ABO_ORDNER=$LANVINIA_LAUF/abo
    for p in $port $((port + 1)); do
        for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$p) 2>/dev/null && break; sleep 0.1; done
    done ;;
stop) kill $(cat "$LANVINIA_LAUF/radicale.pid" "$LANVINIA_LAUF/anmeldung.pid") 2>/dev/null ;;
esac
