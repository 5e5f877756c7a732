#!/usr/bin/env bash
# Prepara a pasta atual como "Windows" de rascunho para o instalador sob Mono. O codigo cai na pasta
# relativa C:\Windows; o Mono ora abre o caminho com as barras trocadas (C:/Windows/System32/...),
# ora literalmente (pasta "C:\Windows" com o nome "System32\..."). Os arquivos ficam na primeira
# forma e a segunda recebe links para eles: o stand-in do pnputil e um hosts. O stand-in do ipconfig
# (chamado pelo nome, via PATH) vai para bin/, e Desktop/ recebe o atalho.
# Use depois: env "ProgramFiles(x86)=$PWD/ProgramFilesX86" PATH="$PWD/bin:$PATH" XDG_DESKTOP_DIR="$PWD/Desktop" ...
set -euo pipefail
aqui="$(cd "$(dirname "$0")" && pwd)"
mkdir -p 'C:/Windows/System32/drivers/etc' 'C:\Windows' ProgramFilesX86 bin Desktop
cp "$aqui/ipconfig.sh" bin/ipconfig.exe
cp "$aqui/pnputil.sh" 'C:/Windows/System32/pnputil.exe'
chmod +x 'C:/Windows/System32/pnputil.exe'
[ -f 'C:/Windows/System32/drivers/etc/hosts' ] || printf '127.0.0.1       localhost\n' > 'C:/Windows/System32/drivers/etc/hosts'
ln -sfn "$PWD/C:/Windows/System32/pnputil.exe" 'C:\Windows/System32\pnputil.exe'
ln -sfn "$PWD/C:/Windows/System32/drivers/etc/hosts" 'C:\Windows/System32\drivers\etc\hosts'
echo "[OK] Rascunho pronto em $PWD"
