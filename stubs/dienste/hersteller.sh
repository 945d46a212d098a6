# Stand-in für die Server des Herstellers (Update, Kontoserver, Teilen-Vorlage): stubs/hersteller.py.
case "$1" in
start)
  port=$((LANVINIA_PORTBASIS + 82))
  python3 "$hier/hersteller.py" "$port" & echo $! > "$LANVINIA_LAUF/hersteller.pid"
  for i in $(seq 50); do (: <"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
  export LANVINIA_UPDATESERVER="http://127.0.0.1:$port/update/";;
stop) kill "$(cat "$LANVINIA_LAUF/hersteller.pid")" 2>/dev/null;;
esac
