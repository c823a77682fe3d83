# Stand-in for the random-picture API (https://api.mtyqx.cn/api/random.php), which these machines cannot reach.
# python3 stubs/random_image_server.py PORT FOLDER: every GET on 127.0.0.1:PORT, whatever its path,
# gets the bytes of a file chosen at random from FOLDER; a 404 when FOLDER holds no file.
import os
import random
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, folder = int(sys.argv[1]), sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        files = [f for f in os.listdir(folder) if os.path.isfile(os.path.join(folder, f))]
        if not files:
            self.send_error(404)
            return
        with open(os.path.join(folder, random.choice(files)), "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
