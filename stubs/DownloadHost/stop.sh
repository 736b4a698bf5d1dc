#!/bin/bash
# Stops the stand-in download host that start.sh started.
STATE=${DOWNLOAD_HOST_DIR:-/tmp/download-host}
[ -f "$STATE/pid" ] && kill "$(cat "$STATE/pid")" 2>/dev/null; rm -f "$STATE/pid"
