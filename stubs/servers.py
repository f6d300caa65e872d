#!/usr/bin/env python3
"""Stand-ins for the four servers the console calls, none of which can be had here.

  NWS API (api.weather.gov)             HTTPS, answers by Host header on the --https port
  place search (nominatim...)           HTTPS, same port
  group portal (the ApiBaseUrl setting) HTTP on --portal-port
  Boondock transcriptions (Boondock.dat) HTTP on --boondock-port

Each reply is computed from the request and the small data files in stubs/data/; the portal keeps
its tokens, incidents and spotter reports in a state file of the run's. Loopback only.
"""
import argparse, datetime, io, json, math, os, secrets, ssl, struct, threading, wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
PAGE_SIZE = 50


def load(name):
    with open(os.path.join(DATA, name), encoding="utf-8") as f:
        return json.load(f)


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def iso(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%S.%fZ")


def parse_time(text):
    """ISO 8601 with Z or an offset, with up to 7 fractional digits as .NET writes them."""
    text = text.strip().replace("Z", "+00:00")
    if "." in text:
        head, rest = text.split(".", 1)
        digits = "".join(ch for ch in rest if ch.isdigit())
        text = head + "." + digits[:6].ljust(6, "0") + rest[len(digits):]
    moment = datetime.datetime.fromisoformat(text)
    return moment if moment.tzinfo else moment.replace(tzinfo=datetime.timezone.utc)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body=None, content_type="application/json", headers=None):
        data = body if isinstance(body, bytes) else json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(data)

    def bearer(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:].strip() if auth.startswith("Bearer ") else ""

    def body(self):
        return json.loads(self.raw_body or b"null")

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        # Read before any reply, so a refused request leaves no body on a kept-alive connection.
        self.raw_body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        try:
            self.server.app(self, method, url.path, query)
        except Exception as error:  # a stand-in reports its own faults as a 500
            self.reply(500, {"error": str(error)})


# ---------------------------------------------------------------- NWS API and place search (HTTPS)

def public_app(handler, method, path, query):
    host = (handler.headers.get("Host") or "").split(":")[0]
    if host.startswith("nominatim"):
        return place_search(handler, path, query)
    nws = load("nws.json")
    base = f"https://{host}"
    if path == "/alerts/active":
        area = query.get("area", "").upper()
        features = [alert_feature(a, base) for a in nws["alerts"] if area in alert_states(a)]
        return handler.reply(200, {"type": "FeatureCollection", "features": features}, "application/geo+json")
    parts = path.strip("/").split("/")
    if len(parts) == 2 and parts[0] == "offices":
        office = nws["offices"].get(parts[1].upper())
        if office is None:
            return handler.reply(404, {"title": "Not Found", "detail": f"Office {parts[1]} not found"})
        zones = [f"{base}/zones/county/{code}" for code in office["counties"]]
        return handler.reply(200, {"id": parts[1].upper(), "name": office["name"], "responsibleCounties": zones})
    if len(parts) == 3 and parts[0] == "zones" and parts[2] in nws["zones"]:
        return handler.reply(200, {"id": parts[2], "properties": {"id": parts[2], "name": nws["zones"][parts[2]]}})
    handler.reply(404, {"title": "Not Found"})


def alert_states(alert):
    return {code[:2] for code in alert["ugc"]}


def alert_feature(alert, base):
    """Times are relative to now, so the alerts stay active whenever the stand-in runs."""
    sent = now() - datetime.timedelta(minutes=alert["sent_minutes_ago"])
    expires = sent + datetime.timedelta(minutes=alert["lasts_minutes"])
    props = {k: alert[k] for k in ("event", "severity", "urgency", "certainty", "areaDesc", "headline",
                                   "description", "instruction", "senderName")}
    props.update(status="Actual", messageType="Alert", web="https://www.weather.gov",
                 sent=sent.isoformat(timespec="seconds"), effective=sent.isoformat(timespec="seconds"),
                 expires=expires.isoformat(timespec="seconds"),
                 affectedZones=[f"{base}/zones/county/{code}" for code in alert["ugc"]],
                 geocode={"UGC": alert["ugc"]})
    return {"id": f"{base}/alerts/{alert['id']}", "type": "Feature", "properties": props}


def place_search(handler, path, query):
    if path != "/search":
        return handler.reply(404, {"error": "not found"})
    text = query.get("q", "").strip().lower()
    limit = int(query.get("limit", "10"))
    found = [p for p in load("places.json") if text and text in p["display_name"].lower()][:limit]
    handler.reply(200, [{"lat": p["lat"], "lon": p["lon"], "display_name": p["display_name"], "type": p["type"]}
                        for p in found])


# ---------------------------------------------------------------- group portal (HTTP)

class Portal:
    """Tokens, numbers and synced rows are kept in the state file, so a restart forgets no install."""

    def __init__(self, state_path):
        self.lock = threading.Lock()
        self.state_path = state_path
        state = {}
        if os.path.exists(state_path):
            with open(state_path, encoding="utf-8") as f:
                state = json.load(f)
        self.tokens = state.get("tokens", {})
        self.rows = state.get("rows", {"incidents": {}, "spotter-reports": {}})
        self.numbers = state.get("numbers", {})
        self.last_stamp = parse_time(state["last_stamp"]) if "last_stamp" in state else now()

    def save(self):
        with open(self.state_path, "w", encoding="utf-8") as f:
            json.dump({"tokens": self.tokens, "rows": self.rows, "numbers": self.numbers,
                       "last_stamp": iso(self.last_stamp)}, f)

    def stamp(self):
        """A server time later than every one handed out before, so pulls page without gaps."""
        self.last_stamp = max(now(), self.last_stamp + datetime.timedelta(microseconds=1))
        return iso(self.last_stamp)

    def next_number(self, group):
        self.numbers[group] = self.numbers.get(group, 0) + 1
        return f"{now().year}-{self.numbers[group]:04d}"

    def __call__(self, handler, method, path, query):
        data = load("portal.json")
        parts = path.strip("/").split("/")
        with self.lock:
            if method == "GET" and len(parts) == 3 and parts[:2] == ["api", "provision"]:
                code = data["codes"].get(parts[2])
                if code is None or code.get("revoked"):
                    return handler.reply(404, {"error": "Invalid or revoked provisioning code"})
                group = data["groups"][code["group"]]
                if not group["active"]:
                    return handler.reply(403, {"error": "Group is inactive"})
                token = secrets.token_hex(16)
                self.tokens[token] = code["group"]
                self.save()
                return handler.reply(200, self.config(code["group"], group, token))

            group_id = self.tokens.get(handler.bearer())
            if group_id is None:
                return handler.reply(401, {"error": "Unknown or revoked token"})
            if path == "/api/ping":
                return handler.reply(200, {"ok": True, "time": iso(now())})
            if path == "/api/config":
                return handler.reply(200, self.config(group_id, data["groups"][group_id], handler.bearer()))
            if path == "/api/incidents/next-number":
                number = self.next_number(group_id)
                self.save()
                return handler.reply(200, {"incident_number": number})
            if len(parts) == 3 and parts[:2] == ["api", "sync"] and parts[2] in self.rows:
                store = self.rows[parts[2]].setdefault(group_id, {})
                if method == "POST":
                    stored = [self.store(store, row, group_id, parts[2]) for row in handler.body()]
                    self.save()
                    return handler.reply(200, stored)
                since = parse_time(query.get("since", "0001-01-01T00:00:00Z"))
                newer = sorted((r for r in store.values() if parse_time(r["updated_at"]) > since),
                               key=lambda r: parse_time(r["updated_at"]))
                page = newer[:PAGE_SIZE]
                headers = {"X-Next-Since": page[-1]["updated_at"]} if len(newer) > PAGE_SIZE else {}
                return handler.reply(200, page, headers=headers)
        handler.reply(404, {"error": "not found"})

    def store(self, store, row, group_id, kind):
        row = dict(row)
        if kind == "incidents" and not row.get("incident_number"):
            kept = store.get(row["sync_id"], {}).get("incident_number")
            row["incident_number"] = kept or self.next_number(group_id)
        row["updated_at"] = self.stamp()
        store[row["sync_id"]] = row
        return row

    @staticmethod
    def config(group_id, group, token):
        config = {k: v for k, v in group.items() if k != "active"}
        config.update(group_id=group_id, api_token=token)
        return config


# ---------------------------------------------------------------- Boondock (HTTP)

def boondock_app(handler, method, path, query):
    data = load("boondock.json")
    if handler.bearer() != data["api_key"]:
        return handler.reply(401, {"error": "Invalid API key"})
    recordings = sorted(data["recordings"], key=lambda r: r["minutes_ago"])
    if path == "/api/v1/transcriptions":
        page, per_page = int(query.get("page", "1")), int(query.get("per_page", "20"))
        chosen = recordings[(page - 1) * per_page: page * per_page]
        items = [dict({k: v for k, v in r.items() if k != "minutes_ago"}, status="completed", is_duplicate=False,
                      filesize=len(wav(r["duration"])),
                      timestamp=(now() - datetime.timedelta(minutes=r["minutes_ago"])).strftime("%Y%m%d_%H%M%S"))
                 for r in chosen]
        return handler.reply(200, {"data": items, "page": page, "per_page": per_page, "total": len(recordings)})
    name = path[len("/api/"):] if path.startswith("/api/") else ""
    match = next((r for r in recordings if r["filename"] == name), None)
    if match is None:
        return handler.reply(404, {"error": "Recording not found"})
    handler.reply(200, wav(match["duration"]), "audio/wav")


def wav(seconds):
    """A quiet 440 Hz tone of the recording's length, 8 kHz mono."""
    buffer = io.BytesIO()
    with wave.open(buffer, "wb") as out:
        out.setnchannels(1)
        out.setsampwidth(2)
        out.setframerate(8000)
        frames = int(8000 * seconds)
        out.writeframes(b"".join(struct.pack("<h", int(3000 * math.sin(2 * math.pi * 440 * i / 8000)))
                                 for i in range(frames)))
    return buffer.getvalue()


def serve(port, app, context=None):
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.app = app
    if context:
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--cert", required=True, help="PEM certificate for the two HTTPS host names")
    parser.add_argument("--key", required=True)
    parser.add_argument("--state", required=True, help="JSON file for the portal's tokens and synced rows")
    parser.add_argument("--https-port", type=int, default=443)
    parser.add_argument("--portal-port", type=int, default=8765)
    parser.add_argument("--boondock-port", type=int, default=8766)
    args = parser.parse_args()

    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    serve(args.https_port, public_app, context)
    serve(args.portal_port, Portal(args.state))
    serve(args.boondock_port, boondock_app)
    print(f"stand-ins: https 127.0.0.1:{args.https_port}, portal http://127.0.0.1:{args.portal_port}, "
          f"boondock http://127.0.0.1:{args.boondock_port}", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
