#!/usr/bin/env bash
# Installs (Debian packages) and starts the local mail servers that the tests use: dovecot for
# IMAP on 127.0.0.1:143, LMTP delivery and SASL, and postfix for submission on 587 with AUTH
# through dovecot. Domain example.test, users alice and bob (password "<user>-secret").
# Idempotent: a second run rewrites the configuration and reloads the running servers.
set -euo pipefail


run=/var/lib/meridian-mailserver
users=(alice bob)

if ! dpkg -s dovecot-imapd dovecot-lmtpd postfix >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd dovecot-lmtpd postfix >/dev/null
fi

id vmail >/dev/null 2>&1 || useradd -r -M -s /usr/sbin/nologin vmail

mkdir -p "$run/base" "$run/state" "$run/mail"
chown -R vmail:vmail "$run/mail"

: > "$run/users"
for user in "${users[@]}"; do
  echo "$user@example.test:{PLAIN}$user-secret" >> "$run/users"
done

cat > "$run/dovecot.conf" <<CONF
protocols = imap lmtp
listen = 127.0.0.1
base_dir = $run/base
state_dir = $run/state
log_path = $run/dovecot.log
ssl = no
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
  "inet_interfaces = loopback-only" \
  "smtpd_relay_restrictions = permit_sasl_authenticated,permit_mynetworks,reject_unauth_destination"
postconf -M submission/inet="submission inet n - y - - smtpd -o smtpd_sasl_auth_enable=yes -o smtpd_tls_security_level=none -o smtpd_client_restrictions=permit_sasl_authenticated,reject"

if postfix status >/dev/null 2>&1; then
  postfix reload >/dev/null 2>&1
else
  postfix start >/dev/null 2>&1
fi

# Wait until both servers answer.
for _ in $(seq 1 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null; then
    echo "mail servers ready: IMAP 127.0.0.1:143, submission 127.0.0.1:587 (example.test: ${users[*]})"
    exit 0
  fi
  sleep 0.2
done
echo "mail servers did not start; see $run/dovecot.log and 'postqueue -p'" >&2
exit 1
