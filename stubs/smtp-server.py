# Stand-in for the SMTP server smtp.mailhost.example:587: EHLO, STARTTLS, no AUTH; each message lands as a .eml file.
import os, socketserver, ssl, sys, time

PORT, CERT, KEY, FOLDER = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
HOST = "smtp.mailhost.example"
TLS = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
TLS.load_cert_chain(CERT, KEY)
os.makedirs(FOLDER, exist_ok=True)


class Handler(socketserver.StreamRequestHandler):
    def reply(self, text):
        self.wfile.write(text.encode() + b"\r\n")
        self.wfile.flush()

    def handle(self):
        tls, sender, rcpts = False, None, []
        self.reply(f"220 {HOST} ESMTP stand-in")
        while line := self.rfile.readline(4096):
            cmd, _, arg = line.decode("utf-8", "replace").strip().partition(" ")
            cmd = cmd.upper()
            if cmd == "EHLO":
                sender, rcpts = None, []
                self.reply(f"250 {HOST}" if tls else f"250-{HOST}\r\n250 STARTTLS")
            elif cmd == "HELO":
                self.reply(f"250 {HOST}")
            elif cmd == "STARTTLS" and not tls:
                self.reply("220 Ready to start TLS")
                self.request = TLS.wrap_socket(self.request, server_side=True)
                self.rfile, self.wfile = self.request.makefile("rb"), self.request.makefile("wb")
                tls, sender, rcpts = True, None, []
            elif cmd == "MAIL" and arg.upper().startswith("FROM:"):
                sender, rcpts = arg[5:].strip().split(" ")[0], []
                self.reply("250 OK")
            elif cmd == "RCPT" and arg.upper().startswith("TO:"):
                if sender is None:
                    self.reply("503 MAIL first")
                    continue
                rcpts.append(arg[3:].strip().split(" ")[0])
                self.reply("250 OK")
            elif cmd == "DATA":
                if not rcpts:
                    self.reply("503 RCPT first")
                    continue
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                data = [f"Return-Path: {sender}\r\nX-Envelope-To: {', '.join(rcpts)}\r\n".encode()]
                while (line := self.rfile.readline()) not in (b".\r\n", b".\n", b""):
                    data.append(line[1:] if line.startswith(b".") else line)
                path = os.path.join(FOLDER, f"{time.strftime('%Y%m%d-%H%M%S')}-{time.time_ns() % 10**9:09d}.eml")
                with open(path + ".tmp", "wb") as f:
                    f.writelines(data)
                os.replace(path + ".tmp", path)
                sender, rcpts = None, []
                self.reply("250 OK queued as " + os.path.basename(path))
            elif cmd == "RSET":
                sender, rcpts = None, []
                self.reply("250 OK")
            elif cmd == "NOOP":
                self.reply("250 OK")
            elif cmd == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Handler).serve_forever()
