# STAND-IN for the launcher's local Python service (launcher.pyc), which is not in the repository.
# The launcher starts it as `python.exe -u -X utf8 launcher.pyc` in the install folder. It listens
# on a free port on 127.0.0.1, writes runtime-port.json beside itself with the port, its pid and
# launcherVersion (JALSALIN_LAUNCHER_VERSION, else the launcher's version), and serves a small
# page at / and {"busy": ...} at /api/host/close-state. It is busy while a file named
# service-busy exists in the install folder.
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.dirname(os.path.abspath(sys.argv[0]))
PAGE = """JalsaLin local service (stand-in)
Messages the page can post: {"type":"launcher-ready"}, {"type":"choose-storage-folder"},
{"type":"external","url":"https://example.org/"}, {"type":"telegram-recovery","url":"https://t.me/<bot>?start=recover_<32 chars>"},
{"type":"restart"}, {"type":"drag"}; also: close, permission microphone, permission notifications.
"""


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/host/close-state":
            body = json.dumps({"busy": os.path.exists(os.path.join(ROOT, "service-busy"))})
            kind = "application/json"
        elif self.path == "/":
            body, kind = PAGE, "text/plain; charset=utf-8"
        else:
            self.send_error(404)
            return
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    port = server.server_address[1]
    runtime = {"port": port, "pid": os.getpid(),
               "launcherVersion": os.environ.get("JALSALIN_LAUNCHER_VERSION", "1.0.0")}
    with open(os.path.join(ROOT, "runtime-port.json"), "w", encoding="utf-8") as handle:
        json.dump(runtime, handle)
    print("service listening on http://127.0.0.1:%d/ for host %s" % (port, os.environ.get("JALSALIN_HOST_PID", "?")))
    server.serve_forever()


if __name__ == "__main__":
    main()
