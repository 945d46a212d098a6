# Der Lizenzserver-Stand-in (stubs/lizenzserver.py) auf Portbasis + 85; LANVINIA_LIZENZSERVER lenkt das Programm dorthin.
case "$1" in
start)
    port=$((LANVINIA_PORTBASIS + 85))
    python3 "$hier/lizenzserver.py" $port & echo $! > "$LANVINIA_LAUF/lizenz.pid"
    export LANVINIA_LIZENZSERVER=http://127.0.0.1:$port/
    for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done ;;
stop) kill $(cat "$LANVINIA_LAUF/lizenz.pid") 2>/dev/null ;;
esac
