# Die Webdienste (DeepL, freier Übersetzer, KLIPY, Google Web Risk, Domainlisten, zentrale Prüfung) aus stubs/webdienste.py.
web_stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
case "$1" in
start)
  web_port=$((LANVINIA_PORTBASIS + 81)); web_url=http://127.0.0.1:$web_port
  python3 "$web_stubs/webdienste.py" $web_port "$web_stubs/webdienste.json" &
  echo $! > "$LANVINIA_LAUF/web.pid"
  export LANVINIA_DEEPL=$web_url LANVINIA_UEBERSETZEN=$web_url LANVINIA_KLIPY=$web_url LANVINIA_WEBRISK=$web_url \
    LANVINIA_CERT=$web_url/cert/domains.txt LANVINIA_PHISHING=$web_url/phishing/domains.txt
  for web_i in $(seq 50); do (: < /dev/tcp/127.0.0.1/$web_port) 2>/dev/null && break; sleep 0.2; done ;;
stop)
  kill $(cat "$LANVINIA_LAUF/web.pid") 2>/dev/null ;;
esac
