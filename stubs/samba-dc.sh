#!/usr/bin/env bash
# Stand-in for the domain controller: Samba's AD DC (a real one, Debian packages samba and
# samba-dsdb-modules), provisioned as a throw-away domain in a temporary folder and listening on
# 127.0.0.1 only. Realm CORP.EXAMPLE.TEST, NetBIOS CORP, base DN DC=corp,DC=example,DC=test,
# account CORP\Administrator with the password below; simple binds are allowed.
#
# Usage: stubs/samba-dc.sh COMMAND [ARGS...]
# Provisions and starts the domain, creates the group of the service's App.config with two users
# in it, runs COMMAND with SAMBA_DC_DIR set to the domain's folder, then stops the domain and
# removes the folder. Exits with COMMAND's status.
set -euo pipefail

ADMIN_PASSWORD='Stand-in.Dc.2026'
GROUP=ExpiringGroup  # the Groups setting of GroupMembershipExpiration.WindowsService/App.config

dir=$(mktemp -d /tmp/samba-dc.XXXXXX)
samba_pid=""
stop() {
    if [ -n "$samba_pid" ]; then
        kill "$samba_pid" 2>/dev/null || true
        wait "$samba_pid" 2>/dev/null || true
    fi
    rm -rf "$dir"
}
trap stop EXIT
# Ctrl+C goes to COMMAND, which stops by itself; the domain is stopped after it.
trap : INT

samba-tool domain provision --realm=CORP.EXAMPLE.TEST --domain=CORP --server-role=dc \
    --dns-backend=NONE --adminpass="$ADMIN_PASSWORD" --targetdir="$dir" \
    --option="interfaces=lo" --option="bind interfaces only=yes" \
    --option="server services=ldap" >"$dir/provision.log" 2>&1 \
    || { cat "$dir/provision.log" >&2; exit 1; }
sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$dir/etc/smb.conf"

db="$dir/private/sam.ldb"
samba-tool group add "$GROUP" -H "$db" >/dev/null
for user in expiring.alice expiring.bob; do
    samba-tool user create "$user" --random-password -H "$db" >/dev/null
done
samba-tool group addmembers "$GROUP" expiring.alice,expiring.bob -H "$db" >/dev/null

# Anonymous binds may read the domain, as a domain member's process can.
samba-tool forest directory_service dsheuristics 0000002 -H "$db" >/dev/null
samba-tool dsacl set -H "$db" --objectdn=DC=corp,DC=example,DC=test --sddl='(A;CI;RPLCLORC;;;AN)' >/dev/null

samba -s "$dir/etc/smb.conf" -i -M single >"$dir/samba.log" 2>&1 &
samba_pid=$!
for _ in $(seq 60); do
    if (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null; then break; fi
    sleep 1
done
(exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null || { cat "$dir/samba.log" >&2; exit 1; }
echo "Domain controller CORP.EXAMPLE.TEST is running on 127.0.0.1 (folder $dir)."

status=0
SAMBA_DC_DIR="$dir" "$@" || status=$?
exit "$status"
