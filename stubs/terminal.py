#!/usr/bin/env python3
"""Stand-in for the card payment terminal (a device) that the library talks to.

  python3 stubs/terminal.py --com COM7 --tcp 9100    (either or both)

--com NAME: opens a pseudo-terminal pair, raw and without echo, and links NAME in the
current folder to its slave side, which Mono opens as the serial port "NAME".
--tcp PORT: listens on 127.0.0.1:PORT.
For each request frame (STX .. 0xFC ETX, then the LRC byte) it sends one reply built from
the request: STX; 0xFC and the request's command code; 0xFC and "00"; 0xFC before each
further field of the request; 0xFC, ETX, LRC. A frame whose LRC byte is wrong, or missing
(a short quiet gap after the ETX), gets a NAK instead.
It prints each request and reply in hex and runs until it is stopped.
"""
import argparse
import os
import selectors
import signal
import socket
import sys
import time
import tty

STX, ETX, FS, NAK = 0x02, 0x03, 0xFC, 0x15
QUIET_AFTER_ETX = 0.2  # seconds to wait for the LRC byte after the ETX


def hexed(data):
    return "-".join("%02X" % b for b in data)


def lrc(data):
    value = 0
    for b in data:
        value ^= b
    return value


def reply_to(request):
    """The reply to one request frame: its code, "00", then its further fields."""
    body = request[2:request.rindex(bytes([FS, ETX]))]
    fields = body.split(bytes([FS]))
    reply = bytes([FS]) + fields[0] + bytes([FS]) + b"00"
    for field in fields[1:]:
        reply += bytes([FS]) + field
    reply += bytes([FS, ETX])
    return bytes([STX]) + reply + bytes([lrc(reply)])


class Channel:
    """Collects the bytes of one line (the pseudo-terminal or a TCP connection) into frames."""

    def __init__(self, name, send):
        self.name = name
        self.send = send
        self.buffer = b""
        self.last_receive = 0.0

    def received(self, data):
        self.buffer += data
        self.last_receive = time.monotonic()
        self.answer(False)

    def answer(self, quiet):
        while True:
            stx = self.buffer.find(bytes([STX]))
            if stx < 0:
                self.buffer = b""
                return
            self.buffer = self.buffer[stx:]
            etx = self.buffer.find(bytes([FS, ETX]))
            if etx < 0:
                return
            end = etx + 3  # through the LRC byte
            if len(self.buffer) < end:
                if not quiet:
                    return
                end = etx + 2
            request, self.buffer = self.buffer[:end], self.buffer[end:]
            reply = reply_to(request) if end == etx + 3 and lrc(request[1:]) == 0 else bytes([NAK])
            print("%s request: %s" % (self.name, hexed(request)), flush=True)
            print("%s reply:   %s" % (self.name, hexed(reply)), flush=True)
            self.send(reply)

    def tick(self):
        if self.buffer and time.monotonic() - self.last_receive >= QUIET_AFTER_ETX:
            self.answer(True)


def main():
    parser = argparse.ArgumentParser(description="Payment terminal stand-in")
    parser.add_argument("--com", help="name of the COM port link to create in the current folder")
    parser.add_argument("--tcp", type=int, help="TCP port to listen on at 127.0.0.1")
    args = parser.parse_args()
    if not args.com and not args.tcp:
        parser.error("give --com, --tcp or both")

    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    selector = selectors.DefaultSelector()
    channels = []
    link = None
    try:
        if args.com:
            master, slave = os.openpty()
            tty.setraw(slave)
            # The slave side stays open here, so the line outlives each open and close of the port.
            link = os.path.abspath(args.com)
            if os.path.lexists(link):
                os.remove(link)
            os.symlink(os.ttyname(slave), link)
            channel = Channel(args.com, lambda data: os.write(master, data))
            channels.append(channel)
            selector.register(master, selectors.EVENT_READ, lambda: channel.received(os.read(master, 4096)))
            print("%s -> %s" % (args.com, os.ttyname(slave)), flush=True)
        if args.tcp:
            server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
            server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
            server.bind(("127.0.0.1", args.tcp))
            server.listen()
            selector.register(server, selectors.EVENT_READ, lambda: accept(server, selector, channels))
            print("listening on 127.0.0.1:%d" % args.tcp, flush=True)
        while True:
            for key, _ in selector.select(0.05):
                key.data()
            for channel in channels:
                channel.tick()
    except KeyboardInterrupt:
        pass
    finally:
        if link and os.path.lexists(link):
            os.remove(link)


def accept(server, selector, channels):
    connection, peer = server.accept()
    channel = Channel("TCP %s:%d" % peer, connection.sendall)
    channels.append(channel)

    def readable():
        try:
            data = connection.recv(4096)
        except ConnectionResetError:
            data = b""
        if data:
            channel.received(data)
        else:
            selector.unregister(connection)
            connection.close()
            channels.remove(channel)

    selector.register(connection, selectors.EVENT_READ, readable)


if __name__ == "__main__":
    main()
