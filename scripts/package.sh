#!/usr/bin/env bash
# Makes what the cloud stand-in serves from the build in bin/: the update package (the msiexec
# stand-in's own format, a zip of the Upload Client folder's files, whose Updater.exe carries a
# trailing build stamp, so that it is a newer Updater than the one built) and the QBFC installer.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
python3 - "$ROOT/bin" <<'PY'
import glob, os, shutil, sys, time, zipfile
bin_dir = sys.argv[1]
out = os.path.join(bin_dir, "cloud")
os.makedirs(out, exist_ok=True)
with zipfile.ZipFile(os.path.join(out, "Upload_Client_Installer.msi"), "w") as package:
    for path in sorted(glob.glob(os.path.join(bin_dir, "*.exe")) + glob.glob(os.path.join(bin_dir, "*.dll"))):
        name = os.path.basename(path)
        data = open(path, "rb").read()
        if name == "Updater.exe":
            data += b"\0BUILD " + time.strftime("%Y%m%d%H%M%S").encode()
        package.writestr(name, data)
qbfc = os.path.join(bin_dir, "QBFCInstaller.exe")
if os.path.exists(qbfc):
    shutil.copy(qbfc, os.path.join(out, "QBFC13_0Installer.exe"))
PY
