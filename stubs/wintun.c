/* Stand-in for wintun.dll on Linux, built with the soname wintun.dll. An adapter is a
 * persistent tun interface of the asked name, which openvpn then opens with --dev NAME. */
#include <errno.h>
#include <fcntl.h>
#include <linux/if_tun.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

typedef struct { char name[IFNAMSIZ]; } adapter;

/* Interface names are ASCII; anything else is refused. */
static int ascii(const uint16_t *w, char *out)
{
    size_t n = 0;
    for (; w[n]; n++) {
        if (n + 1 >= IFNAMSIZ || w[n] > 0x7E) return 0;
        out[n] = (char)w[n];
    }
    out[n] = 0;
    return n > 0;
}

static adapter *handle(const char *name)
{
    adapter *a = calloc(1, sizeof *a);
    strcpy(a->name, name);
    return a;
}

void *WintunCreateAdapter(const uint16_t *name, const uint16_t *tunnelType, const void *requestedGuid)
{
    (void)tunnelType; (void)requestedGuid;
    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    if (!ascii(name, ifr.ifr_name)) { errno = 87; return NULL; } /* ERROR_INVALID_PARAMETER */
    int fd = open("/dev/net/tun", O_RDWR);
    if (fd < 0) return NULL;
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    /* Persistent, so the interface outlives this handle as a Wintun adapter does. */
    if (ioctl(fd, TUNSETIFF, &ifr) < 0 || ioctl(fd, TUNSETPERSIST, 1) < 0) {
        int e = errno;
        close(fd);
        errno = e == EPERM ? 5 : e; /* ERROR_ACCESS_DENIED */
        return NULL;
    }
    close(fd);
    return handle(ifr.ifr_name);
}

void *WintunOpenAdapter(const uint16_t *name)
{
    char n[IFNAMSIZ];
    if (!ascii(name, n)) { errno = 87; return NULL; }
    /* Only a tun interface is a Wintun adapter. */
    char flags[64 + IFNAMSIZ];
    snprintf(flags, sizeof flags, "/sys/class/net/%s/tun_flags", n);
    if (access(flags, F_OK) != 0) { errno = 2; return NULL; } /* ERROR_FILE_NOT_FOUND */
    return handle(n);
}

void WintunCloseAdapter(void *adapter)
{
    free(adapter);
}
