#!/usr/bin/env bash
# Installs and starts the test servers the remote-folder tests use, all on 127.0.0.1:
#   - Debian's openssh-server (SFTP) on port 2222, a test account with a password and an
#     agent key (an ssh-agent holding that key listens on a fixed socket);
#   - Debian's vsftpd with TLS: explicit TLS or plain FTP on port 2121, implicit TLS on 2990.
# Run as root; idempotent (a second run reuses keys, account and running servers).
# Prints the settings the tests read, as NAME=value lines (source it: eval "$(.ci/servers.sh)").
set -euo pipefail

state=/var/lib/lantezo-ci
user=lztest
password=lantezo-test-password
ssh_port=2222
ftp_port=2121
ftps_port=2990
agent_sock=$state/agent.sock

log() { echo "servers.sh: $*" >&2; }

need=()
[ -x /usr/sbin/sshd ] || need+=(openssh-server)
[ -x /usr/sbin/vsftpd ] || need+=(vsftpd)
command -v ssh-agent >/dev/null || need+=(openssh-client)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
    log "installing ${need[*]}"
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq >&2
    apt-get install -y -qq --no-install-recommends "${need[@]}" >&2
fi

mkdir -p "$state" /run/sshd /var/run/vsftpd/empty
chmod 700 "$state"

# The test account: a password and, in ~/.ssh/authorized_keys, the agent key.
if ! id "$user" >/dev/null 2>&1; then
    useradd --create-home --shell /bin/bash "$user"
fi
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
mkdir -p "$home/.ssh" "$home/files"
[ -f "$state/agent_key" ] || ssh-keygen -q -t ed25519 -N "" -C "lantezo-ci agent key" -f "$state/agent_key"
cp "$state/agent_key.pub" "$home/.ssh/authorized_keys"
chmod 700 "$home/.ssh"; chmod 600 "$home/.ssh/authorized_keys"
chown -R "$user:$user" "$home/.ssh" "$home/files"

# SSH: host keys of its own and a config of its own, so the machine's sshd (if any) is untouched.
for kind in ed25519 rsa ecdsa; do
    [ -f "$state/ssh_host_${kind}_key" ] || ssh-keygen -q -t "$kind" -N "" -f "$state/ssh_host_${kind}_key"
done
cat > "$state/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port $ssh_port
HostKey $state/ssh_host_ed25519_key
HostKey $state/ssh_host_ecdsa_key
HostKey $state/ssh_host_rsa_key
PidFile $state/sshd.pid
AllowUsers $user
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
PermitRootLogin no
UsePAM no
Subsystem sftp internal-sftp
EOF
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! listening "$ssh_port"; then
    /usr/sbin/sshd -t -f "$state/sshd_config"
    /usr/sbin/sshd -f "$state/sshd_config"
    log "sshd started on 127.0.0.1:$ssh_port"
fi

# The agent holding the test key, on a fixed socket.
agent_rc=0
SSH_AUTH_SOCK=$agent_sock ssh-add -l >/dev/null 2>&1 || agent_rc=$?
if [ "$agent_rc" -eq 2 ]; then # no agent answers on the socket
    rm -f "$agent_sock"
    ssh-agent -a "$agent_sock" >/dev/null
    log "ssh-agent started on $agent_sock"
fi
if ! SSH_AUTH_SOCK=$agent_sock ssh-add -L 2>/dev/null | grep -qF "$(cut -d' ' -f2 "$state/agent_key.pub")"; then
    SSH_AUTH_SOCK=$agent_sock ssh-add -q "$state/agent_key"
fi

# FTP with TLS: a self-signed certificate for 127.0.0.1, two vsftpd instances.
if [ ! -f "$state/ftp.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1" \
        -keyout "$state/ftp.key" -out "$state/ftp.pem" 2>/dev/null
    chmod 600 "$state/ftp.key"
fi
write_vsftpd() { # file port implicit pasv_min pasv_max
    cat > "$1" <<EOF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$2
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
userlist_enable=YES
userlist_deny=NO
userlist_file=$state/vsftpd.users
chroot_local_user=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
seccomp_sandbox=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$4
pasv_max_port=$5
ssl_enable=YES
implicit_ssl=$3
allow_anon_ssl=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
rsa_cert_file=$state/ftp.pem
rsa_private_key_file=$state/ftp.key
xferlog_enable=NO
EOF
}
echo "$user" > "$state/vsftpd.users"
write_vsftpd "$state/vsftpd.conf" "$ftp_port" NO 40000 40049
write_vsftpd "$state/vsftpd-implicit.conf" "$ftps_port" YES 40050 40099
for conf in vsftpd.conf:$ftp_port vsftpd-implicit.conf:$ftps_port; do
    if ! listening "${conf#*:}"; then
        /usr/sbin/vsftpd "$state/${conf%%:*}"
        log "vsftpd started on 127.0.0.1:${conf#*:}"
    fi
done
for port in $ssh_port $ftp_port $ftps_port; do
    for _ in $(seq 50); do listening "$port" && break; sleep 0.1; done
    listening "$port" || { log "nothing listens on 127.0.0.1:$port"; exit 1; }
done

sha256_b64() { openssl dgst -sha256 -binary | openssl base64 -A | tr -d '='; }
echo "LANTEZO_TEST_HOST=127.0.0.1"
echo "LANTEZO_TEST_USER=$user"
echo "LANTEZO_TEST_PASSWORD=$password"
echo "LANTEZO_TEST_HOME=$home"
echo "LANTEZO_SFTP_PORT=$ssh_port"
echo "LANTEZO_SSH_AUTH_SOCK=$agent_sock"
echo "LANTEZO_SSH_HOST_KEY_SHA256=SHA256:$(ssh-keygen -lf "$state/ssh_host_ed25519_key.pub" -E sha256 | awk '{print $2}' | cut -d: -f2)"
echo "LANTEZO_FTP_PORT=$ftp_port"
echo "LANTEZO_FTPS_PORT=$ftps_port"
echo "LANTEZO_FTP_CERT_SHA256=$(openssl x509 -in "$state/ftp.pem" -outform der | openssl dgst -sha256 -hex | awk '{print toupper($2)}')"
