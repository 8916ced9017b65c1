#!/usr/bin/env bash
# Compila tudo (app, stand-ins, testes) e roda os testes sob o Mono e o Xvfb, num HOME novo:
# o Mono guarda ali o registro (~/.mono/registry) e a LocalApplicationData.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/DranoRex.Testes.csproj
pacotes=${NUGET_PACKAGES:-$HOME/.nuget/packages}
casa=$(mktemp -d)
trap 'rm -rf "$casa"' EXIT
HOME=$casa XDG_DATA_HOME=$casa/.local/share xvfb-run -a -s "-screen 0 1400x1000x24" \
  mono "$pacotes/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/DranoRex.Testes.dll -parallel none -appdomains denied -noshadow
