/*
 * Stand-in for the part of Windows' kernel32 comm API that myconport calls, so that the library
 * runs under Mono on Linux. It works on POSIX termios: "\\.\NAME" opens NAME in the folder that
 * SERIAL_PORT_DIR names (default /dev). Layouts follow myconport's declarations: handles are int,
 * BOOL is a 4-byte int, and the DCB and COMMTIMEOUTS are myconport's.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define PURGE_TXCLEAR 0x0004
#define PURGE_RXCLEAR 0x0008
#define CE_IOE 0x0400
#define MAXDWORD 0xFFFFFFFFu
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFFu
#define MAX_HANDLES 4096

typedef struct {
    int32_t DCBlength;
    int32_t BaudRate;
    uint32_t flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct {
    DWORD ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
    DWORD WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
    DWORD bits, cbInQue, cbOutQue;
} COMSTAT;

/* What a port keeps beside its termios: of its DCB, the flags, limits and characters. */
struct port {
    int open;
    DWORD errors;
    DCB dcb;
    COMMTIMEOUTS timeouts;
};

static struct port ports[MAX_HANDLES];
static __thread DWORD last_error;

/* Mono's SetLastError marshalling reads errno on Linux, so the code goes there too. */
static BOOL fail(DWORD code)
{
    last_error = code;
    errno = (int)code;
    return 0;
}

static BOOL fail_errno(void)
{
    switch (errno) {
    case ENOENT: case ENOTDIR: return fail(ERROR_FILE_NOT_FOUND);
    case EACCES: case EPERM: return fail(ERROR_ACCESS_DENIED);
    case EBADF: return fail(ERROR_INVALID_HANDLE);
    case EWOULDBLOCK: return fail(ERROR_SHARING_VIOLATION);
    case EINVAL: return fail(ERROR_INVALID_PARAMETER);
    default: return fail(ERROR_GEN_FAILURE);
    }
}

static struct port *port_of(int h)
{
    if (h < 0 || h >= MAX_HANDLES || !ports[h].open) {
        fail(ERROR_INVALID_HANDLE);
        return NULL;
    }
    return &ports[h];
}

static int64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static const struct { int32_t rate; speed_t speed; } speeds[] = {
    {110, B110}, {300, B300}, {600, B600}, {1200, B1200}, {2400, B2400}, {4800, B4800},
    {9600, B9600}, {19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200},
    {230400, B230400}, {460800, B460800}, {921600, B921600},
};
#define NSPEEDS (sizeof speeds / sizeof speeds[0])

DWORD GetLastError(void)
{
    return last_error;
}

int CreateFile(const char *name, DWORD access, int share, int security, int disposition,
               DWORD flags, int template_file)
{
    const char *dir = getenv("SERIAL_PORT_DIR");
    char path[4096];
    int fd;

    if (strncmp(name, "\\\\.\\", 4) == 0)
        name += 4;
    snprintf(path, sizeof path, "%s/%s", dir ? dir : "/dev", name);
    /* Opened without blocking on the modem lines, then used blocking. */
    fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0)
        return fail_errno(), -1;
    fcntl(fd, F_SETFL, 0);
    if (fd >= MAX_HANDLES) {
        close(fd);
        return fail(ERROR_TOO_MANY_OPEN_FILES), -1;
    }
    if (share == 0 && flock(fd, LOCK_EX | LOCK_NB) != 0) {
        fail_errno();
        close(fd);
        return -1;
    }
    memset(&ports[fd], 0, sizeof ports[fd]);
    ports[fd].open = 1;
    ports[fd].dcb.DCBlength = sizeof(DCB);
    return fd;
}

BOOL CloseHandle(int h)
{
    if (h >= 0 && h < MAX_HANDLES)
        ports[h].open = 0;
    return close(h) == 0 ? 1 : fail_errno();
}

BOOL GetCommState(int h, DCB *dcb)
{
    struct port *p = port_of(h);
    struct termios t;
    speed_t speed;
    size_t i;

    if (!p)
        return 0;
    if (tcgetattr(h, &t) != 0)
        return fail_errno();
    *dcb = p->dcb;
    speed = cfgetospeed(&t);
    dcb->BaudRate = 0;
    for (i = 0; i < NSPEEDS; i++)
        if (speeds[i].speed == speed)
            dcb->BaudRate = speeds[i].rate;
    switch (t.c_cflag & CSIZE) {
    case CS5: dcb->ByteSize = 5; break;
    case CS6: dcb->ByteSize = 6; break;
    case CS7: dcb->ByteSize = 7; break;
    default: dcb->ByteSize = 8; break;
    }
    if (!(t.c_cflag & PARENB))
        dcb->Parity = 0;
    else if (t.c_cflag & CMSPAR)
        dcb->Parity = (t.c_cflag & PARODD) ? 3 : 4;
    else
        dcb->Parity = (t.c_cflag & PARODD) ? 1 : 2;
    dcb->StopBits = !(t.c_cflag & CSTOPB) ? 0 : dcb->ByteSize == 5 ? 1 : 2;
    return 1;
}

BOOL SetCommState(int h, DCB *dcb)
{
    static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
    static const tcflag_t parities[] = {0, PARENB | PARODD, PARENB, PARENB | CMSPAR | PARODD,
                                        PARENB | CMSPAR};
    struct port *p = port_of(h);
    struct termios t;
    size_t i;

    if (!p)
        return 0;
    for (i = 0; i < NSPEEDS && speeds[i].rate != dcb->BaudRate; i++)
        ;
    /* Windows refuses 1.5 stop bits beside 6 to 8 data bits, and 2 beside 5. */
    if (i == NSPEEDS || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4
        || dcb->StopBits > 2 || (dcb->StopBits == 1 && dcb->ByteSize != 5)
        || (dcb->StopBits == 2 && dcb->ByteSize == 5))
        return fail(ERROR_INVALID_PARAMETER);
    if (tcgetattr(h, &t) != 0)
        return fail_errno();
    cfmakeraw(&t);
    t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
    t.c_cflag |= CLOCAL | CREAD | sizes[dcb->ByteSize - 5] | parities[dcb->Parity];
    if (dcb->StopBits)
        t.c_cflag |= CSTOPB;
    /* fOutX (bit 8) and fInX (bit 9): XON/XOFF flow control of output and of input. */
    t.c_iflag &= ~(IXON | IXOFF);
    t.c_iflag |= (dcb->flags & 0x100 ? IXON : 0) | (dcb->flags & 0x200 ? IXOFF : 0);
    cfsetspeed(&t, speeds[i].speed);
    if (tcsetattr(h, TCSANOW, &t) != 0)
        return fail_errno();
    p->dcb = *dcb;
    return 1;
}

BOOL GetCommTimeouts(int h, COMMTIMEOUTS *timeouts)
{
    struct port *p = port_of(h);

    if (!p)
        return 0;
    *timeouts = p->timeouts;
    return 1;
}

BOOL SetCommTimeouts(int h, COMMTIMEOUTS *timeouts)
{
    struct port *p = port_of(h);

    if (!p)
        return 0;
    p->timeouts = *timeouts;
    return 1;
}

/* A tty's queues have a fixed size: the sizes asked for are taken as they come. */
BOOL SetupComm(int h, int in_queue, int out_queue)
{
    return port_of(h) != NULL;
}

BOOL PurgeComm(int h, int flags)
{
    int rx = flags & PURGE_RXCLEAR, tx = flags & PURGE_TXCLEAR;

    if (!port_of(h))
        return 0;
    if ((rx || tx) && tcflush(h, rx && tx ? TCIOFLUSH : rx ? TCIFLUSH : TCOFLUSH) != 0)
        return fail_errno();
    return 1;
}

BOOL ClearCommError(int h, DWORD *errors, COMSTAT *stat)
{
    struct port *p = port_of(h);
    int queued = 0;

    if (!p)
        return 0;
    if (ioctl(h, FIONREAD, &queued) != 0)
        return fail_errno();
    *errors = p->errors;
    p->errors = 0;
    memset(stat, 0, sizeof *stat);
    stat->cbInQue = queued;
    return 1;
}

/*
 * As on Windows: ReadIntervalTimeout MAXDWORD with both totals 0 returns at once with what is
 * queued; otherwise the total timeout (multiplier x bytes + constant) bounds the whole read, a
 * non-zero interval ends it once that gap passes after the first byte, and with no total timeout
 * the read waits for the first byte.
 */
BOOL ReadFile(int h, unsigned char *buffer, int count, int *read_count, int overlapped)
{
    struct port *p = port_of(h);
    COMMTIMEOUTS to;
    int immediate;
    int64_t total, deadline, wait;
    ssize_t n;

    *read_count = 0;
    if (!p)
        return 0;
    to = p->timeouts;
    immediate = to.ReadIntervalTimeout == MAXDWORD && to.ReadTotalTimeoutMultiplier == 0
                && to.ReadTotalTimeoutConstant == 0;
    total = (int64_t)to.ReadTotalTimeoutMultiplier * count + to.ReadTotalTimeoutConstant;
    deadline = now_ms() + total;
    while (*read_count < count) {
        struct pollfd pfd = {h, POLLIN, 0};
        int ready;

        wait = immediate ? 0 : total ? deadline - now_ms() : -1;
        if (total && wait <= 0)
            break;
        if (*read_count > 0 && to.ReadIntervalTimeout
            && (wait < 0 || wait > to.ReadIntervalTimeout))
            wait = to.ReadIntervalTimeout;
        ready = poll(&pfd, 1, (int)(wait > 0x7FFFFFFF ? 0x7FFFFFFF : wait));
        if (ready < 0 && errno == EINTR)
            continue;
        if (ready == 0)
            break;
        n = ready < 0 ? -1 : read(h, buffer + *read_count, count - *read_count);
        if (n <= 0) {
            p->errors |= CE_IOE;
            return n < 0 ? fail_errno() : fail(ERROR_GEN_FAILURE);
        }
        *read_count += n;
    }
    return 1;
}

BOOL WriteFile(int h, const unsigned char *buffer, int count, int *written, int overlapped)
{
    struct port *p = port_of(h);
    ssize_t n;

    *written = 0;
    if (!p)
        return 0;
    while (*written < count) {
        n = write(h, buffer + *written, count - *written);
        if (n < 0 && errno == EINTR)
            continue;
        if (n < 0) {
            p->errors |= CE_IOE;
            return fail_errno();
        }
        *written += n;
    }
    return 1;
}

int CreateEvent(void *security, BOOL manual_reset, BOOL initial_state, const char *name)
{
    int fd = eventfd(initial_state ? 1 : 0, 0);

    return fd < 0 ? (fail_errno(), 0) : fd;
}

/* Signalled: an event is set, or a port has input waiting. */
int64_t WaitForSingleObject(int h, int milliseconds)
{
    struct pollfd pfd = {h, POLLIN, 0};
    int ready = poll(&pfd, 1, milliseconds);

    if (ready < 0)
        return fail_errno(), WAIT_FAILED;
    if (pfd.revents & POLLNVAL)
        return fail(ERROR_INVALID_HANDLE), WAIT_FAILED;
    return ready ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}
