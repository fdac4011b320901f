#!/usr/bin/env bash
# Readies the stand-ins in stubs/ and starts them on loopback ports, runs the command it is given
# with them, then stops what it started, whatever that command's outcome.
#   S3_PORT (4566) and JOBSERVER_PORT (5100) choose the ports; JOBSERVER_DATA (jobserver-data at
#   the repository's root) is the job server stand-in's folder. S3_URL and JOBSERVER_URL are set
#   for the command, and LD_LIBRARY_PATH finds the stubs/win32 libraries.
set -u
stubs=$(cd "$(dirname "$0")" && pwd)
export S3_PORT=${S3_PORT:-4566} JOBSERVER_PORT=${JOBSERVER_PORT:-5100}
export JOBSERVER_DATA=${JOBSERVER_DATA:-$(dirname "$stubs")/jobserver-data}
export S3_URL=http://127.0.0.1:$S3_PORT JOBSERVER_URL=http://127.0.0.1:$JOBSERVER_PORT/

mkdir -p "$stubs/win32/lib"
for library in kernel32 Crypt32; do
    gcc -shared -fPIC -O2 -o "$stubs/win32/lib/lib$library.dll.so" "$stubs/win32/win32.c" || exit 1
done
export LD_LIBRARY_PATH=$stubs/win32/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
(cd "$stubs/s3" && npm ci --no-audit --no-fund --loglevel=error) || exit 1

pids=""
trap 'kill $pids 2>/dev/null; wait $pids 2>/dev/null' EXIT
node "$stubs/s3/server.js" & pids="$pids $!"
node "$stubs/JobServer/server.mjs" & pids="$pids $!"
for port in "$S3_PORT" "$JOBSERVER_PORT"; do
    for attempt in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        [ "$attempt" = 100 ] && { echo "no stand-in answers on port $port" >&2; exit 1; }
        sleep 0.2
    done
done

"$@"
