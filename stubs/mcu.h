/*
 * Stand-in for the MCU board: the rules by which a board answers one command frame.
 * Shared by the serial board (mcuboard.c) and the IIC board inside win32.c.
 */
#ifndef MCU_H
#define MCU_H

#define MCU_PINS 256

struct mcu_board {
    const char *name;
    int pin_state[MCU_PINS];   /* -1 never set, 0 off, 1 on, 2 flash */
};

void mcu_init(struct mcu_board *board, const char *name);
/* Length of the frame starting at buf once len bytes hold all of it, 0 while more is needed,
 * -1 when buf does not start a frame. */
int mcu_frame_size(const unsigned char *buf, int len);
/* Carries out one whole frame and writes the reply frame; returns the reply's length. */
int mcu_handle(struct mcu_board *board, const unsigned char *frame, int len, unsigned char *reply);

#endif
