#!/bin/sh
# STAND-IN do ConfigWin.exe (programa de configuracao do ErgoPC), nao e o programa real. Copiado como
# ergopc_support/ConfigEletro/ConfigWin.exe ao lado do agente, so registra que foi aberto e onde.
msg="[ConfigWin stand-in] aberto em $(pwd) em $(date '+%Y-%m-%d %H:%M:%S') $*"
echo "$msg"
echo "$msg" >> ConfigWin_stand-in.log
