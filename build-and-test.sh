#!/usr/bin/env bash
# Builds every project of Dalvonia.sln into bin/ and runs the xunit tests under Mono.
set -eu
cd "$(dirname "$0")"
dotnet build Dalvonia.sln -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net48*' | head -1)
xml=$(mktemp)
status=0
xvfb-run -a mono "$runner" bin/Dalvonia.Tests.dll -noshadow -xml "$xml" || status=$?
python3 - "$xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $status
