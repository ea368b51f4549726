#!/usr/bin/env bash
# Starts one program under Mono, with the stand-ins it needs, as root:
#   bash scripts/start.sh UploadClient|Updater|LegacyUpdater|BririVo|Setup [ARGUMENTS...]
# The Upload Client folder is $VALDAVIK_HOME/Upload Client (by default /opt/Valdavik), filled from
# bin/ the first time; the Updater installs itself beside it, and the msiexec stand-in into it.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export VALDAVIK_HOME="${VALDAVIK_HOME:-/opt/Valdavik}"
export MSIEXEC_INSTALL_DIR="$VALDAVIK_HOME/Upload Client"
export TASKSCHEDULER_DIR="${TASKSCHEDULER_DIR:-$VALDAVIK_HOME/tasks}"
export MONO_EVENTLOG_TYPE="local:$VALDAVIK_HOME/eventlog"
export MONO_IOMAP=all
export PATH="$ROOT/stubs/msiexec:$PATH"
export LD_LIBRARY_PATH="$MSIEXEC_INSTALL_DIR${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

bash "$ROOT/scripts/setup.sh"
[ -f "$ROOT/bin/UploadClient.exe" ] || dotnet build "$ROOT/Valdavik.sln" -nologo -v q -clp:ErrorsOnly
[ -f "$ROOT/bin/cloud/Upload_Client_Installer.msi" ] || bash "$ROOT/scripts/package.sh"
if [ ! -d "$MSIEXEC_INSTALL_DIR" ]; then
  mkdir -p "$MSIEXEC_INSTALL_DIR"
  cp "$ROOT"/bin/*.exe "$ROOT"/bin/*.dll "$ROOT"/bin/*.config "$MSIEXEC_INSTALL_DIR"/
  cp "$ROOT"/bin/*.so "$MSIEXEC_INSTALL_DIR"/ 2>/dev/null || true
fi

program="${1:?which program: UploadClient, Updater, LegacyUpdater, BririVo or Setup}"
shift
case "$program" in
  LegacyUpdater) exe="$ROOT/bin/ValdavikUpdater/Valdavik Updater.exe" ;;
  Setup)
    exe="$MSIEXEC_INSTALL_DIR/Setup.exe"
    if [ -z "${DISPLAY:-}" ]; then
      export DISPLAY=:99
      pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 & sleep 1; }
    fi ;;
  *) exe="$MSIEXEC_INSTALL_DIR/$program.exe" ;;
esac
exec mono "$exe" "$@"
