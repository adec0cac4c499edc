#!/usr/bin/env bash
# Installs what PDFizer needs on Debian (run as root): Mono, libgdiplus and the Liberation fonts,
# copied into Mono's font folder (~/.fonts) under the file names that SimpleFontResolver reads.
set -e
missing=""
for pkg in mono-devel libgdiplus fonts-liberation; do
  dpkg -s "$pkg" >/dev/null 2>&1 || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

fonts="$HOME/.fonts"
src=/usr/share/fonts/truetype/liberation
mkdir -p "$fonts"
while read -r from to; do
  [ -f "$fonts/$to" ] || cp "$src/$from" "$fonts/$to"
done <<'LIST'
LiberationSans-Regular.ttf arial.ttf
LiberationSans-Bold.ttf arialbd.ttf
LiberationSans-Italic.ttf ariali.ttf
LiberationSans-BoldItalic.ttf arialbi.ttf
LiberationSerif-Regular.ttf times.ttf
LiberationMono-Regular.ttf cour.ttf
LIST
