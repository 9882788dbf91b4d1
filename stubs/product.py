#!/usr/bin/env python3
"""Stand-in for the VT900/650 product on the far end of the FTDI cable, a device that can't be had here.

Usage: product.py PORT UI_FILE [--off]

Makes a pseudo-terminal and links it at PORT (the COM port that the FTDI stand-in names). While on, it
answers UiProg's power query ('?') with a byte, and takes a UI upload ('U', the length in 4 bytes,
big-endian, then the bytes), acknowledging each block of 256 bytes with ACK (0x06) and writing the
bytes it received into UI_FILE. Started with --off it is switched off and answers nothing.
"""
import os
import pty
import select
import signal
import sys
import tty

BLOCK_SIZE = 256
ACK = b'\x06'
TIMEOUT = 1.0


def read(fd, count):
    data = b''
    while len(data) < count and select.select([fd], [], [], TIMEOUT)[0]:
        data += os.read(fd, count - len(data))
    return data


def serve(fd, ui_file, on):
    while True:
        command = os.read(fd, 1)
        if not on:
            continue
        if command == b'?':
            os.write(fd, b'V')
        elif command == b'U':
            header = read(fd, 4)
            if len(header) < 4:
                continue
            length = int.from_bytes(header, 'big')
            received = b''
            while len(received) < length:
                expected = min(BLOCK_SIZE, length - len(received))
                block = read(fd, expected)
                received += block
                if len(block) < expected:
                    break  # the upload stopped part way
                os.write(fd, ACK)
            with open(ui_file, 'wb') as f:
                f.write(received)


def main():
    args = [a for a in sys.argv[1:] if a != '--off']
    if len(args) != 2:
        sys.exit(__doc__)
    port, ui_file = args
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        serve(master, ui_file, '--off' not in sys.argv)
    finally:
        os.remove(port)


if __name__ == '__main__':
    main()
