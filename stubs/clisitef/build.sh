#!/usr/bin/env bash
# Builds the C stand-ins CliSiTef32I.dll and kernel32.dll (ELF shared libraries) into stubs/clisitef/bin/.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/CliSiTef32I.dll CliSiTef32I.c
gcc -shared -fPIC -O2 -Wall -o bin/kernel32.dll kernel32.c
