#!/usr/bin/env bash
# Installs what is missing, starts PostgreSQL, applies db/*.sql, builds, and serves the program
# at http://127.0.0.1:8080/ (fastcgi-mono-server4 behind nginx). scripts/stop.sh stops the host.
# LANDETO_PORT sets another port (the FastCGI socket is that port + 1000).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run"
mkdir -p "$run"
port=${LANDETO_PORT:-8080}
fcgi_port=$((port + 1000))

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v fastcgi-mono-server4 >/dev/null || need+=(mono-fastcgi-server4)
command -v nginx >/dev/null || need+=(nginx-light)
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v vsftpd >/dev/null || need+=(vsftpd)
if ((${#need[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# PostgreSQL: the role and database of src/Web.config, then the schema and the seed
cluster=$(pg_lsclusters -h | head -n 1)
read -r pg_version pg_name _ <<<"$cluster"
pg_ctlcluster "$pg_version" "$pg_name" start 2>/dev/null || true
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
[ "$(psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname='landeto'\"")" = 1 ] ||
  psql_admin "-c \"CREATE ROLE landeto LOGIN PASSWORD 'landeto'\""
[ "$(psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname='landeto'\"")" = 1 ] ||
  psql_admin "-c \"CREATE DATABASE landeto OWNER landeto\""
for f in "$root"/db/schema.sql "$root"/db/seed.sql; do
  PGPASSWORD=landeto psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U landeto -d landeto -f "$f"
done

dotnet build "$root/src/LandeTo.csproj" -nologo -v q

"$root/scripts/stop.sh"

# FTP server of the FTP browsers (the seeded connection FTP_LOCAL): vsftpd on 127.0.0.1:2121, user landetoftp,
# serving $run/ftp; started once, whichever tree starts it first
if ! (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null; then
  id landetoftp >/dev/null 2>&1 || useradd -M -s /bin/bash landetoftp
  usermod -d "$run/ftp" landetoftp
  echo 'landetoftp:landetoftp' | chpasswd
  echo landetoftp >"$run/vsftpd.users"
  mkdir -p "$run/ftp" /var/run/vsftpd/empty
  [ -e "$run/ftp/README.txt" ] || echo "LandeTo FTP" >"$run/ftp/README.txt"
  chown -R landetoftp "$run/ftp"
  cat >"$run/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=2121
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
local_root=$run/ftp
chroot_local_user=YES
allow_writeable_chroot=YES
pasv_address=127.0.0.1
pasv_min_port=2130
pasv_max_port=2160
userlist_enable=YES
userlist_deny=NO
userlist_file=$run/vsftpd.users
pam_service_name=vsftpd
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
vsftpd_log_file=$run/vsftpd.log
CONF
  nohup vsftpd "$run/vsftpd.conf" >"$run/vsftpd.out" 2>&1 &
  echo $! >"$run/vsftpd.pid"
fi

cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run/nginx-body;
    fastcgi_temp_path $run/nginx-fastcgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$port;
        root $root/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$uri;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fcgi_port;
        }
    }
}
CONF
# the host works in .run/: relative paths the code writes to (c:\ibs\log ...) land there, not in the build
cd "$run"
nohup fastcgi-mono-server4 --applications=/:"$root/src" --socket=tcp:127.0.0.1:$fcgi_port \
  >"$run/fastcgi.log" 2>&1 &
echo $! >"$run/fastcgi.pid"
nginx -c "$run/nginx.conf"
for _ in $(seq 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:$port/api/Test || true)
  [ "$code" = 200 ] && { echo "LandeTo serves at http://127.0.0.1:$port/"; exit 0; }
  sleep 1
done
echo "LandeTo did not start; see $run/fastcgi.log" >&2
tail -n 30 "$run/fastcgi.log" >&2
exit 1
