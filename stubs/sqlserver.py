# Stand-in for the SQL Server instance .\Prod1, where no SQL Server can be had: it answers the
# SQL Server Browser on UDP 127.0.0.1:1434 and speaks as much TDS on a TCP port of 127.0.0.1 as
# System.Data.SqlClient needs for nGram_v2, running each statement on a SQLite file.
# Usage: python3 stubs/sqlserver.py DB SCHEMA
import socket, socketserver, sqlite3, struct, sys, threading

db = sqlite3.connect(sys.argv[1], check_same_thread=False, isolation_level=None)
if not db.execute('select 1 from sqlite_master').fetchone():
    db.executescript(open(sys.argv[2]).read().replace(' identity', ''))
COLLATION = b'\x09\x04\xd0\x00\x34'
NVARCHAR = b'\xe7\x40\x1f' + COLLATION


def text(s):
    b = s.encode('utf-16-le')
    return struct.pack('<H', len(b)) + b


def name(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def done(more, count=0):
    return struct.pack('<BHHQ', 0xFD, 0x10 | more, 0, count)


def run(sql, params):
    out = b''
    statements = [s for s in sql.split(';') if s.strip()]
    for n, statement in enumerate(statements):
        cur = db.execute(statement.replace('@@identity', 'last_insert_rowid()'), params)
        rows = cur.fetchall()
        if cur.description:
            out += b'\x81' + struct.pack('<H', len(cur.description))
            out += b''.join(b'\0\0\0\0\1\0' + NVARCHAR + name(c[0]) for c in cur.description)
            out += b''.join(b'\xd1' + b''.join(b'\xff\xff' if v is None else text(str(v)) for v in row) for row in rows)
        out += done(n < len(statements) - 1, len(rows) if cur.description else cur.rowcount)
    return out


def rpc(data):
    i = struct.unpack_from('<I', data)[0] + 6
    values = []
    while i < len(data):
        length = data[i]
        key = data[i + 1:i + 1 + 2 * length].decode('utf-16-le')
        i += 2 * length + 10
        size = struct.unpack_from('<H', data, i)[0]
        values.append((key[1:], data[i + 2:i + 2 + size].decode('utf-16-le')))
        i += 2 + size
    return run(values[0][1], dict(values[2:]))


class TDS(socketserver.BaseRequestHandler):
    def handle(self):
        f = self.request.makefile('rb')
        while True:
            kind, data, status = None, b'', 0
            while not status & 1:
                header = f.read(8)
                if len(header) < 8:
                    return
                kind, status, length = struct.unpack('>BBH', header[:4])
                data += f.read(length - 8)
            if kind == 0x12:
                body = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + b'\x10\0\x03\xe8\0\0\2'
            elif kind == 0x10:
                ack = b'\1\x74\0\0\4' + name('sqlserver') + b'\x10\0\x03\xe8'
                body = b'\xe3\x08\0\7\5' + COLLATION + b'\0\xad' + struct.pack('<H', len(ack)) + ack + done(0)
            elif kind == 0x01:
                body = run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {})
            else:
                body = rpc(data)
            self.request.sendall(struct.pack('>BBHHBB', 4, 1, len(body) + 8, 0, 1, 0) + body)


tcp = socketserver.ThreadingTCPServer(('127.0.0.1', 0), TDS)
port = tcp.server_address[1]
udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
udp.bind(('127.0.0.1', 1434))
threading.Thread(target=tcp.serve_forever, daemon=True).start()
print('listening on 127.0.0.1 port', port, flush=True)
answer = ('ServerName;localhost;InstanceName;PROD1;IsClustered;No;Version;16.0.1000.6;tcp;%d;;' % port).encode()
while True:
    _, client = udp.recvfrom(1024)
    udp.sendto(b'\5' + struct.pack('<H', len(answer)) + answer, client)
