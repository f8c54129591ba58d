#!/usr/bin/env bash
# Builds both programs, the stand-ins of stubs/ and the tests, then runs every test under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
here=$PWD
dotnet build tests/Tests.csproj -nologo -v q
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
# The tests' settings, link keys, browser profiles and downloads live in a home of their own.
export HOME=$(mktemp -d)
trap 'rm -rf "$HOME"' EXIT
export WEBVIEW2_STANDIN_BASE="file://$here/stubs/site/"
status=0
bash stubs/run.sh xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/bin/Debug/net48/Tests.dll "$@" \
    -noshadow -parallel none -xml "$HOME/results.xml" || status=$?
sed -n 's/.*<assembly [^>]* passed="\([0-9]*\)" failed="\([0-9]*\)".*/\1 passed, \2 failed/p' "$HOME/results.xml"
exit $status
