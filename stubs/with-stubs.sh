#!/usr/bin/env bash
# Runs COMMAND under Xvfb with the stand-ins: the activation site server on 127.0.0.1 (reached through
# http_proxy) and the mono-webkit browser engine. Build first (dotnet build).
# ACTIVATION_SERVER_PORT picks the port; the server's output also goes to ACTIVATION_SERVER_LOG.
set -u
here=$(cd "$(dirname "$0")" && pwd)
port=${ACTIVATION_SERVER_PORT:-8917}
export ACTIVATION_SERVER_LOG=${ACTIVATION_SERVER_LOG:-$(mktemp)}

mono "$here/ActivationServer/bin/Debug/net48/ActivationServer.exe" "$port" > >(tee -a "$ACTIVATION_SERVER_LOG") &
server=$!
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.2
done

export http_proxy="http://127.0.0.1:$port" no_proxy="localhost,127.0.0.1"
export MONO_BROWSER_ENGINE=webkit MONO_PATH="$here/mono-webkit/bin/Debug/net48${MONO_PATH:+:$MONO_PATH}"
xvfb-run -a "$@"
status=$?

kill "$server"
exit $status
