#!/usr/bin/env python3
"""STAND-IN dos aparelhos seriais (nao sao os aparelhos reais).

Abre dois pseudo-terminais e cria, na pasta atual, os links COM4 (ECG) e COM3 (ergometro), que o
Mono abre como caminho relativo. Rode o agente com LD_PRELOAD=stubs/lib/libtiocm_pty.so para que o
SerialPort consiga ligar DTR/RTS no pty. Quando o agente fecha uma porta, ela volta aos ajustes
iniciais do script, para que a proxima abertura (ate a de paridade par) ache o pty como na primeira.
  ECG serial:  'I' -> 'I', 'E' -> 'E'; entre 'O' e 'P' envia quadros V3.0 de 14 bytes a 300/s
               (nove amostras S12 empacotadas, nibble de sequencia 0..15 no ultimo byte).
               'B' (zero) e 'C' (mux) dao a linha de base com o offset DC de cada canal, 'U' o
               pulso de 1 mV (+205 contagens); os demais modos dao um ECG sintetico.
               --ecg-mudo-apos S: passados S segundos do 'O' o ECG nao manda mais quadros (cabo solto).
  Ergometro:   imprime em hex cada quadro recebido e responde 0x06 (ACK).
"""
import argparse
import os
import select
import sys
import termios
import time
import tty

OFFSET_DC = [3, -2, 5, 1, -4, 2, 0, -1, 4]


def abrir_pty(nome):
    mestre, escravo = os.openpty()
    tty.setraw(escravo)
    caminho, inicial = os.ttyname(escravo), termios.tcgetattr(escravo)
    os.close(escravo)  # sem ninguem no escravo o mestre acusa POLLHUP: assim se ve o fim de cada sessao
    if os.path.lexists(nome):
        os.remove(nome)
    os.symlink(caminho, nome)
    return mestre, (caminho, inicial)


def restaurar(caminho, inicial):
    # O pty guarda os ajustes da ultima sessao. De volta aos iniciais, o tcsetattr da proxima abertura
    # muda ao menos a velocidade e nao falha quando o pty recusa a paridade (perfil CENTURION_200).
    fd = os.open(caminho, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK)
    termios.tcsetattr(fd, termios.TCSANOW, inicial)
    os.close(fd)


def par_s12(a, b):
    a &= 0xFFF
    b &= 0xFFF
    return bytes([(a >> 4) & 0xFF, ((a & 0x0F) << 4) | ((b >> 8) & 0x0F), b & 0xFF])


class EcgSerial:
    def __init__(self, solto, mudo_apos):
        self.solto = solto
        self.mudo_apos = mudo_apos
        self.modo = "S"
        self.transmitindo = False
        self.t0 = 0.0
        self.enviados = 0
        self.seq = 0

    def amostra(self, k, q):
        s = OFFSET_DC[k]
        if self.modo == "U":
            if k != self.solto:
                s += 205
        elif self.modo not in ("B", "C"):
            fase = q % 240  # 75 bpm a 300 Hz
            if fase < 6:
                s += (fase if fase < 3 else 6 - fase) * 80
            elif 75 <= fase < 105:
                s += 30
        return s

    def quadro(self):
        s = [self.amostra(k, self.enviados) for k in range(9)]
        q = par_s12(s[0], s[1]) + par_s12(s[3], s[4]) + par_s12(s[5], s[6]) + par_s12(s[7], s[8])
        s2 = s[2] & 0xFFF
        q += bytes([(s2 >> 4) & 0xFF, ((s2 & 0x0F) << 4) | self.seq])
        self.seq = (self.seq + 1) & 0x0F
        self.enviados += 1
        return q

    def receber(self, dados):
        resp = b""
        for c in dados:
            ch = chr(c)
            if ch in "IE":
                resp += ch.encode()
            elif ch == "O":
                self.transmitindo, self.t0, self.enviados = True, time.monotonic(), 0
            elif ch == "P":
                self.transmitindo = False
            else:
                self.modo = ch
        return resp

    def devidos(self):
        if not self.transmitindo:
            return b""
        n = int(min(time.monotonic() - self.t0, self.mudo_apos) * 300) - self.enviados
        return b"".join(self.quadro() for _ in range(max(0, n)))


def escrever(fd, dados):
    try:
        os.write(fd, dados)
    except OSError:
        pass  # ninguem com a porta aberta: o aparelho fala sozinho


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--ecg", default="COM4")
    ap.add_argument("--ergometro", default="COM3")
    ap.add_argument("--eletrodo-solto", type=int, default=-1, help="canal 0..8 sem pulso de 1 mV")
    ap.add_argument("--ecg-mudo-apos", type=float, default=float("inf"), help="segundos de fluxo ate o ECG calar")
    args = ap.parse_args()
    ecg_fd, ecg_esc = abrir_pty(args.ecg)
    erg_fd, erg_esc = abrir_pty(args.ergometro)
    escravos, em_sessao = {ecg_fd: ecg_esc, erg_fd: erg_esc}, {ecg_fd: False, erg_fd: False}
    sondagem = select.poll()
    for fd in escravos:
        sondagem.register(fd, select.POLLIN)
    ecg = EcgSerial(args.eletrodo_solto, args.ecg_mudo_apos)
    print("[*] ECG serial em %s e ergometro em %s (pty)" % (args.ecg, args.ergometro), flush=True)
    try:
        while True:
            eventos = dict(sondagem.poll(10))
            prontos = [fd for fd, ev in eventos.items() if ev & select.POLLIN]
            for fd, escravo in escravos.items():
                livre = eventos.get(fd, 0) & select.POLLHUP
                if livre and em_sessao[fd]:
                    restaurar(*escravo)
                em_sessao[fd] = not livre
            if ecg_fd in prontos:
                try:
                    escrever(ecg_fd, ecg.receber(os.read(ecg_fd, 4096)))
                except OSError:
                    pass
            if erg_fd in prontos:
                try:
                    dados = os.read(erg_fd, 4096)
                except OSError:
                    dados = b""
                if dados:
                    print("[ERGOMETRO RX] " + dados.hex(" ").upper(), flush=True)
                    escrever(erg_fd, b"\x06")
            escrever(ecg_fd, ecg.devidos())
            if not all(em_sessao.values()):
                time.sleep(0.01)  # o POLLHUP de uma porta livre nao deixa o poll esperar
    except KeyboardInterrupt:
        pass
    finally:
        for nome in (args.ecg, args.ergometro):
            if os.path.islink(nome):
                os.remove(nome)


if __name__ == "__main__":
    sys.exit(main())
