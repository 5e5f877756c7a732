#!/usr/bin/env bash
# Constroi os stand-ins nativos em stubs/lib: libSiUSBXp.so (ECG USB) e libtiocm_pty.so (DTR/RTS em pty).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -o lib/libSiUSBXp.so siusbxp/SiUSBXp.c
gcc -shared -fPIC -O2 -Wall -o lib/libtiocm_pty.so tiocm/tiocm_pty.c -ldl
