#!/bin/sh
# STAND-IN do pnputil.exe do Windows (nao registra driver nenhum). Copiado como
# C:\Windows\System32\pnputil.exe na pasta de rascunho; aceita "/add-driver INF /install" e a sintaxe
# antiga "-i -a INF", confere que o INF existe e tem [Version], e responde como o Driver Store.
inf=""
while [ $# -gt 0 ]; do
  case "$1" in
    /add-driver|-a) shift; inf="$1" ;;
  esac
  shift
done
inf=$(printf '%s' "$inf" | tr '\\' '/')   # o Windows aceita as duas barras
if [ -z "$inf" ] || [ ! -f "$inf" ]; then
  echo "Falha ao adicionar o pacote de driver: arquivo INF nao encontrado ($inf)." >&2
  exit 2
fi
if ! grep -qi '^\[Version\]' "$inf"; then
  echo "Falha ao adicionar o pacote de driver: INF invalido ($inf)." >&2
  exit 1
fi
echo "Pacote de driver adicionado com exito: $(basename "$inf")"
echo "Nome publicado: oem$(cksum < "$inf" | cut -c1-2).inf"
exit 0
