"""Stand-in for the remote api.php server that the app's fetch_remote and post_remote talk to.

Usage: python3 stubs/remote_api.py PORT FILE
GET any path answers {"status":"ok","data":{settings, schedules}} from FILE ({} while empty);
POST {"action":"restore_backup","backup":{...}} stores settings and schedules in FILE.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, FILE = int(sys.argv[1]), sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def reply(self, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        data = {}
        if os.path.exists(FILE):
            with open(FILE, encoding="utf-8") as f:
                data = json.load(f)
        self.reply({"status": "ok", "data": data})

    def do_POST(self):
        try:
            payload = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
            backup = payload["backup"] if payload.get("action") == "restore_backup" else None
            if not isinstance(backup, dict):
                raise ValueError("restore_backup with a backup object is expected")
        except (ValueError, AttributeError, KeyError) as e:
            self.reply({"status": "error", "message": str(e)})
            return
        with open(FILE, "w", encoding="utf-8") as f:
            json.dump({"settings": backup.get("settings", {}), "schedules": backup.get("schedules", {})}, f, ensure_ascii=False)
        self.reply({"status": "ok"})


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
