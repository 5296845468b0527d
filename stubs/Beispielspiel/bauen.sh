#!/bin/sh
# Stand-in: builds the sample game folder that the update-source stand-in publishes.
# Copies the small files from inhalt/, compiles the game-client stand-in into dro_client.exe
# and generates daten/welt.pak (2 MiB, not committed: 1.25 MiB random, then zeros, so that
# even gzipped it stays over 1 MiB and the launcher takes its large-file path).
#   sh stubs/Beispielspiel/bauen.sh ZIELORDNER
set -e
hier=$(cd "$(dirname "$0")" && pwd)
ziel=${1:?"Aufruf: bauen.sh ZIELORDNER"}
mkdir -p "$ziel"
cp -R "$hier/inhalt/." "$ziel/"
gcc -O2 -o "$ziel/dro_client.exe" "$hier/../dro_client/dro_client.c"
{ head -c 1310720 /dev/urandom; head -c 786432 /dev/zero; } > "$ziel/daten/welt.pak"
echo "Beispielspiel in $ziel"
