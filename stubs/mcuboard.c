/*
 * Stand-in for the MCU board on a serial port: reads command frames from the board end of a
 * socat pty pair (argv[1]) and answers each by the rules of mcu.c, printing each pin change.
 */
#include <fcntl.h>
#include <stdio.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>
#include "mcu.h"

int main(int argc, char **argv)
{
    static unsigned char buf[4096];
    unsigned char reply[16];
    struct mcu_board board;
    struct termios tio;
    int fd, len = 0, n, size;

    if (argc < 2) {
        fprintf(stderr, "usage: %s PTY [NAME]\n", argv[0]);
        return 2;
    }
    fd = open(argv[1], O_RDWR | O_NOCTTY);
    if (fd < 0) {
        perror(argv[1]);
        return 1;
    }
    if (tcgetattr(fd, &tio) == 0) {
        cfmakeraw(&tio);
        tcsetattr(fd, TCSANOW, &tio);
    }
    mcu_init(&board, argc > 2 ? argv[2] : argv[1]);
    printf("%s: board ready on %s\n", board.name, argv[1]);
    fflush(stdout);
    for (;;) {
        n = read(fd, buf + len, sizeof(buf) - len);
        if (n <= 0) {
            /* The service closes its end after each command; wait for the next one. */
            usleep(50000);
            continue;
        }
        len += n;
        for (;;) {
            size = mcu_frame_size(buf, len);
            if (size < 0) {
                /* Not a frame start: drop one byte and look again. */
                memmove(buf, buf + 1, --len);
                continue;
            }
            if (size == 0)
                break;
            n = mcu_handle(&board, buf, size, reply);
            if (write(fd, reply, n) != n)
                perror("write");
            len -= size;
            memmove(buf, buf + size, len);
        }
        if (len == sizeof(buf))
            len = 0;
    }
}
