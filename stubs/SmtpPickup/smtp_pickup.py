#!/usr/bin/env python3
"""Stand-in for a mail server (SMTP), for tests and local runs; it replaces the SMTP server that
System.Net.Mail.SmtpClient would deliver to. Mono's SmtpClient ignores deliveryMethod and
specifiedPickupDirectory in the configuration and always sends over the network, so this server
takes every message and writes it as an .eml file into a folder, as a pickup directory holds them
(X-Sender and X-Receiver lines, then the message).

Usage: python3 smtp_pickup.py <port> <folder>
Listens on 127.0.0.1; port 0 picks a free one. Prints "listening on 127.0.0.1:<port>" when ready.
"""
import os
import socketserver
import sys
import uuid


class Handler(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode("ascii"))
        self.wfile.flush()

    def handle(self):
        self.reply("220 127.0.0.1 stand-in SMTP")
        sender, receivers = "", []
        while True:
            line = self.rfile.readline()
            if not line:
                return
            command = line.decode("latin-1").strip()
            verb = command[:4].upper()
            if verb in ("HELO", "EHLO"):
                self.reply("250 127.0.0.1")
            elif verb == "MAIL":
                sender, receivers = command[10:].strip(), []
                self.reply("250 OK")
            elif verb == "RCPT":
                receivers.append(command[8:].strip())
                self.reply("250 OK")
            elif verb == "DATA":
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                data = []
                while True:
                    line = self.rfile.readline()
                    if not line or line.rstrip(b"\r\n") == b".":
                        break
                    data.append(line[1:] if line.startswith(b"..") else line)
                head = "X-Sender: %s\r\n" % sender + "".join("X-Receiver: %s\r\n" % r for r in receivers)
                path = os.path.join(self.server.folder, uuid.uuid4().hex + ".eml")
                with open(path + ".part", "wb") as f:
                    f.write(head.encode("latin-1") + b"".join(data))
                os.replace(path + ".part", path)
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("250 OK")


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: smtp_pickup.py <port> <folder>")
    os.makedirs(sys.argv[2], exist_ok=True)
    server = socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.daemon_threads = True
    server.folder = sys.argv[2]
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
