#!/usr/bin/env bash
# Starts the SIEM receiver stand-in, writes the example policy with its port and pin, runs the example host with the
# example data (host options pass through: --seconds N, --console), then prints what the receiver got.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
work="$(mktemp -d)"
export TORRITIX_DATA_FOLDER="${TORRITIX_DATA_FOLDER:-$work/data}"

dotnet build "$root/examples/AgentHost/AgentHost.csproj" -nologo -v q >/dev/null

python3 -u "$root/stubs/siem_receiver.py" --port 0 --out "$work/received.jsonl" --cert-dir "$work/cert" >"$work/receiver.log" 2>&1 &
receiver=$!
trap 'kill $receiver 2>/dev/null || true' EXIT
until grep -q listening "$work/receiver.log"; do sleep 0.2; done
port="$(sed -n 's/^listening on 127.0.0.1:\([0-9]*\)$/\1/p' "$work/receiver.log")"
pin="$(sed -n 's/^pin //p' "$work/receiver.log")"
sed -e "s/__PORT__/$port/g" -e "s|__PIN__|$pin|g" "$root/examples/policy.json" >"$work/policy.json"
echo "SIEM receiver on 127.0.0.1:$port, pin $pin; data folder $TORRITIX_DATA_FOLDER"

mono "$root/examples/AgentHost/bin/Debug/net48/AgentHost.exe" --policy "$work/policy.json" --data "$root/examples/data.json" "$@"

echo "== the SIEM receiver answered:"
grep '"POST' "$work/receiver.log" || true
echo "== the SIEM receiver got:"
cat "$work/received.jsonl" 2>/dev/null || echo "(nothing)"
