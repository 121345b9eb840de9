/* Stand-in for the two calls of Windows' user32.dll that HABGSync makes (Win32APIs.cs), built to
 * libuser32.so. The Handy stand-in (handy.py) listens on a Unix socket while it runs: HANDY_SOCKET,
 * or /tmp/handy-address-book.sock. FindWindow gives a handle for the class "Handy Address Book"
 * only while that socket answers; SendMessage hands (message, wParam, lParam) to the stand-in and
 * returns its answer, so, as on Windows, it returns only after the message has been handled. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static int handy_connect(void)
{
    struct sockaddr_un addr;
    const char *path = getenv("HANDY_SOCKET");
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0)
        return -1;
    memset(&addr, 0, sizeof(addr));
    addr.sun_family = AF_UNIX;
    strncpy(addr.sun_path, path && *path ? path : "/tmp/handy-address-book.sock", sizeof(addr.sun_path) - 1);
    if (connect(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0) {
        close(fd);
        return -1;
    }
    return fd;
}

/* Sends one request line and reads the one-line answer; 0 when the stand-in is not there. */
static intptr_t handy_call(const char *request)
{
    char answer[64];
    size_t got = 0;
    ssize_t n;
    int fd = handy_connect();
    if (fd < 0)
        return 0;
    if (write(fd, request, strlen(request)) < 0) {
        close(fd);
        return 0;
    }
    while (got < sizeof(answer) - 1 && (n = read(fd, answer + got, sizeof(answer) - 1 - got)) > 0) {
        got += (size_t)n;
        if (memchr(answer, '\n', got))
            break;
    }
    close(fd);
    answer[got] = '\0';
    return (intptr_t)strtoll(answer, NULL, 10);
}

intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
    (void)lpWindowName;
    if (lpClassName == NULL || strcmp(lpClassName, "Handy Address Book") != 0)
        return 0;
    return handy_call("FIND\n");
}

intptr_t SendMessage(intptr_t hWnd, unsigned int Msg, intptr_t wParam, intptr_t lParam)
{
    char request[96];
    snprintf(request, sizeof(request), "SEND %lld %u %lld %lld\n", (long long)hWnd, Msg, (long long)wParam, (long long)lParam);
    return handy_call(request);
}
