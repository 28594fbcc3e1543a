/*
 * Stand-in for the native printcore library (the maker's, not to be had here). Exports the
 * functions that src/uniffi/printcore calls and reads and writes their buffers the way that glue
 * does: big-endian ints, strings as UTF-8 (alone) or int length + bytes (inside a value), enums as
 * int tags from 1, errors as a PrinterErrorFfi tag (1 Io, 2 Input, 3 InvalidResponse) + string.
 *
 * Printers are reached over TCP: ip driver options connect to the given address and port; a USB or
 * Bluetooth device connects to the "host:port" that the device file gives it ("-" for none); raw
 * and USB descriptors are used as they are. print_pdf sends ESC @, the PDF bytes unrendered (there
 * is no renderer here) and a cut; print_test_page sends a short text page; the online status is
 * whether the printer takes a connection.
 *
 * Devices come from the file that BRINEREX_PRINTCORE_DEVICES names, one per line:
 *   usb <vendor id> <product id> <host:port or -> <name>
 *   bluetooth <address> <host:port or -> <name>
 */
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct { uint64_t capacity, len; uint8_t *data; } RustBuffer;
typedef struct { int8_t code; RustBuffer error_buf; } CallStatus;

enum { KIND_IP, KIND_BLUETOOTH, KIND_USB, KIND_RAW_FD, KIND_USB_FD };
typedef struct { int kind, protocol, port, vendor, product; long fd; char host[256], address[64]; } Driver;

enum { ERROR_IO = 1, ERROR_INPUT = 2 };
enum { PAPER_MM57 = 1, PAPER_MM80 = 2, PAPER_NATIVE = 3 };

/* ---- buffers ---- */

RustBuffer ffi_printcore_rustbuffer_alloc(uint64_t size, CallStatus *status) {
    RustBuffer buffer = { size, 0, malloc(size ? size : 1) };
    return buffer;
}

void ffi_printcore_rustbuffer_free(RustBuffer buffer, CallStatus *status) {
    free(buffer.data);
}

static void put(RustBuffer *b, const void *bytes, size_t length) {
    if (b->len + length > b->capacity) {
        b->capacity = (b->len + length) * 2 + 16;
        b->data = realloc(b->data, b->capacity);
    }
    memcpy(b->data + b->len, bytes, length);
    b->len += length;
}

static void put_int(RustBuffer *b, uint32_t value) {
    uint8_t bytes[4] = { value >> 24, value >> 16, value >> 8, value };
    put(b, bytes, 4);
}

static void put_short(RustBuffer *b, uint16_t value) {
    uint8_t bytes[2] = { value >> 8, value };
    put(b, bytes, 2);
}

static void put_string(RustBuffer *b, const char *text) {
    put_int(b, strlen(text));
    put(b, text, strlen(text));
}

static void put_optional_string(RustBuffer *b, const char *text) {
    uint8_t present = text && *text;
    put(b, &present, 1);
    if (present) put_string(b, text);
}

static uint32_t get_int(const uint8_t *p) {
    return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3];
}

/* A string lowered alone: its bytes, copied into a C string. */
static void take_string(RustBuffer buffer, char *out, size_t size) {
    size_t length = buffer.len < size - 1 ? buffer.len : size - 1;
    memcpy(out, buffer.data, length);
    out[length] = 0;
    free(buffer.data);
}

static int take_tag(RustBuffer buffer) {
    int tag = buffer.len >= 4 ? (int)get_int(buffer.data) : 0;
    free(buffer.data);
    return tag;
}

static void fail(CallStatus *status, int kind, const char *message, const char *detail) {
    char text[512];
    snprintf(text, sizeof text, "%s%s%s", message, detail ? ": " : "", detail ? detail : "");
    RustBuffer error = { 0, 0, NULL };
    put_int(&error, kind);
    put_string(&error, text);
    status->code = 1;
    status->error_buf = error;
}

/* ---- devices ---- */

/* Calls found(fields, name) for each device line of the given kind; stops when it returns 1. */
static int each_device(const char *kind, int (*found)(char **fields, const char *name, void *state), void *state) {
    const char *path = getenv("BRINEREX_PRINTCORE_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    int done = 0;
    while (file && !done && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *fields[4] = { 0 }, *rest = line;
        int count = strcmp(kind, "usb") == 0 ? 4 : 3;
        for (int i = 0; i < count && rest; i++) {
            fields[i] = strsep(&rest, " ");
        }
        if (fields[count - 1] && strcmp(fields[0], kind) == 0) {
            done = found(fields + 1, rest ? rest : "", state);
        }
    }
    if (file) fclose(file);
    return done;
}

static int write_usb(char **fields, const char *name, void *state) {
    RustBuffer *b = state;
    put_short(b, strtol(fields[0], NULL, 0));
    put_short(b, strtol(fields[1], NULL, 0));
    uint8_t printer_class[3] = { 7, 1, 2 };
    put(b, printer_class, 3);
    put_string(b, name);
    put_string(b, "1.0");
    put_optional_string(b, name);
    put_optional_string(b, NULL);
    put_optional_string(b, NULL);
    return 0;
}

static int write_bluetooth(char **fields, const char *name, void *state) {
    RustBuffer *b = state;
    put_string(b, fields[0]);
    put_optional_string(b, name);
    put_int(b, 1); /* public address */
    put_int(b, 2); /* classic */
    return 0;
}

static int count_line(char **fields, const char *name, void *state) {
    ++*(int *)state;
    return 0;
}

static RustBuffer list_devices(const char *kind, int (*writer)(char **, const char *, void *)) {
    RustBuffer b = { 0, 0, NULL };
    int count = 0;
    each_device(kind, count_line, &count);
    put_int(&b, count);
    each_device(kind, writer, &b);
    return b;
}

RustBuffer uniffi_printcore_fn_func_list_usb_devices(CallStatus *status) {
    return list_devices("usb", write_usb);
}

RustBuffer uniffi_printcore_fn_func_list_bluetooth_devices(CallStatus *status) {
    return list_devices("bluetooth", write_bluetooth);
}

static int match_device(char **fields, const char *name, void *state) {
    Driver *driver = state;
    char *target = driver->kind == KIND_USB ? fields[2] : fields[1];
    int same = driver->kind == KIND_USB
        ? strtol(fields[0], NULL, 0) == driver->vendor && strtol(fields[1], NULL, 0) == driver->product
        : strcasecmp(fields[0], driver->address) == 0;
    if (!same) return 0;
    char *colon = strrchr(target, ':');
    if (colon) {
        snprintf(driver->host, sizeof driver->host, "%.*s", (int)(colon - target), target);
        driver->port = atoi(colon + 1);
    }
    return 1;
}

/* ---- driver options ---- */

static void *new_driver(int kind, int protocol) {
    Driver *driver = calloc(1, sizeof *driver);
    driver->kind = kind;
    driver->protocol = protocol;
    return driver;
}

void *uniffi_printcore_fn_func_construct_driver_options_ip(RustBuffer ip, int32_t port, RustBuffer protocol, CallStatus *status) {
    Driver *driver = new_driver(KIND_IP, take_tag(protocol));
    take_string(ip, driver->host, sizeof driver->host);
    driver->port = port;
    return driver;
}

void *uniffi_printcore_fn_func_construct_driver_options_bluetooth(RustBuffer address, RustBuffer protocol, CallStatus *status) {
    Driver *driver = new_driver(KIND_BLUETOOTH, take_tag(protocol));
    take_string(address, driver->address, sizeof driver->address);
    return driver;
}

void *uniffi_printcore_fn_func_construct_driver_options_usb(int32_t vendor, int32_t product, RustBuffer protocol, CallStatus *status) {
    Driver *driver = new_driver(KIND_USB, take_tag(protocol));
    driver->vendor = vendor;
    driver->product = product;
    return driver;
}

void *uniffi_printcore_fn_func_construct_driver_options_raw_stream(int64_t fd, RustBuffer protocol, CallStatus *status) {
    Driver *driver = new_driver(KIND_RAW_FD, take_tag(protocol));
    driver->fd = fd;
    return driver;
}

void *uniffi_printcore_fn_func_construct_driver_options_usb_fd(int64_t fd, RustBuffer protocol, CallStatus *status) {
    Driver *driver = new_driver(KIND_USB_FD, take_tag(protocol));
    driver->fd = fd;
    return driver;
}

void uniffi_printcore_fn_free_driveroptions(void *driver, CallStatus *status) {
    free(driver);
}

/* ---- print options ---- */

static RustBuffer print_options(uint32_t dpi, uint32_t paper, uint32_t width, uint32_t height, uint32_t x, uint32_t y) {
    RustBuffer b = { 0, 0, NULL };
    uint32_t fields[6] = { dpi, paper, width, height, x, y };
    for (int i = 0; i < 6; i++) put_int(&b, fields[i]);
    return b;
}

RustBuffer uniffi_printcore_fn_func_construct_print_options(int32_t dpi, RustBuffer paper_width, CallStatus *status) {
    int paper = take_tag(paper_width);
    /* printable width: 48 mm on 57 mm paper, 72 mm on 80 mm paper */
    uint32_t width = paper == PAPER_MM57 ? dpi * 480 / 254 : paper == PAPER_MM80 ? dpi * 720 / 254 : 0;
    return print_options(dpi, paper, width, 0, 0, 0);
}

RustBuffer uniffi_printcore_fn_func_construct_print_options_native(int32_t width, int32_t height, int32_t x, int32_t y, CallStatus *status) {
    return print_options(203, PAPER_NATIVE, width, height, x, y);
}

/* ---- connections ---- */

/* Opens the driver's connection; -1 with the error set in status when it can't. */
static int open_connection(Driver *driver, int timeout_ms, CallStatus *status) {
    if (driver->kind == KIND_RAW_FD || driver->kind == KIND_USB_FD) {
        int fd = dup((int)driver->fd);
        if (fd < 0) fail(status, ERROR_IO, "bad file descriptor", strerror(errno));
        return fd;
    }
    Driver target = *driver;
    if (driver->kind != KIND_IP) {
        target.host[0] = 0;
        if (!each_device(driver->kind == KIND_USB ? "usb" : "bluetooth", match_device, &target)) {
            fail(status, ERROR_IO, "device not found", driver->kind == KIND_USB ? "usb" : driver->address);
            return -1;
        }
        if (!target.host[0]) {
            fail(status, ERROR_IO, "device has no connection here", driver->kind == KIND_USB ? "usb" : driver->address);
            return -1;
        }
    }
    char port[16];
    snprintf(port, sizeof port, "%d", target.port);
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *found;
    int error = getaddrinfo(target.host, port, &hints, &found);
    if (error || target.port <= 0 || target.port > 65535) {
        fail(status, ERROR_INPUT, "invalid address", target.host);
        return -1;
    }
    int fd = socket(found->ai_family, SOCK_STREAM, 0);
    fcntl(fd, F_SETFL, O_NONBLOCK);
    int result = connect(fd, found->ai_addr, found->ai_addrlen);
    freeaddrinfo(found);
    if (result < 0 && errno == EINPROGRESS) {
        struct pollfd waiting = { fd, POLLOUT, 0 };
        socklen_t length = sizeof error;
        if (poll(&waiting, 1, timeout_ms) == 1) {
            getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &length);
            result = error ? -1 : 0;
            errno = error;
        } else {
            errno = ETIMEDOUT;
        }
    }
    if (result < 0) {
        fail(status, ERROR_IO, "connection failed", strerror(errno));
        close(fd);
        return -1;
    }
    fcntl(fd, F_SETFL, 0);
    return fd;
}

static int send_all(int fd, const uint8_t *data, size_t length, CallStatus *status) {
    while (length > 0) {
        ssize_t sent = send(fd, data, length, MSG_NOSIGNAL);
        if (sent < 0) {
            fail(status, ERROR_IO, "write failed", strerror(errno));
            return -1;
        }
        data += sent;
        length -= sent;
    }
    return 0;
}

int8_t uniffi_printcore_fn_func_get_printer_online_status(void *driver, CallStatus *status) {
    int fd = open_connection(driver, 2000, status);
    if (fd < 0 && status->error_buf.len && get_int(status->error_buf.data) == ERROR_IO) {
        free(status->error_buf.data);
        status->code = 0;
        status->error_buf = (RustBuffer){ 0, 0, NULL };
    }
    if (fd >= 0) close(fd);
    return fd >= 0;
}

static const uint8_t INITIALIZE[] = { 0x1b, '@' }, CUT[] = { '\n', 0x1d, 'V', 0 };

/* Sends the initialize command, the body and a cut to the driver's printer. */
static void print_job(Driver *driver, const uint8_t *body, size_t length, CallStatus *status) {
    int fd = open_connection(driver, 5000, status);
    if (fd < 0) return;
    if (send_all(fd, INITIALIZE, sizeof INITIALIZE, status) == 0 && send_all(fd, body, length, status) == 0) {
        send_all(fd, CUT, sizeof CUT, status);
    }
    close(fd);
}

void uniffi_printcore_fn_func_print_pdf(void *driver, RustBuffer pdf, RustBuffer print, CallStatus *status) {
    free(print.data);
    if (pdf.len < 4 || get_int(pdf.data) != pdf.len - 4) {
        fail(status, ERROR_INPUT, "invalid pdf data", NULL);
    } else {
        print_job(driver, pdf.data + 4, pdf.len - 4, status);
    }
    free(pdf.data);
}

void uniffi_printcore_fn_func_print_test_page(void *driver, RustBuffer print, CallStatus *status) {
    char page[128];
    int length = print.len >= 24
        ? snprintf(page, sizeof page, "printcore test page\n%u dpi, %u x %u px\n", get_int(print.data), get_int(print.data + 8), get_int(print.data + 12))
        : snprintf(page, sizeof page, "printcore test page\n");
    free(print.data);
    print_job(driver, (uint8_t *)page, length, status);
}

/* ---- raw streams: handle n is streams[n - 1] ---- */

static struct { int fd, timeout_ms; } streams[64];

uint64_t uniffi_printcore_fn_func_open_raw_printer_stream(void *driver, uint64_t timeout_ms, CallStatus *status) {
    for (int i = 0; i < 64; i++) {
        if (streams[i].fd == 0) {
            int fd = open_connection(driver, (int)timeout_ms, status);
            if (fd < 0) return 0;
            streams[i].fd = fd + 1;
            streams[i].timeout_ms = (int)timeout_ms;
            return i + 1;
        }
    }
    fail(status, ERROR_IO, "too many open streams", NULL);
    return 0;
}

void uniffi_printcore_fn_method_printerstreamhandle_write(uint64_t handle, RustBuffer data, CallStatus *status) {
    if (data.len >= 4) send_all(streams[handle - 1].fd - 1, data.data + 4, data.len - 4, status);
    free(data.data);
}

void uniffi_printcore_fn_method_printerstreamhandle_flush(uint64_t handle, CallStatus *status) {
}

RustBuffer uniffi_printcore_fn_method_printerstreamhandle_read(uint64_t handle, uint64_t maximum, CallStatus *status) {
    RustBuffer b = { 0, 0, NULL };
    struct pollfd waiting = { streams[handle - 1].fd - 1, POLLIN, 0 };
    uint8_t *bytes = malloc(maximum ? maximum : 1);
    ssize_t got = poll(&waiting, 1, streams[handle - 1].timeout_ms) == 1 ? recv(waiting.fd, bytes, maximum, 0) : -2;
    if (got == -2) {
        fail(status, ERROR_IO, "read timed out", NULL);
    } else if (got <= 0) {
        fail(status, ERROR_IO, "connection closed", got < 0 ? strerror(errno) : NULL);
    } else {
        put_int(&b, got);
        put(&b, bytes, got);
    }
    free(bytes);
    return b;
}

void uniffi_printcore_fn_free_printerstreamhandle(uint64_t handle, CallStatus *status) {
    close(streams[handle - 1].fd - 1);
    streams[handle - 1].fd = 0;
}
