#!/usr/bin/env bash
# Runs all the tests: starts an FTP server (pyftpdlib) and an SSH server (sshd) on 127.0.0.1 for the
# DataProvider tests, hands their connection strings on in FTP_CONNECTION and SFTP_CONNECTION, runs
# dotnet test, and stops both servers by their pid.
set -euo pipefail
cd "$(dirname "$0")/.."
Work=$(mktemp -d)
User=dataprovidertest
Password=dataprovider-test-password
FreePort() { /usr/bin/python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
WaitFor() { for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.2; done; echo "no server on port $1" >&2; exit 1; }
Pids=()
trap 'kill "${Pids[@]}" 2>/dev/null || true; rm -rf "$Work"' EXIT

mkdir -p "$Work/ftp"
FtpPort=$(FreePort)
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$FtpPort" -w -d "$Work/ftp" -u "$User" -P "$Password" >"$Work/ftp.log" 2>&1 &
Pids+=($!)

id "$User" >/dev/null 2>&1 || useradd -m "$User"
echo "$User:$Password" | chpasswd
mkdir -p /run/sshd "$Work/sftp"
chmod 755 "$Work"
chown "$User" "$Work/sftp"
ssh-keygen -q -t ed25519 -N '' -f "$Work/host_key"
SshPort=$(FreePort)
cat >"$Work/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $SshPort
HostKey $Work/host_key
PidFile $Work/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $User
Subsystem sftp internal-sftp
CONFIG
/usr/sbin/sshd -D -e -f "$Work/sshd_config" 2>"$Work/sshd.log" &
Pids+=($!)

WaitFor "$FtpPort"
WaitFor "$SshPort"
export FTP_CONNECTION="provider=ftp;host=127.0.0.1;port=$FtpPort;username=$User;password=$Password;path=/data"
Fingerprint=$(ssh-keygen -l -f "$Work/host_key.pub" | cut -d' ' -f2)
export SFTP_CONNECTION="provider=sftp;host=127.0.0.1;port=$SshPort;username=$User;password=$Password;path=$Work/sftp/data;fingerprint=$Fingerprint"
dotnet test tests/Tests.csproj "$@"
