#!/usr/bin/env python3
# STAND-IN for the food platforms' REST APIs (Yemeksepeti, Getir Yemek, Trendyol Yemek, Migros Yemek), which can't
# be had here. It serves the contract RestPlatformAdapter (src/Services/Integrations/PlatformCatalog.cs) calls, on
# this machine only. Point an Integrations row's BaseUrl (Ayarlar > Entegrasyonlar > API adresi) at it.
#
#   python3 stubs/PlatformApi/platform_api.py [--port 8090] [--orders orders.json]
#   --port 0 picks a free port; the first line printed is "listening on http://127.0.0.1:<port>".
#   --orders: a JSON file holding an array of orders (or {"orders": [...]}) to keep from the start.
#
# The platform's side (what the program calls):
#   GET  /orders/new           the kept orders not yet taken, as a bare JSON array. An order stays new until the
#                              program accepts or rejects it, so it is offered again on every poll until then.
#   POST /orders/{id}/accept   marks it taken (accepted)      } each recorded with its headers and body;
#   POST /orders/{id}/reject   marks it taken (rejected)      } an unknown id answers 404
#   POST /orders/{id}/status   stores its status              }
#   Any other path answers 404.
# Its own side (to feed it and to see what the program sent):
#   POST /_orders              body: one order object or an array of them, in the orders/new shape, e.g.
#                              {"id":"YS-1","customerName":"Ali Kaya","phone":"0555 111 22 33","address":"Moda Cad. 5",
#                               "paymentType":"Online Ödendi","isPrepaid":true,
#                               "items":[{"code":"","name":"Adana Kebap","quantity":2,"price":250}]}
#                              An order without "id"/"orderId" gets "P-<n>". Answers {"added":[ids]}.
#   GET  /_orders              every kept order with its state (new / accepted / rejected) and last status
#   GET  /_log                 the recorded accept, reject and status calls, oldest first
import argparse
import json
import sys
import threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

lock = threading.Lock()
orders = []      # dicts as given
state = {}       # id -> {"state": "new"|"accepted"|"rejected", "status": str|None}
log = []


def order_id(o):
    return str(o.get("id") or o.get("orderId") or "")


def keep(o):
    if not order_id(o):
        o["id"] = "P-%d" % (len(orders) + 1)
    orders.append(o)
    state[order_id(o)] = {"state": "new", "status": None}
    return order_id(o)


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, data):
        raw = json.dumps(data, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def parts(self):
        return [p for p in self.path.split("?")[0].split("/") if p]

    def do_GET(self):
        p = self.parts()
        with lock:
            if p == ["orders", "new"]:
                return self.answer(200, [o for o in orders if state[order_id(o)]["state"] == "new"])
            if p == ["_orders"]:
                return self.answer(200, [dict(o, **state[order_id(o)]) for o in orders])
            if p == ["_log"]:
                return self.answer(200, log)
        self.answer(404, {"error": "not found: " + self.path})

    def do_POST(self):
        p = self.parts()
        text = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        try:
            body = json.loads(text) if text else None
        except ValueError:
            body = text
        with lock:
            if p == ["_orders"]:
                if not isinstance(body, (list, dict)):
                    return self.answer(400, {"error": "an order object or an array of them is expected"})
                return self.answer(200, {"added": [keep(o) for o in (body if isinstance(body, list) else [body])]})
            if len(p) == 3 and p[0] == "orders" and p[2] in ("accept", "reject", "status"):
                oid, action = unquote(p[1]), p[2]
                log.append({"time": datetime.now().isoformat(timespec="seconds"), "method": "POST", "path": self.path,
                            "orderId": oid, "action": action, "headers": dict(self.headers.items()), "body": body})
                if oid not in state:
                    return self.answer(404, {"error": "order not found: " + oid})
                if action == "status":
                    state[oid]["status"] = (body or {}).get("status") if isinstance(body, dict) else None
                else:
                    state[oid]["state"] = "accepted" if action == "accept" else "rejected"
                return self.answer(200, {"ok": True})
        self.answer(404, {"error": "not found: " + self.path})


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the food platforms' REST APIs")
    ap.add_argument("--port", type=int, default=8090)
    ap.add_argument("--orders", help="JSON file with the orders to keep from the start")
    args = ap.parse_args()
    if args.orders:
        with open(args.orders, encoding="utf-8") as f:
            data = json.load(f)
        for o in (data.get("orders", []) if isinstance(data, dict) else data):
            keep(o)
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on http://127.0.0.1:%d" % srv.server_address[1], flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
