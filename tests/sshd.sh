#!/bin/bash
# Starts a throwaway OpenSSH server on 127.0.0.1 for WinSCPWrapperTests (run before `dotnet test`).
# It makes a user with a fresh random password, starts sshd with its own config on a free port
# from 2222 up, and writes "host port user password" to /tmp/selterio-sshd/login for the test.
set -eu

DIR=/tmp/selterio-sshd
USERNAME=selterio-ssh

if [ ! -x /usr/sbin/sshd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server >/dev/null
fi

# A server left by an earlier run of this script is stopped by its own pid file.
if [ -f "$DIR/sshd.pid" ]; then
    kill "$(cat "$DIR/sshd.pid")" 2>/dev/null || true
    sleep 1
fi
rm -rf "$DIR"
mkdir -p "$DIR" /run/sshd

id "$USERNAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USERNAME"
PASSWORD=$(head -c 18 /dev/urandom | base64 | tr -d '/+=')
echo "$USERNAME:$PASSWORD" | chpasswd

ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_ed25519"

PORT=2222
while ss -ltn | grep -q "[:.]$PORT "; do
    PORT=$((PORT + 1))
done

cat > "$DIR/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port $PORT
HostKey $DIR/host_ed25519
PidFile $DIR/sshd.pid
AllowUsers $USERNAME
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
UsePAM no
Subsystem sftp /usr/lib/openssh/sftp-server
EOF

/usr/sbin/sshd -f "$DIR/sshd_config" -E "$DIR/sshd.log"

for i in $(seq 1 50); do
    ss -ltn | grep -q "127.0.0.1:$PORT " && break
    sleep 0.1
done
ss -ltn | grep -q "127.0.0.1:$PORT " || { echo "sshd did not start, see $DIR/sshd.log" >&2; exit 1; }

echo "127.0.0.1 $PORT $USERNAME $PASSWORD" > "$DIR/login"
echo "sshd for the tests listens on 127.0.0.1:$PORT (user $USERNAME)"
