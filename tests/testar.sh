#!/usr/bin/env bash
# Compila tudo (app, stand-ins, testes) e roda os testes sob o Mono e o Xvfb, num HOME novo:
# o Mono guarda ali o registro (~/.mono/registry) e a LocalApplicationData.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/DranoRex.Testes.csproj
pacotes=${NUGET_PACKAGES:-$HOME/.nuget/packages}
casa=$(mktemp -d "$PWD/tests/obj/casa.XXXXXX")
# O próprio Xvfb escolhe um display livre e diz qual é (-displayfd); sem -auth ele aceita as conexões
# locais, e os testes não dependem de um arquivo de cookie em /tmp.
Xvfb -displayfd 3 -nolisten tcp -screen 0 1400x1000x24 3>"$casa/display" 2>"$casa/xvfb.log" &
xvfb=$!
trap 'kill $xvfb 2>/dev/null; rm -rf "$casa"' EXIT
until [ -s "$casa/display" ]; do
  kill -0 $xvfb 2>/dev/null || { cat "$casa/xvfb.log"; exit 1; }
  sleep 0.1
done
DISPLAY=:$(cat "$casa/display") HOME=$casa XDG_DATA_HOME=$casa/.local/share \
  mono "$pacotes/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/DranoRex.Testes.dll -parallel none -appdomains denied -noshadow
