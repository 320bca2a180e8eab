/* Stand-in for the ALVONIX PCIe RX board and its Windows driver (setupapi.dll, cfgmgr32.dll, kernel32.dll).
 * It serves the calls AuthDevice makes. The board is present when ALVONIX_RX_BOARD holds "DNA,RELEASE,KEY"
 * (24, 64 and 32 hex digits); a firmware thread then serves the auth page and answers a challenge with
 * AES-128-CMAC under KEY. Build: gcc -shared -fPIC -o libsetupapi.so board.c -lcrypto -lpthread */
#include <errno.h>
#include <fcntl.h>
#include <openssl/evp.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define AUTH_PAGE 0x2000
#define MAPPED_SIZE 0x3000

static uint32_t dna[3], release[8];
static unsigned char key[16];
static volatile uint32_t *page;

static int parse_hex(const char *text, unsigned char *out, int count) {
    for (int i = 0; i < count; i++) {
        unsigned int byte;
        if (sscanf(text + i * 2, "%2x", &byte) != 1) return 0;
        out[i] = (unsigned char)byte;
    }
    return 1;
}

static uint32_t word(const unsigned char *bytes) {
    return (uint32_t)bytes[0] << 24 | (uint32_t)bytes[1] << 16 | (uint32_t)bytes[2] << 8 | bytes[3];
}

static int present(void) {
    const char *board = getenv("ALVONIX_RX_BOARD");
    unsigned char bytes[44];
    if (!board || strlen(board) != 24 + 1 + 64 + 1 + 32 || board[24] != ',' || board[89] != ',') return 0;
    if (!parse_hex(board, bytes, 12) || !parse_hex(board + 25, bytes + 12, 32) || !parse_hex(board + 90, key, 16)) return 0;
    for (int i = 0; i < 3; i++) dna[i] = word(bytes + i * 4);
    for (int i = 0; i < 8; i++) release[i] = word(bytes + 12 + i * 4);
    return 1;
}

/* setupapi.dll */
intptr_t SetupDiGetClassDevsW(void *guid, void *enumerator, void *window, int flags) { return 1; }

int SetupDiEnumDeviceInterfaces(intptr_t devices, void *info, void *guid, int index, unsigned char *data) {
    if (index > 0 || !present()) { errno = 259; return 0; }
    *(int32_t *)(data + 20) = 1; /* SPINT_ACTIVE */
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(intptr_t devices, void *data, unsigned char *detail, int size, int *needed, unsigned char *info) {
    static const char path[] = "\\\\?\\PCI#ALVONIX_RX#0";
    int length = 4 + (int)sizeof path * 2;
    if (needed) *needed = length;
    if (!detail || size < length) { errno = 122; return 0; }
    for (size_t i = 0; i < sizeof path; i++) ((uint16_t *)(detail + 4))[i] = (unsigned char)path[i];
    if (info) *(uint32_t *)(info + 20) = 1;
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t devices) { return 1; }

/* cfgmgr32.dll */
uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t instance, uint32_t flags) {
    *status = 8; /* DN_STARTED */
    *problem = 0;
    return 0;
}

/* kernel32.dll */
intptr_t CreateFileW(void *path, uint32_t access, int share, void *security, int creation, int flags, void *template) {
    return open("/dev/null", O_RDWR);
}

static void *firmware(void *unused) {
    for (;;) {
        uint32_t command = __atomic_exchange_n(&page[3], 0, __ATOMIC_SEQ_CST);
        if (command == 2) page[2] = 0;
        if (command == 1) {
            unsigned char challenge[80], tag[16];
            size_t length = 0;
            page[2] = 1;
            for (int i = 0; i < 20; i++) {
                uint32_t value = page[4 + i];
                for (int j = 0; j < 4; j++) challenge[i * 4 + j] = (unsigned char)(value >> (24 - j * 8));
            }
            if (!EVP_Q_mac(NULL, "CMAC", NULL, "AES-128-CBC", NULL, key, 16, challenge, 80, tag, 16, &length)) { page[2] = 4; continue; }
            for (int i = 0; i < 4; i++) page[24 + i] = word(tag + i * 4);
            __atomic_store_n(&page[2], 2, __ATOMIC_SEQ_CST);
        }
        usleep(1000);
    }
    return NULL;
}

int DeviceIoControl(intptr_t handle, uint32_t code, void *input, int inputSize, unsigned char *output, int outputSize, int *returned, void *overlapped) {
    pthread_t thread;
    if (code != 0x12C0CC || outputSize < 192 || !present()) return 0;
    unsigned char *bars = mmap(NULL, MAPPED_SIZE, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (bars == MAP_FAILED) return 0;
    page = (volatile uint32_t *)(bars + AUTH_PAGE);
    page[0] = 0x4B444D41u;
    page[1] = 0x00020000u;
    for (int i = 0; i < 3; i++) page[32 + i] = dna[i];
    for (int i = 0; i < 8; i++) page[36 + i] = release[i];
    page[44] = 1; /* role: RX */
    if (pthread_create(&thread, NULL, firmware, NULL) != 0) return 0;
    memset(output, 0, 192);
    *(uint64_t *)output = MAPPED_SIZE;
    *(uint64_t *)(output + 24) = (uint64_t)(uintptr_t)bars;
    *returned = 192;
    return 1;
}
