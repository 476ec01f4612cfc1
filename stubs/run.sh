#!/usr/bin/env bash
# Runs the service (run.sh service) or the updater (run.sh updater) in the install folder bin/, built by
# `dotnet build Ged.slnx`, against the stand-in server of this folder on the sample data.
set -e
cd "$(dirname "$0")/.."
url=http://127.0.0.1:${PORT:-18080}/
mono stubs/bin/Debug/net48/Ged.Stub.exe stubs/sample/data.json stubs/sample/www "$url" &
trap "kill $!" EXIT
cd bin
sed -i "s#value=\"https\?://[^/\"]*/#value=\"$url#" Ged.WindowsService.exe.config Ged.Updater.exe.config
mkdir -p Import
sleep 1
if [ "$1" = updater ]; then mono Ged.Updater.exe; else mono-service --no-daemon Ged.WindowsService.exe; fi
