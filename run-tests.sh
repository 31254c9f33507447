#!/usr/bin/env bash
# Builds the solution and runs all tests against a throwaway PostgreSQL cluster.
set -euo pipefail
cd "$(dirname "$0")"

port="${TEST_PG_PORT:-55432}"
data="$(mktemp -d)"
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
[ "$(id -u)" = 0 ] && chown postgres "$data"

as_postgres initdb -A trust -U postgres -D "$data" >/dev/null
as_postgres pg_ctl -D "$data" -o "-p $port -k /tmp -c listen_addresses=localhost" -w -l "$data/log" start >/dev/null
trap 'as_postgres pg_ctl -D "$data" -m fast -w stop >/dev/null; rm -rf "$data"' EXIT

export TEST_POSTGRES="Host=localhost;Port=$port;Username=postgres"
set +e
dotnet test SelneRixNorleZa.sln "$@" | tee "$data/test.log"
status=${PIPESTATUS[0]}
# One closing line for all test projects: "N passed, N failed".
grep -o 'Failed: *[0-9]*, Passed: *[0-9]*' "$data/test.log" \
  | awk -F'[:,] *' '{ failed += $2; passed += $4 } END { printf "tests: %d passed, %d failed\n", passed, failed }'
exit "$status"
