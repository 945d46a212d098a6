# Stand-in für den SMTP-Server eines Mailanbieters: aiosmtpd aus Debian nimmt auf 127.0.0.1 an und stellt jede Mail
# über Dovecots LDA in das Postfach des Empfängers beim Dovecot-Stand-in (dovecot.conf) zu.
import subprocess, sys, threading
from aiosmtpd.controller import Controller

port, konfig, liste = int(sys.argv[1]), sys.argv[2], sys.argv[3]
bekannt = {z.split(':')[0].lower() for z in open(liste) if not z.startswith('#')}

class Zustellen:
    async def handle_RCPT(self, server, session, envelope, adresse, optionen):
        if adresse.lower() not in bekannt: return '550 Unbekannter Empfänger'
        envelope.rcpt_tos.append(adresse)
        return '250 OK'

    async def handle_DATA(self, server, session, envelope):
        for a in envelope.rcpt_tos:
            lda = subprocess.run(['/usr/lib/dovecot/dovecot-lda', '-c', konfig, '-d', a.lower(), '-f', envelope.mail_from],
                                 input=envelope.original_content, capture_output=True)
            if lda.returncode: return '451 ' + lda.stderr.decode(errors='replace').strip()
        return '250 Zugestellt'

Controller(Zustellen(), hostname='127.0.0.1', port=port).start()
threading.Event().wait()
