#!/bin/bash
# Builds the program and its tests, then runs the tests under Mono in a virtual X display.
# The last line says how many tests passed and failed.
set -o pipefail
cd "$(dirname "$0")/.."
dotnet build tests/USBPolygraph2.Tests.csproj -nologo -v q || exit 1
export MONO_IOMAP=all
export XDG_CONFIG_HOME="$(mktemp -d)"      # the tests' own settings, profile and log
runner="$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/bin/Debug/net48/USBPolygraph2.Tests.dll -noshadow -noappdomain -xml tests/bin/results.xml | tee tests/bin/run.log
python3 - <<'PY'
import xml.etree.ElementTree as E
t = E.parse("tests/bin/results.xml").getroot().find("assembly")
print("%s passed, %s failed" % (t.get("passed"), int(t.get("failed")) + int(t.get("errors"))))
PY
