#!/usr/bin/env bash
# Makes this machine ready to build, test and start the programs, as root; safe to run again.
# --reload loads every stand-in database afresh; without it only the missing ones are loaded.
# Installs what is missing with apt, points the cloud host names at this machine, starts the
# stand-ins (cloud, MariaDB, Firebird) and writes the registry content that Windows always has.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export CLOUD_STATE_DIR="${CLOUD_STATE_DIR:-/var/lib/valdavik-cloud}"

packages=(mono-complete openssl ca-certificates xvfb xauth mariadb-server odbc-mariadb unixodbc firebird3.0-server imagemagick)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# The cloud host names, on this machine.
for host in uploads.example connect-api.valdavik.example connect-api.vendor.example clients.upload.example clients.upload.vendor.example; do
  grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

# The cloud stand-in, and Mono's trust in its certificate.
mkdir -p "$CLOUD_STATE_DIR"
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
  nohup python3 "$ROOT/stubs/cloud/cloud.py" --state "$CLOUD_STATE_DIR" >> "$CLOUD_STATE_DIR/cloud.log" 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
fi
if ! cmp -s "$CLOUD_STATE_DIR/cert.pem" /usr/local/share/ca-certificates/valdavik-cloud.crt; then
  cp "$CLOUD_STATE_DIR/cert.pem" /usr/local/share/ca-certificates/valdavik-cloud.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

bash "$ROOT/stubs/databases/start.sh" "$@"

# Registry content that Windows always has (in the store that MONO_REGISTRY_PATH names, if set).
csharp -e 'var lm = Microsoft.Win32.Registry.LocalMachine;
  lm.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-18").SetValue("ProfileImagePath", "/root");
  lm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();' >/dev/null
