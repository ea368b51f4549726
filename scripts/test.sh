#!/usr/bin/env bash
# Builds every part and runs all tests under Mono, on a clean checkout, as root:
#   bash scripts/test.sh
# Ends with the line "N passed, N failed".
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$ROOT"

# The tests keep their own registry, event log and task folder.
export TEST_HOME="${TEST_HOME:-/tmp/valdavik-tests}"
rm -rf "$TEST_HOME"; mkdir -p "$TEST_HOME"
export MONO_REGISTRY_PATH="$TEST_HOME/registry"
export MONO_EVENTLOG_TYPE="local:$TEST_HOME/eventlog"
export MONO_IOMAP=all
export TASKSCHEDULER_DIR="$TEST_HOME/tasks"
export DENTRIX_API_STATE="$TEST_HOME/dentrix-api"
# The native Dentrix API stand-in and the msiexec stand-in.
export LD_LIBRARY_PATH="$ROOT/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$ROOT/stubs/msiexec:$PATH"

bash scripts/setup.sh --reload
# The Setup Wizard's tests show it on a display of Xvfb's.
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 & sleep 1; }
fi
dotnet build Valdavik.sln -nologo -v q -clp:ErrorsOnly
bash scripts/package.sh

runner="$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)"
set +e
mono "$runner" bin/tests/Valdavik.Tests.dll -parallel none -noshadow -xml "$TEST_HOME/results.xml" "$@"
code=$?
set -e
python3 - "$TEST_HOME/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
totals = [(int(a.get("passed", 0)), int(a.get("failed", 0)) + int(a.get("errors", 0))) for a in ET.parse(sys.argv[1]).getroot().iter("assembly")]
print("%d passed, %d failed" % (sum(t[0] for t in totals), sum(t[1] for t in totals)))
PY
exit $code
