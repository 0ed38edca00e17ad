#!/usr/bin/env python3
"""STAND-IN for Microsoft SQL Server (not to be had here), for the program's System.Data.SqlClient calls.

Answers the SQL Server Browser lookup (UDP 1434) for one named instance and serves TDS 7.4 on one TCP port:
PRELOGIN (no encryption), LOGIN7 for `sa` with the password it is started with (integrated security and
wrong passwords are refused as login failures), SQL batches and sp_executesql calls with NVARCHAR and INT
parameters, which run for real on SQLite holding the database EDTV2, made fresh at each start from
stubs/edtv2.sql. Only the T-SQL that the program's batches
use is rewritten for SQLite: USE db, [db].[dbo]. prefixes, TOP n, isnull, statements with no separator.
Every result goes back as NVARCHAR columns; a failing statement goes back as an ERROR token.
"""
import argparse, os, re, socket, socketserver, sqlite3, struct, threading

HERE = os.path.dirname(os.path.abspath(__file__))
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
DATABASES = ("edtv2", "master")
STARTERS = ("select", "insert", "delete", "update", "use", "create", "drop", "alter")
lock = threading.Lock()


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(status, rows=0, command=0):
    return b"\xFD" + struct.pack("<HHQ", status, command, rows)


def error(number, message, severity=16):
    return token(0xAA, struct.pack("<iBB", number, 1, severity) + us_varchar(message) + b_varchar(options.instance) + b_varchar("") + struct.pack("<i", 1))


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + b_varchar(new) + b_varchar(old))


def tokenize(sql):
    return re.findall(r"'(?:[^']|'')*'|\[[^\]]*\]|[@\w]+|\S", sql)


def database(tok):
    """The database that a USE or a [db].[dbo]. prefix names, upper-cased; an unknown one is an error."""
    name = tok.strip("[]").lower()
    if name not in DATABASES:
        raise sqlite3.OperationalError("Database '%s' does not exist. Make sure that the name is entered correctly." % name)
    return name.upper()


def nvarchar(value):
    if value is None:
        return b"\xFF\xFF"
    data = str(value).encode("utf-16-le")[:8000]
    return struct.pack("<H", len(data)) + data


def split(tokens):
    """Statements of a batch: at ';' or at a keyword that starts a statement outside parentheses."""
    statements, current, depth = [], [], 0
    for tok in tokens:
        depth += (tok == "(") - (tok == ")")
        if tok == ";" or (depth == 0 and tok.lower() in STARTERS and current):
            statements.append(current)
            current = []
        if tok != ";":
            current.append(tok)
    return [s for s in statements + [current] if s]


def rewrite(tokens):
    """T-SQL of one statement to SQLite: drops [db].[dbo]. prefixes, isnull -> ifnull, TOP n -> LIMIT n."""
    out, limits, depth, i = [], {}, 0, 0
    while i < len(tokens):
        tok = tokens[i]
        if i + 3 < len(tokens) and tokens[i + 1] == "." and tokens[i + 3] == ".":
            database(tok)
            i += 4
            continue
        if tok.lower() == "top" and out and out[-1].lower() == "select" and i + 1 < len(tokens):
            limits[depth] = tokens[i + 1]
            i += 2
            continue
        if tok == ")" and depth in limits:
            out += ["LIMIT", limits.pop(depth)]
        depth += (tok == "(") - (tok == ")")
        out.append("ifnull" if tok.lower() == "isnull" else tok)
        i += 1
    if 0 in limits:
        out += ["LIMIT", limits.pop(0)]
    return " ".join(out)


def run_batch(sql, state, parameters=None, final=done):
    statements, reply = split(tokenize(sql)), []
    for n, statement in enumerate(statements):
        more = 0x01 if n < len(statements) - 1 or final is not done else 0x00
        try:
            if statement[0].lower() == "use":
                used = database(statement[1])
                reply += [envchange(1, used, state["database"]), final(more)]
                state["database"] = used
                continue
            with lock:
                cursor = db.execute(rewrite(statement), parameters or {})
                rows = cursor.fetchall()
            if cursor.description is None:
                reply.append(final(0x10 | more, cursor.rowcount))
                continue
            columns = b"".join(struct.pack("<IH", 0, 1) + b"\xE7" + struct.pack("<H", 8000) + COLLATION + b_varchar(c[0] if c[0].isidentifier() else "")
                               for c in cursor.description)
            reply.append(b"\x81" + struct.pack("<H", len(cursor.description)) + columns)
            reply += [b"\xD1" + b"".join(nvarchar(v) for v in row) for row in rows]
            reply.append(final(0x10 | more, len(rows), 0xC1))
        except sqlite3.Error as e:
            reply += [error(50000, str(e)), final(0x02)]
            break
    return b"".join(reply)


def done_in_proc(status, rows=0, command=0):
    return b"\xFF" + done(status, rows, command)[1:]


def run_rpc(payload, state):
    """sp_executesql (procedure id 10): the statement, the parameters' declaration, then the values."""
    if payload[:4] != b"\xFF\xFF\x0A\x00":
        return error(2812, "Only sp_executesql is served by this stand-in.") + done(0x02)
    position, values = 6, []
    while position < len(payload):
        length = payload[position]
        label = payload[position + 1:position + 1 + 2 * length].decode("utf-16-le")
        kind = payload[position + 2 + 2 * length]
        position += 3 + 2 * length
        if kind == 0x26:  # INTN
            size = payload[position + 1]
            value = int.from_bytes(payload[position + 2:position + 2 + size], "little", signed=True) if size else None
            position += 2 + size
        elif kind == 0xE7:  # NVARCHAR, plain or PLP (max)
            size = struct.unpack_from("<H", payload, position)[0]
            position += 7
            if size == 0xFFFF:
                total = struct.unpack_from("<Q", payload, position)[0]
                position += 8
                data = None if total == 0xFFFFFFFFFFFFFFFF else b""
                while data is not None:
                    chunk = struct.unpack_from("<I", payload, position)[0]
                    data += payload[position + 4:position + 4 + chunk]
                    position += 4 + chunk
                    if not chunk:
                        break
            else:
                chunk = struct.unpack_from("<H", payload, position)[0]
                data = None if chunk == 0xFFFF else payload[position + 2:position + 2 + chunk]
                position += 2 + (0 if chunk == 0xFFFF else chunk)
            value = None if data is None else data.decode("utf-16-le")
        else:
            return error(8016, "Parameter type 0x%02X is not served by this stand-in." % kind) + done(0x02)
        values.append((label, value))
    parameters = {label.lstrip("@"): value for label, value in values[2:]}
    return run_batch(values[0][1], state, parameters, done_in_proc) + b"\x79" + struct.pack("<i", 0) + b"\xFE" + done(0)[1:]


def login(payload):
    def field(offset):
        start, length = struct.unpack_from("<HH", payload, offset)
        return payload[start:start + 2 * length]
    integrated = payload[25] & 0x80
    user = field(40).decode("utf-16-le")
    password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
    if integrated or user.lower() != "sa" or password != options.password:
        shown = "NT AUTHORITY\\ANONYMOUS LOGON" if integrated else user
        return error(18456, "Login failed for user '%s'." % shown, 14) + done(0x02), False
    loginack = token(0xAD, b"\x01" + b"\x74\x00\x00\x04" + b_varchar("Microsoft SQL Server") + bytes([11, 0, 0x08, 0x34]))
    collation = token(0xE3, b"\x07" + bytes([5]) + COLLATION + b"\x00")
    return envchange(1, "EDTV2", "master") + collation + loginack + envchange(4, "4096", "4096") + done(0), True


class TDS(socketserver.BaseRequestHandler):
    def receive(self):
        payload, kind = b"", None
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.read(length - 8)
            if status & 0x01:
                return kind, payload

    def read(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return b""
            data += chunk
        return data

    def send(self, data, size=4096):
        chunks = [data[i:i + size - 8] for i in range(0, len(data), size - 8)] or [b""]
        for n, chunk in enumerate(chunks):
            last = 0x01 if n == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack(">BBHHBB", 0x04, last, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        state = {"database": "EDTV2"}
        while True:
            kind, payload = self.receive()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: version 11.0.2100, encryption not supported, no MARS
                values = [(0, bytes([11, 0, 0x08, 0x34, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
                offset, head, body = 5 * len(values) + 1, b"", b""
                for option, value in values:
                    head += struct.pack(">BHH", option, offset + len(body), len(value))
                    body += value
                self.send(head + b"\xFF" + body)
            elif kind == 0x10:
                reply, accepted = login(payload)
                self.send(reply)
                if not accepted:
                    return
            elif kind == 0x01:  # SQL batch: ALL_HEADERS, then the text
                headers = struct.unpack_from("<I", payload)[0]
                self.send(run_batch(payload[headers:].decode("utf-16-le"), state))
            elif kind == 0x03:  # RPC: ALL_HEADERS, then the call
                headers = struct.unpack_from("<I", payload)[0]
                self.send(run_rpc(payload[headers:], state))
            elif kind == 0x06:  # attention
                self.send(done(0x20))
            elif kind == 0x0E:  # transaction manager request
                self.send(done(0))
            else:
                self.send(error(50000, "This stand-in serves SQL batches and sp_executesql only.") + done(0x02))


class Browser(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        asked = data[1:].split(b"\x00")[0].decode("ascii", "replace")
        if data[:1] in (b"\x02", b"\x03") or (data[:1] == b"\x04" and asked.lower() == options.instance.lower()):
            text = "ServerName;%s;InstanceName;%s;IsClustered;No;Version;11.0.2100.60;tcp;%d;;" % (socket.gethostname(), options.instance, options.port)
            sock.sendto(b"\x05" + struct.pack("<H", len(text)) + text.encode("ascii"), self.client_address)


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--instance", default="EvmeriaMed")
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--password", default="", help="the password of the sa login")
    parser.add_argument("--data", default=os.path.join(HERE, "edtv2.sql"))
    options = parser.parse_args()
    db = sqlite3.connect(":memory:", check_same_thread=False, isolation_level=None)
    with open(options.data) as script:
        db.executescript(script.read())
    browser = socketserver.ThreadingUDPServer(("127.0.0.1", 1434), Browser)
    threading.Thread(target=browser.serve_forever, daemon=True).start()
    print("SQL Server stand-in: instance %s on 127.0.0.1:%d" % (options.instance, options.port), flush=True)
    Server(("127.0.0.1", options.port), TDS).serve_forever()
