/* Stand-in for FlashMagicARMCortex.dll, Flash Magic's native engine, and for the LPC4370 behind it.
 * A plain model, not Flash Magic: it keeps one connection and the chip's flash banks, EEPROM, FAIM,
 * protection bits and password in memory, reads Intel HEX files, and takes the time the connection's
 * baud rate gives (10 bits a byte) to write and read. connect, start_bootloader and the raw calls do
 * real I/O on the named port (a serial port or pseudo-terminal). ALRILIX.FlashMagic.ARMCortex.csproj
 * builds it with gcc. Result codes agree with ALRILIX.FlashMagic.Common (Errors, FMErrors); -1 is any
 * other error.
 * Page lists (erase_pages, erase_eeprom_pages) are page numbers ended by -1. */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define OK 1
#define ISBLANK 2
#define NOTBLANK 3
#define CANCELLED -20
#define READ_FAILED -8
#define NOT_FOUND -2
#define NOT_VALID_USER_CODE -17
#define FAIL -1

#define BANK (512 * 1024)
#define SECTOR 4096
#define SECTORS (BANK / SECTOR)
#define PAGE 512
#define EEPROM 16384
#define EEPAGE 128
#define BOOT 65536
#define FAIM 256
#define ALL_SECTORS 0xFFFF
#define ERASE_CHIP -3
#define CHUNK 256
#define DEFAULT_SHORT_TIMEOUT 250  /* ms, transmit */
#define DEFAULT_LONG_TIMEOUT 1000  /* ms, receive */

enum { ERASING_BLOCK = 1, ERASING_DEVICE, PROGRAMMING, CHECKSUMS, FILLING_MEMORY, VERIFYING, READING, ERASING_PAGE };

#pragma pack(push, 1)
typedef struct { int result; unsigned char data[128]; char details[400]; } RESULTS;
typedef struct {
    int baudrate, halfduplex, highspeed, hwconfig, interfacetype, hwt1, hwt2, maxbaudrate, osc;
    char port[256];
    int selecteddevice, usinginterface, flashbank, protocoloptions, postopendelay;
    char bootloaderpath[256];
} COMOPTIONS;
#pragma pack(pop)

typedef int (*PROGRESS)(int status, unsigned value, unsigned value2, void *param);

static RESULTS res;
static unsigned char flash[2][BANK], eeprom[EEPROM], boot[BOOT], faim[FAIM], img[BANK], used[BANK];
static struct {
    int ready, fd, rawfd, baud, device, bank, active, configprotected, pwlen, softice, resettype, abretries;
    unsigned shorttimeout, longtimeout, bootvector, config, resetaddress, resetoptions, abread, abwrite;
    unsigned char security[96], addl[3], eesecurity[96], status, clocks, password[128];
    char port[256];
    FILE *debug;
    volatile int cancelreceive;
} s = { 0, -1, -1, 115200, 0, 0, 0, 0, 0, 0, 0, 0, DEFAULT_SHORT_TIMEOUT, DEFAULT_LONG_TIMEOUT };

static RESULTS *ret(int code, const char *fmt, ...) {
    res.result = code;
    if (fmt) {
        va_list ap;
        va_start(ap, fmt);
        vsnprintf(res.details, sizeof res.details, fmt, ap);
        va_end(ap);
    }
    return &res;
}

/* every entry starts here: clears the result, writes the debug line, erases a new chip */
static void begin(const char *name) {
    memset(&res, 0, sizeof res);
    if (s.debug) { fprintf(s.debug, "%s\n", name); fflush(s.debug); }
    if (!s.ready) {
        memset(flash, 0xFF, sizeof flash); memset(eeprom, 0xFF, sizeof eeprom);
        memset(boot, 0xFF, sizeof boot); memset(faim, 0xFF, sizeof faim);
        s.ready = 1;
    }
}

#define CONNECTED if (s.fd < 0) return ret(FAIL, "Not connected")
#define BE32(v) (res.data[0] = (v) >> 24, res.data[1] = (v) >> 16, res.data[2] = (v) >> 8, res.data[3] = (v))

static int openport(const char *port, int baud) {
    int fd = open(port ? port : "", O_RDWR | O_NOCTTY);
    struct termios t;
    if (fd >= 0 && tcgetattr(fd, &t) == 0) {
        cfmakeraw(&t);
        cfsetspeed(&t, baud >= 115200 ? B115200 : baud >= 57600 ? B57600 : baud >= 38400 ? B38400 : baud >= 19200 ? B19200 : B9600);
        tcsetattr(fd, TCSANOW, &t);
    }
    return fd;
}

static int writeall(int fd, const unsigned char *buf, unsigned n) {
    struct pollfd pf = { fd, POLLOUT, 0 };
    while (n > 0) {
        if (poll(&pf, 1, s.shorttimeout) <= 0) return -1;
        ssize_t w = write(fd, buf, n);
        if (w < 0) return -1;
        buf += w; n -= w;
    }
    return 0;
}

/* takes the time that `bytes` take at the baud rate, then reports; 0 back from the callback cancels */
static int tick(PROGRESS p, void *param, int status, unsigned value, unsigned value2, unsigned bytes) {
    if (bytes && s.baud > 0) {
        long ns = (long)(bytes * 10.0 / s.baud * 1e9);
        struct timespec t = { ns / 1000000000, ns % 1000000000 };
        nanosleep(&t, NULL);
    }
    return p ? p(status, value, value2, param) : 1;
}

static int hex(char c) { return c <= '9' ? c - '0' : (c | 32) - 'a' + 10; }

/* reads an Intel HEX file into img/used, addresses modulo size; sets the error result and returns -1 */
static int loadhex(const char *path, unsigned size, unsigned *count) {
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    char line[1024];
    unsigned base = 0, n = 0, i;
    if (!f) { ret(FAIL, "Cannot open file %s", path ? path : ""); return -1; }
    memset(used, 0, size);
    *count = 0;
    while (fgets(line, sizeof line, f)) {
        unsigned char b[300], sum = 0;
        char *p = line;
        int len = 0;
        n++;
        while (isspace((unsigned char)*p)) p++;
        if (!*p) continue;
        if (*p++ == ':')
            for (; isxdigit((unsigned char)p[0]) && isxdigit((unsigned char)p[1]) && len < 300; p += 2) b[len++] = hex(p[0]) << 4 | hex(p[1]);
        if (len < 5 || len != b[0] + 5) { fclose(f); ret(FAIL, "Bad record in %s at line %u", path, n); return -1; }
        for (i = 0; i < (unsigned)len; i++) sum += b[i];
        if (sum) { fclose(f); ret(FAIL, "Checksum error in %s at line %u", path, n); return -1; }
        if (b[3] == 0) {
            for (i = 0; i < b[0]; i++) {
                unsigned o = (base + (b[1] << 8 | b[2]) + i) % size;
                *count += !used[o];
                used[o] = 1;
                img[o] = b[4 + i];
            }
        }
        else if (b[3] == 1) break;
        else if (b[3] == 2 && b[0] == 2) base = (b[4] << 8 | b[5]) << 4;
        else if (b[3] == 4 && b[0] == 2) base = (unsigned)(b[4] << 8 | b[5]) << 16;
    }
    fclose(f);
    return 0;
}

/* writes a hex file's bytes into mem; flash bits only go from 1 to 0, as on the chip */
static RESULTS *writehex(const char *path, unsigned char *mem, unsigned size, int isflash, PROGRESS p, void *param) {
    unsigned total, left, o, pending = 0;
    CONNECTED;
    if (loadhex(path, size, &total)) return &res;
    left = total;
    if (!tick(p, param, PROGRAMMING, left, total, 0)) return ret(CANCELLED, "Operation cancelled");
    for (o = 0; o < size; o++) {
        if (!used[o]) continue;
        mem[o] = isflash ? mem[o] & img[o] : img[o];
        left--;
        if (++pending == CHUNK || left == 0) {
            if (!tick(p, param, PROGRAMMING, left, total, pending)) return ret(CANCELLED, "Operation cancelled");
            pending = 0;
        }
    }
    return ret(OK, NULL);
}

static unsigned crc32(const unsigned char *d, unsigned n) {
    unsigned c = 0xFFFFFFFF, k;
    while (n--) for (c ^= *d++, k = 0; k < 8; k++) c = c >> 1 ^ (0xEDB88320 & -(c & 1));
    return ~c;
}

static int bank(unsigned block, unsigned *start, unsigned *n) {
    if (block == ALL_SECTORS) { *start = 0; *n = BANK; return 1; }
    *start = block * SECTOR; *n = SECTOR;
    return block < SECTORS;
}

static RESULTS *readout(unsigned start, unsigned end, unsigned char *buf, FILE *f, PROGRESS p, void *param) {
    unsigned total = end - start + 1, done, o;
    CONNECTED;
    if (end < start) return ret(FAIL, "End address is below start address");
    for (done = 0; done < total; done++) {
        o = (start + done) % BANK;
        if (buf) buf[done] = flash[s.bank][o];
        if (f) fputc(flash[s.bank][o], f);
        if ((done + 1) % CHUNK == 0 || done + 1 == total)
            if (!tick(p, param, READING, done + 1, total, done % CHUNK + 1)) return ret(CANCELLED, "Operation cancelled");
    }
    return ret(OK, NULL);
}

static RESULTS *erasepages(int *pages, unsigned char *mem, unsigned size, unsigned pagesize, PROGRESS p, void *param) {
    CONNECTED;
    for (; pages && *pages >= 0; pages++) {
        if ((unsigned)*pages >= size / pagesize) return ret(FAIL, "Page %d is out of range", *pages);
        memset(mem + *pages * pagesize, 0xFF, pagesize);
        if (!tick(p, param, ERASING_PAGE, *pages, 0, 0)) return ret(CANCELLED, "Operation cancelled");
    }
    return ret(OK, NULL);
}

static RESULTS *setbits(unsigned char *dst, const int *bits, int n) {
    int i;
    CONNECTED;
    for (i = 0; i < n; i++) dst[i] = bits ? bits[i] : 0;
    return ret(OK, NULL);
}

static RESULTS *getbits(const unsigned char *src, int n) {
    CONNECTED;
    memcpy(res.data, src, n);
    return ret(OK, NULL);
}

static const char *devicename(void) {
    static char name[32];
    if (s.device == 4370) return "LPC4370FET256";
    snprintf(name, sizeof name, "device %d", s.device);
    return name;
}

RESULTS *_fm_version(void) { begin("version"); return ret(OK, "1.0 (stand-in)"); }
RESULTS *_fm_longversion(void) { begin("longversion"); return ret(OK, "Flash Magic ARM Cortex stand-in 1.0, a model of the engine and chip"); }

RESULTS *_fm_connect(COMOPTIONS *o, int size) {
    begin("connect");
    if (!o || size < (int)sizeof(COMOPTIONS)) return ret(FAIL, "Bad options");
    if (s.fd >= 0) close(s.fd);
    s.fd = openport(o->port, o->baudrate);
    if (s.fd < 0) return ret(NOT_FOUND, "Cannot open %.256s: %s", o->port, strerror(errno));
    snprintf(s.port, sizeof s.port, "%s", o->port);
    s.baud = o->baudrate > 0 ? o->baudrate : 115200;
    s.device = o->selecteddevice;
    s.bank = o->flashbank & 1;
    BE32((unsigned)s.baud);
    return ret(OK, NULL);
}

RESULTS *_fm_disconnect(void) {
    begin("disconnect");
    if (s.fd >= 0) close(s.fd);
    s.fd = -1;
    return ret(OK, NULL);
}

RESULTS *_fm_select_device(int device, unsigned flashbank) {
    begin("select_device");
    CONNECTED;
    if (flashbank > 1) return ret(FAIL, "No flash bank %u", flashbank);
    s.device = device; s.bank = flashbank;
    return ret(OK, NULL);
}

RESULTS *_fm_activate_flash_bank(int flashbank) {
    begin("activate_flash_bank");
    CONNECTED;
    if (flashbank < 0 || flashbank > 1) return ret(FAIL, "No flash bank %d", flashbank);
    s.active = flashbank;
    return ret(OK, NULL);
}

RESULTS *_fm_read_signature(void) {
    begin("read_signature");
    CONNECTED;
    return ret(OK, "%s, flash bank %c, boots from bank %c", devicename(), 'A' + s.bank, 'A' + s.active);
}

RESULTS *_fm_bootloader_version(void) { begin("bootloader_version"); CONNECTED; return ret(OK, "%s bootloader 2.12 (stand-in)", devicename()); }

RESULTS *_fm_serial_number(void) {
    begin("serial_number");
    CONNECTED;
    return ret(OK, "%08X", crc32((unsigned char *)s.port, strlen(s.port)));
}

RESULTS *_fm_erase(int mode, int *blocks, int protectisp, PROGRESS p, void *param, const char *path) {
    int i;
    begin("erase");
    CONNECTED;
    if (mode == ERASE_CHIP) {
        memset(flash[s.bank], 0xFF, BANK);
        return tick(p, param, ERASING_DEVICE, 0, 0, 0) ? ret(OK, NULL) : ret(CANCELLED, "Operation cancelled");
    }
    for (i = 0; blocks && i < SECTORS; i++) {
        if (!blocks[i]) continue;
        memset(flash[s.bank] + i * SECTOR, 0xFF, SECTOR);
        if (!tick(p, param, ERASING_BLOCK, i, SECTORS, 0)) return ret(CANCELLED, "Operation cancelled");
    }
    return ret(OK, NULL);
}

RESULTS *_fm_erase_pages(int *pages, int protectisp, PROGRESS p, void *param) {
    begin("erase_pages");
    return erasepages(pages, flash[s.bank], BANK, PAGE, p, param);
}

RESULTS *_fm_blank_check(unsigned start, unsigned end) {
    unsigned a;
    begin("blank_check");
    CONNECTED;
    if (end < start) return ret(FAIL, "End address is below start address");
    if (end - start >= BANK) end = start + BANK - 1;
    for (a = start; a <= end; a++) {
        unsigned o = a % BANK;
        if (flash[s.bank][o] != 0xFF) {
            res.data[0] = o >> 16; res.data[1] = o >> 8; res.data[2] = o;
            return ret(NOTBLANK, "Not blank at 0x%06X", o);
        }
        if (a == 0xFFFFFFFF) break;
    }
    return ret(ISBLANK, NULL);
}

RESULTS *_fm_program(const char *path, int checksums, int fill, unsigned char fillbyte, int protectisp, const char *jitcmd,
                     const char *jitoptions, int jittimeout, int finishopt, int options, PROGRESS p, void *param) {
    begin("program");
    return writehex(path, flash[s.bank], BANK, 1, p, param);
}

RESULTS *_fm_program2(const char *path, int checksums, int fill, unsigned char fillbyte, int protectisp, int tasknum, void *tasks,
                      int finishopt, int options, PROGRESS p, void *param) {
    begin("program2");
    return writehex(path, flash[s.bank], BANK, 1, p, param);
}

RESULTS *_fm_program3(const char *path, int checksums, int fill, unsigned char fillbyte, int protectisp, int tasknum, void *tasks,
                      const char *jitcmd, const char *jitoptions, int jittimeout, int finishopt, int options, PROGRESS p, void *param) {
    begin("program3");
    return writehex(path, flash[s.bank], BANK, 1, p, param);
}

RESULTS *_fm_update_bootloader(const char *path, PROGRESS p, void *param) {
    begin("update_bootloader");
    return writehex(path, boot, BOOT, 0, p, param);
}

RESULTS *_fm_verify(const char *path, int ignorechecksumlocs, PROGRESS p, void *param) {
    unsigned total, o, done = 0;
    begin("verify");
    CONNECTED;
    if (loadhex(path, BANK, &total)) return &res;
    for (o = 0; o < BANK; o++) {
        if (!used[o]) continue;
        if (flash[s.bank][o] != img[o]) return ret(NOT_VALID_USER_CODE, "Verify failed at 0x%06X: 0x%02X read, 0x%02X in %s", o, flash[s.bank][o], img[o], path);
        if (++done % CHUNK == 0 || done == total)
            if (!tick(p, param, VERIFYING, done, total, (done - 1) % CHUNK + 1)) return ret(CANCELLED, "Operation cancelled");
    }
    return ret(OK, NULL);
}

RESULTS *_fm_read_data(unsigned start, unsigned end, const char *path, PROGRESS p, void *param) {
    FILE *f;
    begin("read_data");
    CONNECTED;
    if (!(f = path && *path ? fopen(path, "wb") : NULL)) return ret(FAIL, "Cannot write file %s", path ? path : "");
    readout(start, end, NULL, f, p, param);
    fclose(f);
    return &res;
}

RESULTS *_fm_read_data_to_buffer(unsigned start, unsigned end, unsigned char *buffer, PROGRESS p, void *param) {
    begin("read_data_to_buffer");
    return readout(start, end, buffer, NULL, p, param);
}

RESULTS *_fm_read_crc(unsigned block) {
    unsigned start, n;
    begin("read_crc");
    CONNECTED;
    if (!bank(block, &start, &n)) return ret(FAIL, "No sector %u", block);
    BE32(crc32(flash[s.bank] + start, n));
    return ret(OK, NULL);
}

/* a 128-bit signature: the region's 16-byte lines folded together with XOR */
RESULTS *_fm_read_misr(unsigned block) {
    unsigned start, n, i;
    begin("read_misr");
    CONNECTED;
    if (!bank(block, &start, &n)) return ret(FAIL, "No sector %u", block);
    for (i = 0; i < n; i++) res.data[i % 16] ^= flash[s.bank][start + i];
    return ret(OK, NULL);
}

RESULTS *_fm_read_security_bits(void) { begin("read_security_bits"); return getbits(s.security, 96); }
RESULTS *_fm_program_security_bits(int *bits) { begin("program_security_bits"); return setbits(s.security, bits, 96); }
RESULTS *_fm_read_addl_security_bits(void) { begin("read_addl_security_bits"); return getbits(s.addl, 3); }
RESULTS *_fm_program_addl_security_bits(int *bits) { begin("program_addl_security_bits"); return setbits(s.addl, bits, 3); }
RESULTS *_fm_erase_addl_security_bits(void) { begin("erase_addl_security_bits"); return setbits(s.addl, NULL, 3); }
RESULTS *_fm_read_eeprom_security_bits(void) { begin("read_eeprom_security_bits"); return getbits(s.eesecurity, 96); }
RESULTS *_fm_program_eeprom_security_bits(int *bits) { begin("program_eeprom_security_bits"); return setbits(s.eesecurity, bits, 96); }

RESULTS *_fm_read_boot_vector_status_byte(void) {
    begin("read_boot_vector_status_byte");
    CONNECTED;
    res.data[0] = s.bootvector >> 8; res.data[1] = s.bootvector; res.data[2] = s.status;
    return ret(OK, NULL);
}

RESULTS *_fm_erase_boot_vector_status_byte(void) { begin("erase_boot_vector_status_byte"); CONNECTED; s.bootvector = 0; s.status = 0; return ret(OK, NULL); }
RESULTS *_fm_program_boot_vector(int value) { begin("program_boot_vector"); CONNECTED; s.bootvector = value & 0xFFFF; return ret(OK, NULL); }
RESULTS *_fm_program_status_byte(unsigned char value) { begin("program_status_byte"); CONNECTED; s.status = value; return ret(OK, NULL); }
RESULTS *_fm_read_clocks_bit(void) { begin("read_clocks_bit"); CONNECTED; res.data[0] = s.clocks; return ret(OK, NULL); }
RESULTS *_fm_program_clocks_bit(void) { begin("program_clocks_bit"); CONNECTED; s.clocks = 1; return ret(OK, NULL); }
RESULTS *_fm_read_configuration(void) { begin("read_configuration"); CONNECTED; BE32(s.config); return ret(OK, NULL); }

/* the configuration is protected once programmed, until the protection is cleared */
RESULTS *_fm_program_configuration(unsigned value) {
    begin("program_configuration");
    CONNECTED;
    if (s.configprotected) return ret(FAIL, "Configuration is protected");
    s.config = value; s.configprotected = 1;
    return ret(OK, NULL);
}

RESULTS *_fm_clear_configuration_protection(void) { begin("clear_configuration_protection"); CONNECTED; s.configprotected = 0; return ret(OK, NULL); }

RESULTS *_fm_program_eeprom(const char *path, int checksums, int fill, unsigned char fillbyte, const char *jitcmd,
                            const char *jitoptions, int jittimeout, PROGRESS p, void *param) {
    begin("program_eeprom");
    return writehex(path, eeprom, EEPROM, 0, p, param);
}

RESULTS *_fm_erase_eeprom_pages(int *pages, PROGRESS p, void *param) {
    begin("erase_eeprom_pages");
    return erasepages(pages, eeprom, EEPROM, EEPAGE, p, param);
}

RESULTS *_fm_read_eeprom_crc(unsigned page) {
    begin("read_eeprom_crc");
    CONNECTED;
    if (page >= EEPROM / EEPAGE) return ret(FAIL, "No EEPROM page %u", page);
    BE32(crc32(eeprom + page * EEPAGE, EEPAGE));
    return ret(OK, NULL);
}

static RESULTS *copymem(unsigned char *dst, const unsigned char *src, unsigned address, unsigned length, unsigned size) {
    CONNECTED;
    if (address > size || length > size - address) return ret(FAIL, "0x%X bytes at 0x%X are out of range", length, address);
    memcpy(dst, src, length);
    return ret(OK, NULL);
}

RESULTS *_fm_program_eeprom_from_buffer(unsigned char *b, unsigned a, unsigned n) { begin("program_eeprom_from_buffer"); return copymem(eeprom + (a < EEPROM ? a : 0), b, a, n, EEPROM); }
RESULTS *_fm_read_eeprom_to_buffer(unsigned char *b, unsigned a, unsigned n) { begin("read_eeprom_to_buffer"); return copymem(b, eeprom + (a < EEPROM ? a : 0), a, n, EEPROM); }
RESULTS *_fm_program_faim_from_buffer(unsigned char *b, unsigned n) { begin("program_faim_from_buffer"); return copymem(faim, b, 0, n, FAIM); }
RESULTS *_fm_read_faim_to_buffer(unsigned char *b, unsigned n) { begin("read_faim_to_buffer"); return copymem(b, faim, 0, n, FAIM); }

RESULTS *_fm_set_password(unsigned char *password, int length) {
    begin("set_password");
    CONNECTED;
    if (length < 0 || length > (int)sizeof s.password) return ret(FAIL, "Bad password length %d", length);
    memcpy(s.password, password, length); s.pwlen = length;
    return ret(OK, NULL);
}

RESULTS *_fm_reset_password(void) { begin("reset_password"); CONNECTED; s.pwlen = 0; return ret(OK, NULL); }

RESULTS *_fm_verify_password(unsigned char *password, int length) {
    begin("verify_password");
    CONNECTED;
    if (length != s.pwlen || memcmp(password, s.password, length)) return ret(FAIL, "Password does not match");
    return ret(OK, NULL);
}

void _fm_set_timeouts(unsigned shorttimeout, unsigned longtimeout) { begin("set_timeouts"); s.shorttimeout = shorttimeout; s.longtimeout = longtimeout; }
void _fm_set_default_timeouts(void) { begin("set_default_timeouts"); s.shorttimeout = DEFAULT_SHORT_TIMEOUT; s.longtimeout = DEFAULT_LONG_TIMEOUT; }
void _fm_set_autobaud_configuration(unsigned readtimeout, unsigned writetimeout, int retries) { begin("set_autobaud_configuration"); s.abread = readtimeout; s.abwrite = writetimeout; s.abretries = retries; }
RESULTS *_fm_cancelautobaud(void) { begin("cancelautobaud"); return ret(OK, NULL); }
RESULTS *_fm_enable_softice(void) { begin("enable_softice"); CONNECTED; s.softice = 1; return ret(OK, NULL); }

RESULTS *_fm_reset(int type, unsigned address, unsigned options) {
    begin("reset");
    CONNECTED;
    s.resettype = type; s.resetaddress = address; s.resetoptions = options;
    return ret(OK, NULL);
}

RESULTS *_fm_select_debug_mode(int mode, const char *path) {
    begin("select_debug_mode");
    if (s.debug) fclose(s.debug);
    s.debug = NULL;
    if (mode && !(s.debug = path && *path ? fopen(path, "a") : NULL)) return ret(FAIL, "Cannot write file %s", path ? path : "");
    return ret(OK, NULL);
}

RESULTS *_fm_start_bootloader(const char *port, int baudrate, const char *command, int halfduplex, int brk, int interfacetype, const char *serial) {
    int fd, failed;
    begin("start_bootloader");
    if ((fd = openport(port, baudrate)) < 0) return ret(NOT_FOUND, "Cannot open %s: %s", port ? port : "", strerror(errno));
    if (brk) tcsendbreak(fd, 0);
    failed = command && writeall(fd, (const unsigned char *)command, strlen(command));
    close(fd);
    return failed ? ret(FAIL, "Transmit failed") : ret(OK, NULL);
}

RESULTS *_fm_raw_connect(const char *port, int baudrate, int hwconfig, int interfacetype, const char *serial) {
    begin("raw_connect");
    if (s.rawfd >= 0) close(s.rawfd);
    if ((s.rawfd = openport(port, baudrate)) < 0) return ret(NOT_FOUND, "Cannot open %s: %s", port ? port : "", strerror(errno));
    return ret(OK, NULL);
}

RESULTS *_fm_raw_disconnect(void) {
    begin("raw_disconnect");
    if (s.rawfd >= 0) close(s.rawfd);
    s.rawfd = -1;
    return ret(OK, NULL);
}

RESULTS *_fm_raw_transmit(unsigned char *buffer, unsigned n) {
    begin("raw_transmit");
    if (s.rawfd < 0) return ret(FAIL, "Not connected");
    return writeall(s.rawfd, buffer, n) ? ret(FAIL, "Transmit failed") : ret(OK, NULL);
}

/* gives back what arrives within the receive (long) timeout, up to n bytes */
RESULTS *_fm_raw_receive(unsigned char *buffer, unsigned n, unsigned *got) {
    struct timespec t0, t;
    struct pollfd pf = { s.rawfd, POLLIN, 0 };
    begin("raw_receive");
    *got = 0;
    if (s.rawfd < 0) return ret(FAIL, "Not connected");
    s.cancelreceive = 0;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    while (*got < n && !s.cancelreceive) {
        long left;
        clock_gettime(CLOCK_MONOTONIC, &t);
        left = (long)s.longtimeout - ((t.tv_sec - t0.tv_sec) * 1000 + (t.tv_nsec - t0.tv_nsec) / 1000000);
        if (left <= 0) break;
        if (poll(&pf, 1, left < 20 ? left : 20) > 0) {
            ssize_t r = read(s.rawfd, buffer + *got, n - *got);
            if (r <= 0) return ret(READ_FAILED, "Receive failed");
            *got += r;
        }
    }
    return ret(OK, NULL);
}

RESULTS *_fm_raw_cancelreceive(void) { begin("raw_cancelreceive"); s.cancelreceive = 1; return ret(OK, NULL); }
