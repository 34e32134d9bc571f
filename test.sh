#!/usr/bin/env bash
# Builds, starts what run.sh starts, runs the tests in tests/ against it, and stops it again.
set -euo pipefail
cd "$(dirname "$0")"
setsid ./run.sh & runner=$!
trap 'kill -- -$runner 2>/dev/null || true; wait $runner 2>/dev/null || true' EXIT
for i in $(seq 1 120); do
  curl -sf -X POST http://127.0.0.1:8091/MemberService.asmx/GetVersion >/dev/null 2>&1 && break
  kill -0 $runner 2>/dev/null || { echo "run.sh failed"; exit 1; }
  sleep 2
done
dotnet test tests/MemberService.Tests.csproj -nologo
