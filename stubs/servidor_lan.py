#!/usr/bin/env python3
"""STAND-IN do servidor LAN WelreTec (nao e o servidor real).

Servidor simples em 127.0.0.1 para o agente conversar durante testes e uso local:
  GET  /api/health                      -> {"ok": true}
  GET  /api/ergopc13/instalador-info    -> versao, SHA-256 e tamanho calculados do arquivo --agente
  GET  /instalador/ergopc13/agente      -> os bytes do arquivo --agente
  POST /api/ergopc13/telemetria-lan     -> descomprime raw_frames_z64 (ZLIB64), conta quadros por
                                           formato_quadro e responde quadros_processados; entrega uma
                                           vez o esteira_comando enfileirado e, com --push-autoupdate,
                                           o envelope agente_autoupdate ate o agente ser baixado.
  POST /stub/esteira-comando            -> enfileira (corpo JSON) o comando para a proxima resposta.
Nao comanda nada por conta propria e nao calcula frequencia cardiaca.
"""
import argparse
import base64
import hashlib
import json
import signal
import sys
import threading
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BYTES_POR_QUADRO = {"USB_20B_600HZ": 20, "SERIAL_14B_300HZ": 14, "SOMENTE_ERGOMETRO": 0}


class Estado:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Lock()
        self.comando = None
        self.cmd_seq = 0
        self.lotes = 0
        self.quadros = {}
        self.push_pendente = args.push_autoupdate

    def agente(self):
        with open(self.args.agente, "rb") as f:
            dados = f.read()
        sha = self.args.sha256 or hashlib.sha256(dados).hexdigest().upper()
        return dados, sha


def log(msg):
    print(msg, flush=True)


class Tratador(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        pass

    def responder(self, codigo, corpo, tipo="application/json"):
        if isinstance(corpo, (dict, list)):
            corpo = json.dumps(corpo).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def do_GET(self):
        est = self.server.estado
        caminho = self.path.split("?")[0]
        if caminho == "/api/health":
            self.responder(200, {"ok": True, "servico": "stand-in servidor LAN"})
        elif caminho == "/api/ergopc13/instalador-info":
            dados, sha = est.agente()
            self.responder(200, {"ok": True, "versao": est.args.versao, "disponivel": True,
                                 "agente_disponivel": True, "agente_sha256": sha,
                                 "agente_tamanho_bytes": len(dados),
                                 "url_agente_relativa": "/instalador/ergopc13/agente"})
        elif caminho == "/instalador/ergopc13/agente":
            dados, _ = est.agente()
            est.push_pendente = False
            log("[*] Agente baixado (%d bytes)" % len(dados))
            self.responder(200, dados, "application/octet-stream")
        else:
            self.responder(404, {"ok": False, "erro": "rota desconhecida"})

    def corpo_json(self):
        n = int(self.headers.get("Content-Length") or 0)
        return json.loads(self.rfile.read(n).decode("utf-8") or "{}")

    def do_POST(self):
        est = self.server.estado
        caminho = self.path.split("?")[0]
        try:
            corpo = self.corpo_json()
        except ValueError as e:
            self.responder(400, {"ok": False, "erro": "JSON invalido: %s" % e})
            return
        if caminho == "/stub/esteira-comando":
            with est.lock:
                est.cmd_seq += 1
                corpo.setdefault("cmd_seq", est.cmd_seq)
                est.cmd_seq = max(est.cmd_seq, int(corpo["cmd_seq"]))
                est.comando = corpo
            log("[*] esteira_comando enfileirado: %s" % json.dumps(corpo))
            self.responder(200, {"ok": True, "cmd_seq": corpo["cmd_seq"]})
            return
        if caminho != "/api/ergopc13/telemetria-lan":
            self.responder(404, {"ok": False, "erro": "rota desconhecida"})
            return
        formato = corpo.get("formato_quadro") or ""
        z64 = corpo.get("raw_frames_z64") or ""
        if z64.startswith("ZLIB64:"):
            z64 = z64[7:]
        try:
            bruto = zlib.decompress(base64.b64decode(z64)) if z64 else b""
        except (ValueError, zlib.error) as e:
            self.responder(400, {"ok": False, "erro": "raw_frames_z64 invalido: %s" % e})
            return
        tam = BYTES_POR_QUADRO.get(formato, 0)
        quadros = len(bruto) // tam if tam else 0
        resp = {"ok": True, "quadros_processados": quadros, "bytes_recebidos": len(bruto)}
        with est.lock:
            est.lotes += 1
            est.quadros[formato] = est.quadros.get(formato, 0) + quadros
            total = est.quadros[formato]
            lote = est.lotes
            if est.comando is not None:
                resp["esteira_comando"] = est.comando
                log("[*] esteira_comando entregue no lote #%d" % lote)
                est.comando = None
        if est.push_pendente:
            dados, sha = est.agente()
            resp["agente_autoupdate"] = {"atualizar_agora": True, "versao_alvo": est.args.versao,
                                         "agente_sha256": sha, "agente_tamanho_bytes": len(dados),
                                         "url_agente": "/instalador/ergopc13/agente"}
        if lote == 1 or lote % 10 == 0:
            et = corpo.get("esteira_telemetria") or {}
            log("[LOTE #%03d] estacao=%s formato=%s quadros=%d total=%d esteira=%s %s km/h" % (
                lote, corpo.get("estacao_id"), formato, quadros, total,
                et.get("estado", "--"), et.get("velocidade_atual_kmh", "--")))
        self.responder(200, resp)


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--porta", type=int, required=True)
    ap.add_argument("--agente", required=True, help="arquivo do agente oferecido para atualizacao")
    ap.add_argument("--versao", required=True, help="versao anunciada para esse arquivo")
    ap.add_argument("--sha256", default="", help="anuncia este SHA-256 em vez do calculado")
    ap.add_argument("--push-autoupdate", action="store_true", help="manda agente_autoupdate em cada lote ate o agente ser baixado")
    args = ap.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", args.porta), Tratador)
    srv.estado = Estado(args)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    log("[*] Stand-in do servidor LAN em http://127.0.0.1:%d (agente v%s)" % (args.porta, args.versao))
    try:
        srv.serve_forever()
    except (KeyboardInterrupt, SystemExit):
        pass
    finally:
        est = srv.estado
        log("[*] Resumo: %d lotes, quadros por formato: %s" % (est.lotes, json.dumps(est.quadros)))


if __name__ == "__main__":
    sys.exit(main())
