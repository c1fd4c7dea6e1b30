#!/usr/bin/env bash
# Installs (Debian packages) and starts the local mail servers that the tests use: dovecot for
# IMAP on 127.0.0.1:143 (STARTTLS) and 993 (TLS), LMTP delivery and SASL, and postfix for
# submission on 587 with STARTTLS and AUTH through dovecot. Domain example.test, users alice and
# bob (password "<user>-secret"). Any address also signs in with XOAUTH2 using an HS256 token signed
# with google_key below, the key the tests give the Google sign-in stand-in (MERIDIAN_GOOGLE_SIGNING_KEY).
# imap.gmail.com and smtp.gmail.com point at 127.0.0.1, and both servers present a certificate for
# them and localhost that this machine trusts.
# Idempotent: a second run rewrites the configuration and reloads the running servers.
set -euo pipefail

run=/var/lib/meridian-mailserver
tls=$run/tls
users=(alice bob)
google_key=meridian-google-stand-in-test-key

if ! dpkg -s dovecot-imapd dovecot-lmtpd postfix openssl ca-certificates >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd dovecot-lmtpd postfix openssl ca-certificates >/dev/null
fi

id vmail >/dev/null 2>&1 || useradd -r -M -s /usr/sbin/nologin vmail

mkdir -p "$run/base" "$run/state" "$run/mail"
chown -R vmail:vmail "$run/mail"

: > "$run/users"
for user in "${users[@]}"; do
  echo "$user@example.test:{PLAIN}$user-secret" >> "$run/users"
done

# dovecot reads the HS256 key as <keys dir>/<azp>/<alg>/<kid>, base64 of the raw key.
mkdir -p "$run/oauth2-keys/default/HS256"
printf %s "$google_key" | base64 -w0 > "$run/oauth2-keys/default/HS256/default"
cat > "$run/oauth2.conf" <<CONF
introspection_mode = local
local_validation_key_dict = fs:posix:prefix=$run/oauth2-keys/
username_attribute = email
CONF

grep -qx "127.0.0.1 imap.gmail.com smtp.gmail.com" /etc/hosts || echo "127.0.0.1 imap.gmail.com smtp.gmail.com" >> /etc/hosts

# The servers' certificate is its own test authority (self-signed), made once and added to the
# system store. A certificate below an authority would fail .NET's revocation check (no CRL to fetch);
# a trusted root is not checked.
if [ ! -f "$tls/server.crt" ]; then
  mkdir -p "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Meridian Mail test servers" \
    -addext "subjectAltName = DNS:imap.gmail.com, DNS:smtp.gmail.com, DNS:localhost" \
    -addext "extendedKeyUsage = serverAuth" -keyout "$tls/server.key" -out "$tls/server.crt" 2>/dev/null
  chmod 600 "$tls/server.key"
fi
if ! cmp -s "$tls/server.crt" /usr/local/share/ca-certificates/meridian-mail-test.crt; then
  cp "$tls/server.crt" /usr/local/share/ca-certificates/meridian-mail-test.crt
  update-ca-certificates >/dev/null 2>&1
fi

cat > "$run/dovecot.conf" <<CONF
protocols = imap lmtp
listen = 127.0.0.1
base_dir = $run/base
state_dir = $run/state
log_path = $run/dovecot.log
ssl = yes
ssl_cert = <$tls/server.crt
ssl_key = <$tls/server.key
ssl_dh = </usr/share/dovecot/dh.pem
disable_plaintext_auth = no
auth_mechanisms = plain login xoauth2 oauthbearer
mail_uid = vmail
mail_gid = vmail
first_valid_uid = 1
mail_location = maildir:$run/mail/%d/%n

passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $run/users
  mechanisms = plain login
}
passdb {
  driver = oauth2
  mechanisms = xoauth2 oauthbearer
  args = $run/oauth2.conf
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=$run/mail/%d/%n allow_all_users=yes
}

namespace inbox {
  inbox = yes
  mailbox Sent {
    special_use = \Sent
    auto = create
  }
  mailbox Trash {
    special_use = \Trash
    auto = create
  }
  mailbox Junk {
    special_use = \Junk
    auto = create
  }
  mailbox Drafts {
    special_use = \Drafts
    auto = create
  }
}

service imap-login {
  inet_listener imap {
    port = 143
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
CONF

if [ -f "$run/base/master.pid" ] && kill -0 "$(cat "$run/base/master.pid")" 2>/dev/null; then
  doveadm -c "$run/dovecot.conf" reload
else
  dovecot -c "$run/dovecot.conf"
fi

postconf -e \
  "mydestination = localhost" \
  "virtual_mailbox_domains = example.test" \
  "virtual_transport = lmtp:unix:private/dovecot-lmtp" \
  "smtpd_sasl_type = dovecot" \
  "smtpd_sasl_path = private/auth" \
  "smtpd_tls_security_level = none" \
  "smtpd_tls_cert_file = $tls/server.crt" \
  "smtpd_tls_key_file = $tls/server.key" \
  "inet_interfaces = loopback-only" \
  "smtpd_relay_restrictions = permit_sasl_authenticated,permit_mynetworks,reject_unauth_destination"
postconf -M submission/inet="submission inet n - y - - smtpd -o smtpd_sasl_auth_enable=yes -o smtpd_tls_security_level=may -o smtpd_client_restrictions=permit_sasl_authenticated,reject"

if postfix status >/dev/null 2>&1; then
  postfix reload >/dev/null 2>&1
else
  postfix start >/dev/null 2>&1
fi

# Wait until both servers answer.
for _ in $(seq 1 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null \
    && (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null; then
    echo "mail servers ready: IMAP 127.0.0.1:143 and 993, submission 127.0.0.1:587 (example.test: ${users[*]}; Google tokens)"
    exit 0
  fi
  sleep 0.2
done
echo "mail servers did not start; see $run/dovecot.log and 'postqueue -p'" >&2
exit 1
