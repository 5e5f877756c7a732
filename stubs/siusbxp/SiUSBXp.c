/*
 * STAND-IN de SiUSBXp.dll (Silicon Labs USBXpress) para Linux/Mono: NAO e a biblioteca do fabricante.
 * Construida como libSiUSBXp.so e achada pelo Mono via LD_LIBRARY_PATH, exporta so as chamadas SI_*
 * que SiUsbXpNativeDriver faz e simula UM ECG USB Micromed (VID 14e6, PID 0004):
 *   'I' -> responde 'I'; 'O' inicia e 'P' para o fluxo de quadros de 20 bytes (0x55 0xAA + nove
 *   palavras uint16 LE: ID do canal no nibble alto, ADC 12 bits no resto) a 600 quadros/s;
 *   'B' (zero) da a linha de base com o offset DC de cada canal, 'U' aplica o pulso de 1 mV
 *   (-205 contagens), 'A' volta ao sinal de ECG sintetico.
 * SIUSBXP_ELETRODO_SOLTO=N (0..8) simula o eletrodo do canal N solto: sem pulso de 1 mV.
 * Compilar: gcc -shared -fPIC -O2 -o libSiUSBXp.so SiUSBXp.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define SI_SUCCESS 0x00
#define SI_INVALID_HANDLE 0x01
#define SI_INVALID_PARAMETER 0x06
#define SI_DEVICE_NOT_FOUND 0xFF
#define SERIAL "MMD13D-STUB-0001"
#define BUF_MAX 65536

static int aberto = 0, transmitindo = 0;
static char modo = 'A';
static unsigned char buf[BUF_MAX];
static int buf_len = 0;
static double t_inicio = 0.0;
static long quadros_enviados = 0;
static const int offset_dc[9] = { 3, -2, 5, 1, -4, 2, 0, -1, 4 };

static double agora(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void anexar(const unsigned char *p, int n)
{
    if (buf_len + n > BUF_MAX) return; /* overrun: o aparelho descarta */
    memcpy(buf + buf_len, p, n);
    buf_len += n;
}

/* Amostra ADC do canal k no quadro q conforme o modo atual. */
static int amostra(int k, long q)
{
    int adc = 2048 + offset_dc[k];
    const char *solto = getenv("SIUSBXP_ELETRODO_SOLTO");
    if (modo == 'U') {
        if (!(solto && atoi(solto) == k)) adc -= 205;
    } else if (modo == 'A') {
        long fase = q % 480; /* 75 bpm a 600 Hz */
        if (fase < 12) adc += (int)(fase < 6 ? fase * 40 : (12 - fase) * 40); /* QRS */
        else if (fase >= 150 && fase < 210) adc += 30; /* onda T */
    }
    return adc;
}

/* Gera os quadros vencidos desde o inicio do fluxo. */
static void bombear(void)
{
    if (!transmitindo) return;
    long devidos = (long)((agora() - t_inicio) * 600.0);
    while (quadros_enviados < devidos) {
        unsigned char q[20] = { 0x55, 0xAA };
        for (int k = 0; k < 9; k++) {
            uint16_t w = (uint16_t)((k << 12) | (amostra(k, quadros_enviados) & 0x0FFF));
            q[2 + 2 * k] = (unsigned char)(w & 0xFF);
            q[3 + 2 * k] = (unsigned char)(w >> 8);
        }
        anexar(q, 20);
        quadros_enviados++;
    }
}

int SI_GetNumDevices(uint32_t *num)
{
    if (!num) return SI_INVALID_PARAMETER;
    *num = 1;
    return SI_SUCCESS;
}

int SI_GetProductString(uint32_t dev, char *str, uint32_t opcao)
{
    if (dev != 0) return SI_DEVICE_NOT_FOUND;
    if (!str) return SI_INVALID_PARAMETER;
    switch (opcao) {
    case 0: strcpy(str, SERIAL); break;
    case 1: strcpy(str, "ECG Digital Micromed (stand-in)"); break;
    case 2: strcpy(str, "\\\\?\\usb#vid_14e6&pid_0004#" SERIAL "#{3c5e1462-5695-4e18-876b-f3f3d08aaf18}"); break;
    case 3: strcpy(str, "14E6"); break;
    case 4: strcpy(str, "0004"); break;
    default: return SI_INVALID_PARAMETER;
    }
    return SI_SUCCESS;
}

int SI_Open(uint32_t dev, void **handle)
{
    if (dev != 0) return SI_DEVICE_NOT_FOUND;
    if (!handle) return SI_INVALID_PARAMETER;
    aberto = 1; transmitindo = 0; modo = 'A'; buf_len = 0;
    *handle = (void *)&aberto;
    return SI_SUCCESS;
}

int SI_Close(void *h)
{
    if (h != (void *)&aberto) return SI_INVALID_HANDLE;
    aberto = 0; transmitindo = 0; buf_len = 0;
    return SI_SUCCESS;
}

int SI_SetTimeouts(uint32_t leitura, uint32_t escrita)
{
    (void)leitura; (void)escrita;
    return SI_SUCCESS;
}

int SI_SetBaudRate(void *h, uint32_t baud)
{
    (void)baud;
    return h == (void *)&aberto && aberto ? SI_SUCCESS : SI_INVALID_HANDLE;
}

int SI_FlushBuffers(void *h, unsigned char tx, unsigned char rx)
{
    (void)tx;
    if (h != (void *)&aberto || !aberto) return SI_INVALID_HANDLE;
    if (rx) {
        bombear();
        buf_len = 0;
    }
    return SI_SUCCESS;
}

int SI_CheckRXQueue(void *h, uint32_t *n, uint32_t *status)
{
    if (h != (void *)&aberto || !aberto) return SI_INVALID_HANDLE;
    bombear();
    if (n) *n = (uint32_t)buf_len;
    if (status) *status = buf_len > 0 ? 2 : 0;
    return SI_SUCCESS;
}

int SI_Read(void *h, unsigned char *dst, uint32_t pedir, uint32_t *lidos, void *ov)
{
    (void)ov;
    if (h != (void *)&aberto || !aberto) return SI_INVALID_HANDLE;
    bombear();
    int n = (int)pedir < buf_len ? (int)pedir : buf_len;
    memcpy(dst, buf, n);
    memmove(buf, buf + n, buf_len - n);
    buf_len -= n;
    if (lidos) *lidos = (uint32_t)n;
    return SI_SUCCESS;
}

int SI_Write(void *h, const unsigned char *src, uint32_t n, uint32_t *escritos, void *ov)
{
    (void)ov;
    if (h != (void *)&aberto || !aberto) return SI_INVALID_HANDLE;
    for (uint32_t i = 0; i < n; i++) {
        unsigned char c = src[i];
        bombear();
        if (c == 'I') anexar(&c, 1);
        else if (c == 'O') { transmitindo = 1; t_inicio = agora(); quadros_enviados = 0; }
        else if (c == 'P') transmitindo = 0;
        else if (c == 'A' || c == 'B' || c == 'U') modo = (char)c;
    }
    if (escritos) *escritos = n;
    return SI_SUCCESS;
}
