#!/usr/bin/env bash
# Starts DIR/SampleApp.exe, the stand-in for the app being updated, so that UpdateProgress can see it.
# Under Mono on Linux every managed program is listed as "mono-sgen" (Process reads /proc/<pid>/exe),
# so the stand-in runs under a copy of the mono runtime named DIR/sampleapp.exe: it is then listed
# as "sampleapp" from DIR/sampleapp.exe, the app exe's own path as Windows, ignoring case, sees it.
# Usage: stubs/start-app.sh DIR   (DIR holds the built SampleApp.exe; prints nothing, runs in front)
set -e
dir=$(cd "$1" && pwd)
[ -e "$dir/sampleapp.exe" ] || cp "$(readlink -f "$(command -v mono)")" "$dir/sampleapp.exe"
exec "$dir/sampleapp.exe" "$dir/SampleApp.exe"
