#!/usr/bin/env bash
# Construit toute la solution et lance tous les tests : net10.0 par dotnet test, net48 sous Mono et Xvfb.
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build GameLauncher.slnx -nologo -v q || exit 1

log=$(mktemp)
status=0
for proj in $(grep -o 'tests/[^"]*\.csproj' GameLauncher.slnx); do
  if grep -q '<TargetFramework>net48<' "$proj"; then
    name=$(basename "$proj" .csproj)
    dll=$(ls "$(dirname "$proj")"/bin/Debug/net48/$name.{dll,exe} 2>/dev/null | head -n 1)
    runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono "$runner" "$dll" 2>&1 | tee -a "$log" || status=1
  else
    dotnet test "$proj" --no-build -nologo 2>&1 | tee -a "$log" || status=1
  fi
done

# Ligne de bilan commune : « N passed, N failed ».
python3 - "$log" <<'PY'
import re, sys
text = open(sys.argv[1], encoding="utf-8", errors="replace").read()
passed = failed = 0
for m in re.finditer(r"Failed:\s*(\d+),\s*Passed:\s*(\d+)", text):
    failed += int(m.group(1)); passed += int(m.group(2))
for m in re.finditer(r"Total:\s*(\d+),\s*Errors:\s*(\d+),\s*Failed:\s*(\d+),\s*Skipped:\s*(\d+)", text):
    t, e, f, s = map(int, m.groups())
    failed += f + e; passed += t - f - s
print(f"{passed} passed, {failed} failed")
PY
exit $status
