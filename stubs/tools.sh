#!/usr/bin/env bash
# Stand-in for the Windows downloads of Engine.Setup (this machine has no internet and runs no
# Windows tools): fills the tools/ folder beside the program with Debian's yt-dlp, gallery-dl and
# ffmpeg and npm's deno, under the .exe names Engine looks for (ffmpeg and ffprobe under their
# plain names too), and writes tools/versions.txt.
# yt-dlp.exe is a small wrapper: Debian's yt-dlp is too old for --no-quiet, so it drops that one
# option and hands the rest on.
#   bash stubs/tools.sh [folder]      (default src/Renravex/bin/Debug/net48/tools)
set -euo pipefail
dir=$(mkdir -p "${1:-src/Renravex/bin/Debug/net48/tools}" && cd "${1:-src/Renravex/bin/Debug/net48/tools}" && pwd)
if ! command -v yt-dlp >/dev/null || ! command -v gallery-dl >/dev/null || ! command -v ffmpeg >/dev/null; then
  apt-get install -y yt-dlp gallery-dl ffmpeg
fi
[ -x "$dir/deno/node_modules/deno/deno" ] || npm install --silent --prefix "$dir/deno" deno
cat > "$dir/yt-dlp.exe" <<'SH'
#!/bin/sh
# Stand-in for yt-dlp.exe: Debian's yt-dlp without --no-quiet, which it is too old for.
for a; do shift; [ "$a" = --no-quiet ] || set -- "$@" "$a"; done
exec yt-dlp "$@"
SH
chmod +x "$dir/yt-dlp.exe"
# Engine hands yt-dlp this folder as --ffmpeg-location, where Linux's yt-dlp looks for the plain names.
for f in ffmpeg ffprobe; do ln -sf "$(command -v $f)" "$dir/$f.exe"; ln -sf "$(command -v $f)" "$dir/$f"; done
ln -sf "$(command -v gallery-dl)" "$dir/gallery-dl.exe"
ln -sf "$dir/deno/node_modules/deno/deno" "$dir/deno.exe"
printf 'yt-dlp=%s\ndeno=v%s\ngallery-dl=v%s\n' "$(yt-dlp --version)" \
  "$("$dir/deno.exe" --version | head -1 | cut -d' ' -f2)" "$(gallery-dl --version)" > "$dir/versions.txt"
echo "tools ready in $dir"
