#!/usr/bin/env bash
# Builds and starts volli on Linux. The game looks for its UI fonts in the Windows Fonts folder,
# which on Linux is the relative folder Fonts/ of the working directory: this provides it from
# Debian's fonts-liberation under the names the game asks for, then runs the built apphost
# (under xvfb-run where there is no display). Arguments go on to volli (--data-dir, --instance N).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GallaVio/volli.csproj -c Release -v q -nologo
liberation=/usr/share/fonts/truetype/liberation
mkdir -p Fonts
ln -sf "$liberation/LiberationSans-Regular.ttf" Fonts/arial.ttf
ln -sf "$liberation/LiberationSans-Bold.ttf" Fonts/arialbd.ttf
ln -sf "$liberation/LiberationMono-Regular.ttf" Fonts/consola.ttf
ln -sf "$liberation/LiberationMono-Bold.ttf" Fonts/consolab.ttf
volli=GallaVio/bin/Release/net10.0/volli
if [ -n "${DISPLAY:-}" ]; then
    exec "$volli" "$@"
fi
exec xvfb-run -a -s "-screen 0 1920x1080x24" "$volli" "$@"
