#!/usr/bin/env bash
# Builds and runs the tests against a test OpenSSH server on 127.0.0.1 that this script starts
# (own config, host key and port, a test user with a password and a key) and stops at the end.
set -eu
cd "$(dirname "$0")/.."
tmp=$(mktemp -d)
chmod 755 "$tmp"  # sshd reads the authorized key as the test user
trap 'kill $(cat "$tmp/sshd.pid" 2>/dev/null) 2>/dev/null; rm -rf "$tmp"' EXIT

export RMC_TEST_USER=rmctest
export RMC_TEST_PASS=$(head -c 12 /dev/urandom | od -An -tx1 | tr -d ' \n')
export RMC_TEST_KEY=$tmp/user_key
export RMC_TEST_PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
id "$RMC_TEST_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$RMC_TEST_USER"
echo "$RMC_TEST_USER:$RMC_TEST_PASS" | chpasswd
ssh-keygen -q -N "" -t ed25519 -f "$tmp/host_key"
ssh-keygen -q -N "" -t ed25519 -f "$RMC_TEST_KEY"
cat > "$tmp/sshd_config" <<CONFIG
Port $RMC_TEST_PORT
ListenAddress 127.0.0.1
HostKey $tmp/host_key
PidFile $tmp/sshd.pid
AuthorizedKeysFile $RMC_TEST_KEY.pub
StrictModes no
PasswordAuthentication yes
UsePAM no
CONFIG
mkdir -p /run/sshd
/usr/sbin/sshd -f "$tmp/sshd_config"

xvfb-run -a dotnet test tests --blame-hang-timeout 2min
