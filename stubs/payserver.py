#!/usr/bin/env python3
# Stand-in for the payment and licence server, which these machines can't reach. It takes no
# payment and confirms no key: /pay says the plan is not paid, /api/verify refuses every key.
# Start: python3 stubs/payserver.py PORT, then write http://127.0.0.1:PORT into pay.txt in the
# program's data folder.
import html
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/pay":
            plan = html.escape(query.get("plan", [""])[0])
            page = ("<!doctype html><meta charset=\"utf-8\"><title>Оплата</title>"
                    "<h1>Тариф %s не оплачен</h1><p>Оплата здесь недоступна.</p>" % plan)
            self.reply(200, "text/html; charset=utf-8", page)
        elif url.path == "/api/verify":
            answer = {"ok": False, "error": "Ключ не подтверждён: оплата здесь недоступна."}
            self.reply(200, "application/json; charset=utf-8", json.dumps(answer, ensure_ascii=False))
        else:
            self.reply(404, "text/plain; charset=utf-8", "not found")

    def reply(self, code, content_type, text):
        body = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
