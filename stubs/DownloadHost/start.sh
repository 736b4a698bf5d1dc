#!/bin/bash
# Starts the stand-in download host for DownloadSQLForm (run as root):
#   https://downloads.installer-host.example/SQLServer/SQLServer2019.zip
# serving the stand-in SQL Server package (stubs/SQLServerSetup). It adds a hosts entry,
# makes a self-signed certificate and puts it in Mono's user trust store (cert-sync --user).
# Its state (certificate, pid, log) lives in $DOWNLOAD_HOST_DIR (default /tmp/download-host).
set -e
HOST=downloads.installer-host.example
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=${DOWNLOAD_HOST_DIR:-/tmp/download-host}
SETUP="$HERE/../SQLServerSetup/bin/Debug/net48"
SERVER="$HERE/bin/Debug/net48/DownloadHost.exe"
mkdir -p "$STATE/package"
[ -f "$SETUP/Setup.exe" ] || dotnet build -v q "$HERE/../SQLServerSetup/Setup.csproj" >&2
[ -f "$SERVER" ] || dotnet build -v q "$HERE/DownloadHost.csproj" >&2
cp "$SETUP/Setup.exe" "$SETUP/ConfigurationFile.ini" "$STATE/package/"
if [ ! -f "$STATE/host.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$HOST" \
    -addext "subjectAltName=DNS:$HOST" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$STATE/key.pem" -out "$STATE/cert.pem" 2>/dev/null
  openssl pkcs12 -export -in "$STATE/cert.pem" -inkey "$STATE/key.pem" -out "$STATE/host.pfx" \
    -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
# A new certificate of the same name: the first cert-sync only drops the old one, the second adds it.
cert-sync --user "$STATE/cert.pem" >/dev/null
cert-sync --user "$STATE/cert.pem" >/dev/null
grep -q "[[:space:]]$HOST\$" /etc/hosts || echo "127.0.0.1 $HOST" >> /etc/hosts
[ -f "$STATE/pid" ] && kill "$(cat "$STATE/pid")" 2>/dev/null || true
mono "$SERVER" "$STATE/host.pfx" "$STATE/package" 443 > "$STATE/log" 2>&1 &
echo $! > "$STATE/pid"
for i in $(seq 50); do grep -qx ready "$STATE/log" && exit 0; sleep 0.2; done
echo "The download host did not start:" >&2; cat "$STATE/log" >&2; exit 1
