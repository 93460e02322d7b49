#!/usr/bin/env python3
"""Stand-in of the Streetapps HTTP API (the real server can't be had here).

Serves what quaneLin.Core3.Data.StreetappsApiHelpers (008) and the StreetappsApiExchangeRepository (003) send
and read, python3 standard library only:

  POST /auth/login                      {"username","password"} -> {"token"}
  GET  /env                             -> {"auth":{"type":...}}
  GET  /diep/config/exchange            -> the exchange XML given with --config
  GET  /diep/erfasser                   -> [{"value","label"}] from the table erfasser(value, label)
  POST /diep/nonquery/{queryId}         {"queryParams"} or {"columns","queryParams","rows"} -> [{"rowsAffected"}]
  POST /diep/getdata/{queryId}?pageSize=&pagenumber=  {"queryParams"} -> [{"columns","rows"}]
  POST /diep/getdata/{queryId}/pagecount?pageSize=    {"queryParams"} -> {"pageCount"}
  POST /diep/fotos                      multipart upload, files kept in --uploads

The query ids are those ExchangeDbObject.FromConfig gives the remote statements of the exchange configuration
(<object>-remote-export-sql-<name or index>, <object>-remote-import-sql-...); their SQL runs against the SQLite
file given with --db. Parameters are written @name or :name; with rows, ":{Column}" takes the row's value (as in
the library's SqliteDbRepository). Requests other than /auth/login and /env need "Authorization: Bearer <token>"
with a token this server issued (--auth streetappsdb-token, the default). With --auth windows-integrated every
request is answered 401 "WWW-Authenticate: NTLM" (no NTLM here).
Errors are answered as {"error":{"name","message"}}.

    python3 streetapps_api.py PORT --db server.db --config exchange.xml [--init init.sql]
        [--user admin --password secret] [--auth streetappsdb-token] [--uploads DIR]
"""
import argparse
import base64
import json
import math
import os
import re
import secrets
import sqlite3
import xml.etree.ElementTree as ET
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs


class ApiError(Exception):
    def __init__(self, status, name, message):
        super().__init__(message)
        self.status, self.name, self.message = status, name, message


def read_queries(config_path):
    """Query ids of the remote statements, named as ExchangeDbObject.FromConfig names them."""
    queries = {}
    folder = os.path.dirname(os.path.abspath(config_path))
    root = ET.parse(config_path).getroot()
    i = 0
    for objs in root.iter("exchangeobjects"):
        for obj in objs.findall("exchangeobject"):
            name = obj.get("name") or "exchangeobject_%d" % i
            for query in ("remote/export/sql", "remote/import/sql"):
                for j, sql in enumerate(obj.findall(query)):
                    if sql.get("source"):
                        with open(os.path.join(folder, sql.get("source")), encoding="utf-8") as f:
                            text = f.read()
                    else:
                        text = "".join(sql.itertext())
                    if text.strip():
                        qid = "%s-%s-%s" % (name, query.replace("/", "-"), sql.get("name") or j)
                        queries[qid] = text.strip()
            i += 1
    return queries


def db_type(values):
    """DbType name of a result column, from its first non-null value."""
    for v in values:
        if v is None:
            continue
        if isinstance(v, int):
            return "Int64"
        if isinstance(v, float):
            return "Double"
        return "String"
    return "String"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    cfg = None
    tokens = set()

    def log_message(self, fmt, *args):
        pass

    # -- plumbing --
    def send(self, status, body, ctype="application/json", headers=None):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def json_body(self):
        raw = self.raw
        try:
            return json.loads(raw.decode("utf-8")) if raw.strip() else {}
        except ValueError as e:
            raise ApiError(400, "BadRequest", "body is no JSON: %s" % e)

    def handle_any(self, method):
        try:
            n = int(self.headers.get("Content-Length") or 0)
            self.raw = self.rfile.read(n) if n else b""
            url = urlsplit(self.path)
            path, args = url.path.rstrip("/"), parse_qs(url.query)
            if self.cfg.auth == "windows-integrated" and not self.headers.get("Authorization"):
                raise ApiError(401, "Unauthorized", "windows authentication required")
            if method == "POST" and path == "/auth/login":
                return self.send(200, json.dumps({"token": self.login(self.json_body())}))
            if method == "GET" and path == "/env":
                return self.send(200, json.dumps({"auth": {"type": self.cfg.auth}}))
            self.check_token()
            if method == "GET" and path == "/diep/config/exchange":
                with open(self.cfg.config, "rb") as f:
                    return self.send(200, f.read(), "application/xml")
            if method == "GET" and path == "/diep/erfasser":
                cols, rows = self.run_query("select value, label from erfasser order by label", {})
                return self.send(200, json.dumps([{"value": str(r[0]), "label": r[1]} for r in rows]))
            if method == "POST" and path == "/diep/fotos":
                return self.send(200, json.dumps({"files": self.save_upload()}))
            m = re.match(r"^/diep/(nonquery|getdata)/([^/]+)(/pagecount)?$", path)
            if method == "POST" and m:
                return self.send(200, json.dumps(self.diep(m.group(1), m.group(2), m.group(3), args)))
            raise ApiError(404, "NotFound", "no route %s %s" % (method, path))
        except ApiError as e:
            headers = {}
            if e.status == 401:
                headers["WWW-Authenticate"] = ("NTLM" if self.cfg.auth == "windows-integrated"
                                               else 'Bearer realm="streetapps-api"')
            self.send(e.status, json.dumps({"error": {"name": e.name, "message": e.message}}), headers=headers)
        except sqlite3.Error as e:
            self.send(500, json.dumps({"error": {"name": type(e).__name__, "message": str(e)}}))

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    # -- auth --
    def login(self, body):
        if body.get("username") != self.cfg.user or body.get("password") != self.cfg.password:
            raise ApiError(401, "LoginFailed", "wrong username or password")
        token = secrets.token_hex(16)
        self.tokens.add(token)
        return token

    def check_token(self):
        if self.cfg.auth != "streetappsdb-token":
            return
        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("Bearer ") or auth[7:] not in self.tokens:
            raise ApiError(401, "Unauthorized", "missing or invalid token")

    # -- data --
    def connect(self):
        return sqlite3.connect(self.cfg.db, timeout=30)

    def run_query(self, sql, params):
        con = self.connect()
        try:
            cur = con.execute(sql, params)
            return [d[0] for d in cur.description], cur.fetchall()
        finally:
            con.close()

    def diep(self, kind, qid, pagecount, args):
        body = self.json_body()
        if qid not in self.cfg.queries:
            raise ApiError(404, "NotFound", "unknown query id %s" % qid)
        sql = self.cfg.queries[qid]
        params = body.get("queryParams") or {}
        if kind == "nonquery":
            return self.nonquery(sql, params, body)
        page_size = self.int_arg(args, "pageSize")
        if pagecount:
            cols, rows = self.run_query("select count(*) from (%s)" % sql, params)
            return {"pageCount": int(math.ceil(rows[0][0] / float(page_size)))}
        page = self.int_arg(args, "pagenumber")
        if page < 1:
            raise ApiError(400, "BadRequest", "pagenumber has to be greater than 0")
        params = dict(params, __pagesize=page_size, __offset=page_size * (page - 1))
        cols, rows = self.run_query("select * from (%s) LIMIT :__pagesize OFFSET :__offset" % sql, params)
        rows = [[base64.b64encode(v).decode() if isinstance(v, bytes) else v for v in r] for r in rows]
        return [{"columns": {c: db_type([r[i] for r in rows]) for i, c in enumerate(cols)},
                 "rows": [dict(zip(cols, r)) for r in rows]}]

    def nonquery(self, sql, params, body):
        con = self.connect()
        try:
            if "rows" not in body:
                counts = [con.execute(sql, params).rowcount]
            else:
                # ":{Column}" takes the row's value, one run per row, all rows in one transaction
                columns = list((body.get("columns") or {}).keys())
                for i, c in enumerate(columns):
                    sql = sql.replace(":{%s}" % c, ":__c%d" % i)
                counts = []
                for row in body["rows"] or []:
                    p = dict(params)
                    p.update({"__c%d" % i: row.get(c) for i, c in enumerate(columns)})
                    counts.append(con.execute(sql, p).rowcount)
            con.commit()
            return [{"rowsAffected": n} for n in counts]
        finally:
            con.close()

    @staticmethod
    def int_arg(args, name):
        try:
            return int(args[name][0])
        except (KeyError, ValueError):
            raise ApiError(400, "BadRequest", "query argument %s is missing or no number" % name)

    def save_upload(self):
        raw = self.raw
        head = ("Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")).encode()
        msg = BytesParser().parsebytes(head + raw)
        if not msg.is_multipart():
            raise ApiError(400, "BadRequest", "multipart/form-data expected")
        saved = []
        for part in msg.get_payload():
            filename = part.get_filename()
            if filename:
                name = os.path.basename(filename.replace("\\", "/"))
                with open(os.path.join(self.cfg.uploads, name), "wb") as f:
                    f.write(part.get_payload(decode=True) or b"")
                saved.append(name)
        if not saved:
            raise ApiError(400, "BadRequest", "no file in upload")
        return saved


def main():
    ap = argparse.ArgumentParser(description="Stand-in of the Streetapps API")
    ap.add_argument("port", type=int)
    ap.add_argument("--db", required=True, help="SQLite file the statements run against")
    ap.add_argument("--config", required=True, help="exchange configuration XML")
    ap.add_argument("--init", help="SQL script run on the database at start")
    ap.add_argument("--user", default="admin")
    ap.add_argument("--password", default="secret")
    ap.add_argument("--auth", default="streetappsdb-token", choices=["streetappsdb-token", "windows-integrated"])
    ap.add_argument("--uploads", default="uploads", help="folder for uploaded files")
    cfg = ap.parse_args()
    cfg.queries = read_queries(cfg.config)
    os.makedirs(cfg.uploads, exist_ok=True)
    if cfg.init:
        con = sqlite3.connect(cfg.db)
        with open(cfg.init, encoding="utf-8") as f:
            con.executescript(f.read())
        con.commit()
        con.close()
    Handler.cfg = cfg
    server = ThreadingHTTPServer(("127.0.0.1", cfg.port), Handler)
    server.daemon_threads = True
    print("Streetapps API stand-in on http://127.0.0.1:%d" % cfg.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
