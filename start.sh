#!/usr/bin/env bash
# Starts the program: builds it, starts MonitoringServer on 127.0.0.1 (the port of Settings.json),
# runs the Front stand-in on the built plug-in folder with this terminal's input, then stops the server.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build -nologo -v q Get.Front.SamplePlugin.sln > /dev/null
PLUGIN=Get.Front.SamplePlugin/bin/Debug/net48
DATA=$(mktemp -d)
cp -r stubs/MonitoringServer/data/. "$DATA"
mono stubs/MonitoringServer/bin/Debug/net48/MonitoringServer.exe 5080 "$DATA" &
SERVER=$!
trap 'kill $SERVER; rm -rf "$DATA"' EXIT
sleep 1
mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe "$PLUGIN"
