#!/usr/bin/python3
# A stand-in for the fax service's REST and SOAP API, used by the tests and by the README's
# start command.
# Usage: faxservice.py PORT USER PASSWORD EMAIL CALLERID FOLDER
# Serves http://127.0.0.1:PORT/ for one account: GET /myProfile and POST /send/fax (REST, Basic
# authorization, {"Error": null|{"Code","Message"}, "Result": ...} with HTTP 200, but code 433 for
# bad credentials with HTTP 401), and POST / with a SOAPAction header (SOAP do_send_fax, faults
# are HTTP 500). Each accepted fax is stored base64-decoded in FOLDER as fax-<n>-<cnumber>.pdf; an
# upload cut off before its Content-Length (a cancelled send) stores nothing and gets no answer.
# Runs in the foreground until SIGTERM/SIGINT and logs one line per request to stderr.
import base64
import binascii
import json
import os
import re
import signal
import sys
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit
from xml.sax.saxutils import escape

SOAP_HEAD = ('<?xml version="1.0" encoding="UTF-8"?><SOAP-ENV:Envelope xmlns:SOAP-ENV='
             '"http://schemas.xmlsoap.org/soap/envelope/"><SOAP-ENV:Body>')
SOAP_TAIL = '</SOAP-ENV:Body></SOAP-ENV:Envelope>'
BAD_LOGIN = "_bad_username_or_password_"


def normalize(number):
    """The client gives a 10-digit number a leading 1; do the same before comparing."""
    number = (number or "").strip()
    return "1" + number if len(number) == 10 else number


def local_name(tag):
    return tag.rsplit("}", 1)[-1]


class FaxService:
    def __init__(self, user, password, email, callerid, folder):
        self.user, self.password = user, password
        self.email, self.callerid, self.folder = email, callerid, folder
        self.lock = threading.Lock()

    def login_ok(self, user, password):
        return (user, password) == (self.user, self.password)

    def check_fax(self, snumber, cnumber, data):  # -> (error text, None) or (None, fax bytes)
        if normalize(snumber) != normalize(self.callerid):
            return "sender number %r is not the account's caller id" % (snumber or ""), None
        if not re.fullmatch(r"[0-9]{11}", cnumber or ""):
            return "fax number %r is not 11 digits" % (cnumber or ""), None
        try:
            fax = base64.b64decode(re.sub(r"\s", "", data or ""), validate=True)
        except (binascii.Error, ValueError):
            return "fax data is not valid base64", None
        if not fax:
            return "fax data is empty", None
        return None, fax

    def store(self, cnumber, fax):  # under the first free fax-<n>-<cnumber>.pdf; returns the name
        with self.lock:
            n = 1
            while os.path.exists(os.path.join(self.folder, "fax-%d-%s.pdf" % (n, cnumber))):
                n += 1
            name = "fax-%d-%s.pdf" % (n, cnumber)
            tmp = os.path.join(self.folder, "." + name + ".tmp")
            with open(tmp, "wb") as f:  # write then rename, so a reader never sees half a file
                f.write(fax)
            os.replace(tmp, os.path.join(self.folder, name))
        return name


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # so "Expect: 100-continue" is answered at once
    timeout = 120                  # a client that stalls mid-upload is dropped after this
    service = None                 # the FaxService, set in main()

    def log_request(self, code="-", size="-"):
        pass  # one line per request is written by note() instead

    def note(self, outcome):
        self.log_message("%s %s -> %s", self.command, self.path, outcome)

    def answer(self, status, ctype, body):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)
        self.close_connection = True

    def rest(self, result=None, code=None, message=None):
        error = None if code is None else {"Code": code, "Message": message}
        body = json.dumps({"Error": error, "Result": result}).encode("utf-8")
        self.answer(401 if code == 433 else 200, "application/json; charset=utf-8", body)
        self.note("error %d %s" % (code, message) if code is not None else "ok %s" % result)

    def soap_fault(self, text):
        body = (SOAP_HEAD + "<SOAP-ENV:Fault><faultcode>SOAP-ENV:Client</faultcode><faultstring>"
                + escape(text) + "</faultstring></SOAP-ENV:Fault>" + SOAP_TAIL)
        self.answer(500, "text/xml; charset=utf-8", body.encode("utf-8"))
        self.note("500 fault %s" % text)

    def read_body(self):  # the whole body, or None if the client left before Content-Length
        try:
            length = int(self.headers.get("Content-Length", "0"))
        except ValueError:
            length = 0
        try:
            body = self.rfile.read(length) if length > 0 else b""
        except OSError:  # reset by the client, or the timeout above
            body = b""
        if len(body) < max(length, 0):
            self.close_connection = True
            self.note("upload cut off after %d of %d bytes, nothing stored" % (len(body), length))
            return None
        return body

    def basic_login(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Basic "):
            return False
        try:
            user, _, password = base64.b64decode(auth[6:].strip()).decode("utf-8").partition(":")
        except (binascii.Error, ValueError):
            return False
        return self.service.login_ok(user, password)

    def do_GET(self):
        svc = self.service
        if urlsplit(self.path).path != "/myProfile":
            return self.rest(code=404, message="unknown action %s" % self.path)
        if not self.basic_login():
            return self.rest(code=433, message="Bad user name or password")
        self.rest({"EMail": svc.email, "Pbx_Customer": {"CallerId": svc.callerid},
                   "Fax_Lines": []})

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.read_body()
        if body is None:
            return
        if path == "/send/fax":
            self.rest_send(body)
        elif path == "/":
            self.soap_send(body)
        else:
            self.rest(code=404, message="unknown action %s" % self.path)

    def rest_send(self, body):
        if not self.basic_login():
            return self.rest(code=433, message="Bad user name or password")
        try:
            fields = json.loads(body.decode("utf-8"))
            if not isinstance(fields, dict):
                raise ValueError("not an object")
        except ValueError:
            return self.rest(code=400, message="request body is not a JSON object")
        text = {k: str(fields.get(k) or "") for k in ("snumber", "cnumber", "data")}
        error, fax = self.service.check_fax(text["snumber"], text["cnumber"], text["data"])
        if error:
            return self.rest(code=422, message=error)
        name = self.service.store(text["cnumber"], fax)
        self.rest({"Status": "sent", "Result": name})

    def soap_send(self, body):
        if not self.headers.get("SOAPAction", "").strip().strip('"').endswith("do_send_fax"):
            return self.soap_fault("unknown or missing SOAPAction at do_send_fax")
        try:
            call = next(e for e in ET.fromstring(body).iter() if local_name(e.tag) == "do_send_fax")
        except (ET.ParseError, StopIteration):
            return self.soap_fault("malformed SOAP envelope at do_send_fax")
        args = {local_name(e.tag): (e.text or "") for e in call}
        if not self.service.login_ok(args.get("username"), args.get("password")):
            return self.soap_fault(BAD_LOGIN)
        error, fax = self.service.check_fax(args.get("snumber"), args.get("cnumber"),
                                            args.get("data"))
        if error:
            return self.soap_fault(error + " at do_send_fax")
        name = self.service.store(args["cnumber"], fax)
        body = (SOAP_HEAD + '<ns1:do_send_faxResponse xmlns:ns1="urn:fax"><return>' + escape(name)
                + "</return></ns1:do_send_faxResponse>" + SOAP_TAIL)
        self.answer(200, "text/xml; charset=utf-8", body.encode("utf-8"))
        self.note("200 stored %s" % name)


def main():
    if len(sys.argv) != 7:
        sys.exit("usage: faxservice.py PORT USER PASSWORD EMAIL CALLERID FOLDER")
    port, user, password, email, callerid, folder = sys.argv[1:]
    os.makedirs(folder, exist_ok=True)
    Handler.service = FaxService(user, password, email, callerid, folder)
    server = ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    print("faxservice: listening on http://127.0.0.1:%d/, faxes go to %s"
          % (server.server_address[1], folder), file=sys.stderr, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
