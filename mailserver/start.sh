#!/usr/bin/env bash
# Starts the real mail servers the tests and the example use, on 127.0.0.1, with an empty mailbox:
# Dovecot (POP3 110, IMAP 143, POP3S 995, IMAPS 993, submission 587) for user sal, password secret,
# relaying what is submitted to aiosmtpd (10025), which delivers into the mailbox Dovecot reads.
# Stops what an earlier run started first. Needs root (it trusts its certificate system-wide).
set -eu
run=/tmp/salmail61
mailbox=$run/Maildir

for pidfile in $run/base/master.pid $run/aiosmtpd.pid; do
  if [ -f "$pidfile" ]; then
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
    rm -f "$pidfile"
  fi
done

rm -rf "$mailbox"
mkdir -p "$run/base" "$run/state" "$mailbox/tmp" "$mailbox/new" "$mailbox/cur"
chown -R nobody:nogroup "$mailbox"

# A self-signed certificate for localhost, trusted by the system and by Mono.
if [ ! -f "$run/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
if ! cmp -s "$run/cert.pem" /usr/local/share/ca-certificates/salmail61-localhost.crt; then
  cp "$run/cert.pem" /usr/local/share/ca-certificates/salmail61-localhost.crt
  update-ca-certificates >/dev/null 2>&1
fi

echo 'sal:{PLAIN}secret' > "$run/passwd"
cat > "$run/dovecot.conf" <<EOF
base_dir = $run/base
state_dir = $run/state
log_path = $run/dovecot.log
listen = 127.0.0.1
protocols = imap pop3 submission
auth_mechanisms = plain login
auth_failure_delay = 0
disable_plaintext_auth = no
hostname = localhost
ssl = yes
ssl_cert = <$run/cert.pem
ssl_key = <$run/key.pem
passdb {
  driver = passwd-file
  args = $run/passwd
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup
}
mail_location = maildir:$mailbox
submission_relay_host = 127.0.0.1
submission_relay_port = 10025
submission_relay_trusted = yes
EOF

dovecot -c "$run/dovecot.conf" </dev/null >>"$run/dovecot.log" 2>&1 || { tail "$run/dovecot.log" >&2; exit 1; }
nohup /usr/bin/python3 -m aiosmtpd -l 127.0.0.1:10025 -c aiosmtpd.handlers.Mailbox "$mailbox" \
  </dev/null > "$run/aiosmtpd.log" 2>&1 &
echo $! > "$run/aiosmtpd.pid"

for port in 110 143 995 993 587 10025; do
  for try in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    [ "$try" = 50 ] && { echo "mail server on port $port did not start" >&2; exit 1; }
    sleep 0.2
  done
done
echo "mail servers listening on 127.0.0.1 (user sal, password secret)"
