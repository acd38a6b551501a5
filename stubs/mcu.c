/*
 * Stand-in for the MCU board: a frame is 0xAA, a length field (one byte below 0x80, else 0x80|n
 * then n big-endian bytes), the payload, and the inverted XOR of length field and payload.
 * The payload [pin, action] sets the pin off (0), on (1) or flashing (2). The reply's payload is
 * the board status word: 0x9000 done, 0x6602 bad checksum, 0x6a00 bad arguments, 0x6d00 an
 * action the board does not have.
 */
#include <stdio.h>
#include <string.h>
#include "mcu.h"

static const char *action_names[] = { "off", "on", "flash" };

void mcu_init(struct mcu_board *board, const char *name)
{
    board->name = name;
    memset(board->pin_state, 0xff, sizeof(board->pin_state));
}

static int length_field(const unsigned char *buf, int len, long *data_size)
{
    int size, i;

    if (len < 2)
        return 0;
    if (buf[1] < 0x80) {
        *data_size = buf[1];
        return 1;
    }
    size = (buf[1] & 0x7f) + 1;
    if (size > 9)
        return -1;
    if (len < 1 + size)
        return 0;
    *data_size = 0;
    for (i = 2; i <= size; i++)
        *data_size = (*data_size << 8) | buf[i];
    return size;
}

int mcu_frame_size(const unsigned char *buf, int len)
{
    long data_size = 0;
    int size;

    if (len < 1)
        return 0;
    if (buf[0] != 0xAA)
        return -1;
    size = length_field(buf, len, &data_size);
    if (size <= 0)
        return size;
    if (data_size > 1024)
        return -1;
    return len >= 1 + size + data_size + 1 ? (int)(1 + size + data_size + 1) : 0;
}

static int make_reply(unsigned char *reply, int status)
{
    reply[0] = 0xAA;
    reply[1] = 2;
    reply[2] = (unsigned char)(status >> 8);
    reply[3] = (unsigned char)status;
    reply[4] = (unsigned char)~(reply[1] ^ reply[2] ^ reply[3]);
    return 5;
}

int mcu_handle(struct mcu_board *board, const unsigned char *frame, int len, unsigned char *reply)
{
    long data_size = 0;
    int size = length_field(frame, len, &data_size);
    unsigned char sum = 0;
    const unsigned char *payload = frame + 1 + size;
    int i;

    for (i = 1; i < len; i++)
        sum ^= frame[i];
    if (sum != 0xff) {
        printf("%s: frame with a wrong checksum\n", board->name);
        fflush(stdout);
        return make_reply(reply, 0x6602);
    }
    if (data_size != 2)
        return make_reply(reply, 0x6a00);
    if (payload[1] > 2)
        return make_reply(reply, 0x6d00);
    board->pin_state[payload[0]] = payload[1];
    printf("%s: pin %d %s\n", board->name, payload[0], action_names[payload[1]]);
    fflush(stdout);
    return make_reply(reply, 0x9000);
}
