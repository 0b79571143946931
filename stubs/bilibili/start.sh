#!/usr/bin/env bash
# Starts the stand-in of the site's live servers and the chat robot API (server.py), after the
# set-up it needs once: the site's host names mapped to 127.0.0.1 in /etc/hosts, and a local CA with
# a certificate for those names, trusted by the system and by Mono (ca-certificates-mono). Run as root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=/var/lib/bilibili-standin
names=(live.bilibili.com api.live.bilibili.com passport.bilibili.com livecmt-1.bilibili.com livecmt-2.bilibili.com openapi.tuling123.com)
mkdir -p "$state"

grep -q "# bilibili-standin" /etc/hosts || echo "127.0.0.1 ${names[*]} # bilibili-standin" >> /etc/hosts

if [ ! -f "$state/server.key" ] || ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/bilibili-standin.crt; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=bilibili stand-in CA" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  san=$(printf 'DNS:%s,' "${names[@]}"); san=${san%,}
  openssl req -newkey rsa:2048 -nodes -subj "/CN=live.bilibili.com" \
    -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 3650 -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san") \
    -out "$state/server.crt" 2>/dev/null
  cp "$state/ca.crt" /usr/local/share/ca-certificates/bilibili-standin.crt
  update-ca-certificates >/dev/null 2>&1
fi

# The ports are shared: the stand-in started last time, by the id saved then, goes first.
[ -f "$state/server.pid" ] && kill "$(cat "$state/server.pid")" 2>/dev/null && sleep 0.5
nohup python3 "$here/server.py" "$state/server.crt" "$state/server.key" > "$state/server.log" 2>&1 &
echo $! > "$state/server.pid"
for _ in $(seq 1 50); do
  grep -q "stand-in ready" "$state/server.log" && exit 0
  sleep 0.2
done
cat "$state/server.log" >&2
exit 1
