#!/bin/sh
# STAND-IN do pnputil.exe do Windows (nao registra driver nenhum). Copiado como
# C:\Windows\System32\pnputil.exe na pasta de rascunho; aceita "/add-driver INF /install" e a sintaxe
# antiga "-i -a INF", confere que o INF existe e tem [Version], e responde como o Driver Store. Como o
# Windows, publica o pacote como C:\Windows\INF\oemNN.inf na pasta de rascunho (tres niveis acima deste
# arquivo): o arquivo na forma C:/Windows e um link na forma literal C:\Windows, que o auditor le.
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
oem="oem$(cksum < "$inf" | cut -c1-2).inf"
raiz="$(cd "$(dirname "$(readlink -f "$0")")/../../.." && pwd)"
mkdir -p "$raiz/C:/Windows/INF" "$raiz/C:\\Windows/INF"
cp "$inf" "$raiz/C:/Windows/INF/$oem"
ln -sfn "$raiz/C:/Windows/INF/$oem" "$raiz/C:\\Windows/INF/$oem"
echo "Nome publicado: $oem"
exit 0
