#!/usr/bin/env bash
# Stand-in for the launcher's update server: zips a folder of client files into patch.zip, writes
# version.json with its version and SHA-256 beside it, and serves both on 127.0.0.1.
# Usage: serve.sh CLIENT_FILES_DIR VERSION PORT
set -e
out=$(mktemp -d)
(cd "$1" && zip -qr "$out/patch.zip" .)
sum=$(sha256sum "$out/patch.zip" | cut -d' ' -f1)
printf '{"version": "%s", "patch": "patch.zip", "sha256": "%s"}\n' "$2" "$sum" > "$out/version.json"
exec python3 -m http.server "$3" --bind 127.0.0.1 --directory "$out"
