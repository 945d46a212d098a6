# Der Mail-Guard-Stand-in (stubs/guard.py) auf Portbasis + 83; LANVINIA_MAILGUARD lenkt das Programm dorthin. Das Kalenderkonto,
# das er anbietet, ist das Konto test/geheim auf dem Radicale-Server von dienste/kalender.sh (Portbasis + 232).
case "$1" in
start)
    port=$((LANVINIA_PORTBASIS + 83))
    python3 "$hier/guard.py" $port http://127.0.0.1:$((LANVINIA_PORTBASIS + 232))/ test geheim & echo $! > "$LANVINIA_LAUF/guard.pid"
    export LANVINIA_MAILGUARD=http://127.0.0.1:$port/
    for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done ;;
stop) kill $(cat "$LANVINIA_LAUF/guard.pid") 2>/dev/null ;;
esac
