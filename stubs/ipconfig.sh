#!/bin/sh
# STAND-IN do ipconfig.exe do Windows (nao mexe na rede): so atende "/flushdns" depois da edicao do hosts.
if [ "$1" = "/flushdns" ]; then
  echo "Cache do DNS Resolver liberado."
  exit 0
fi
echo "Uso (stand-in): ipconfig /flushdns" >&2
exit 1
