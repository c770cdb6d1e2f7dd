#!/usr/bin/env bash
# Starts the stand-ins from stubs/ on 127.0.0.1, then the program pointed at them
# (under Xvfb when there is no display). Stopping the program stops the stand-ins.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v:q
python3 stubs/pksite/pksite.py --port 8790 --code 12345 --account demo01:pass123 --account demo02:pass456:mfa=246810 &
pids=$!
python3 stubs/account/account_service.py --port 8791 &
pids="$pids $!"
python3 stubs/update/update_service.py --port 8792 --dir "${JND28_PACKAGES:-$(mktemp -d)}" &
pids="$pids $!"
python3 stubs/history/history_source.py --port 8793 &
pids="$pids $!"
export JND28_HISTORY_URL=http://127.0.0.1:8793/jnd/new666.php
export JND28_ACCOUNT_URL=http://127.0.0.1:8791/api/account
export JND28_UPDATE_URL=http://127.0.0.1:8792/update/version.json
export JND28_ROLLBACK_URL=http://127.0.0.1:8792/api/rollback
trap 'kill $pids 2>/dev/null' EXIT
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/JND28Tool.exe; else xvfb-run -a mono src/bin/Debug/net48/JND28Tool.exe; fi
