# IMAP (Dovecot) und SMTP (aiosmtpd) für die Testkonten aus stubs/mail-benutzer, Mail unter $LANVINIA_LAUF/mail.
case "$1" in
start)
  export LANVINIA_TEST_IMAP=$((LANVINIA_PORTBASIS + 143)) LANVINIA_TEST_SMTP=$((LANVINIA_PORTBASIS + 25))
  # Wo der Kontoassistent Server sucht: statt 993/143 und 465/587/25 die Ports der Stand-ins.
  export LANVINIA_IMAP_PORTS=$LANVINIA_TEST_IMAP LANVINIA_SMTP_PORTS=$LANVINIA_TEST_SMTP
  # Dovecot gibt Postfächer nicht an root: als root gehört die Mail nobody.
  mail_uid=$(id -u) mail_gid=$(id -g)
  [ "$mail_uid" = 0 ] && mail_uid=$(id -u nobody) mail_gid=$(id -g nobody) && chmod a+x "$LANVINIA_LAUF"
  mkdir -p "$LANVINIA_LAUF/mail" && chown $mail_uid:$mail_gid "$LANVINIA_LAUF/mail"
  sed -e "s|@LAUF@|$LANVINIA_LAUF|g; s|@STUBS@|$hier|g; s|@PORT@|$LANVINIA_TEST_IMAP|g; s|@UID@|$mail_uid|g; s|@GID@|$mail_gid|g" \
    "$hier/dovecot.conf" > "$LANVINIA_LAUF/dovecot.conf"
  dovecot -c "$LANVINIA_LAUF/dovecot.conf"
  /usr/bin/python3 "$hier/smtp-zustellung.py" $LANVINIA_TEST_SMTP "$LANVINIA_LAUF/dovecot.conf" "$hier/mail-benutzer" &
  echo $! > "$LANVINIA_LAUF/smtp.pid"
  for mail_i in $(seq 50); do
    (: < /dev/tcp/127.0.0.1/$LANVINIA_TEST_IMAP && : < /dev/tcp/127.0.0.1/$LANVINIA_TEST_SMTP) 2>/dev/null && break; sleep 0.2
  done ;;
stop)
  dovecot -c "$LANVINIA_LAUF/dovecot.conf" stop 2>/dev/null
  kill $(cat "$LANVINIA_LAUF/smtp.pid") 2>/dev/null ;;
esac
