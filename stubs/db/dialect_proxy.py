#!/usr/bin/env python3
"""Stand-in part of the Dentrix practice database: a proxy between psqlODBC and PostgreSQL.

It listens on 127.0.0.1, forwards every byte to PostgreSQL, and rewrites only the SQL text
of Query ('Q') and Parse ('P') messages from the Dentrix server's dialect into PostgreSQL's:
SELECT TOP n, CONVERT(type, expr), 'quoted' column aliases, CALL of a procedure that returns
rows, and the implicit number-to-string conversion of a CASE. What PostgreSQL takes once the
schema defines it (GETDATE, MONTH, YEAR, ISNULL, + on strings) is left as it is.

usage: dialect_proxy.py LISTEN_PORT POSTGRES_PORT
"""
import asyncio
import re
import struct
import sys

SSL_REQUEST, GSS_REQUEST = 80877103, 80877104


def convert_to_cast(sql):
    """CONVERT(type, expr) -> CAST(expr AS type), innermost calls included."""
    out, i = [], 0
    pattern = re.compile(r"\bconvert\s*\(", re.I)
    while True:
        m = pattern.search(sql, i)
        if not m:
            out.append(sql[i:])
            return "".join(out)
        out.append(sql[i:m.start()])
        depth, j, comma = 1, m.end(), None
        while j < len(sql) and depth:
            c = sql[j]
            if c == "'":
                j = sql.index("'", j + 1)
            elif c == "(":
                depth += 1
            elif c == ")":
                depth -= 1
            elif c == "," and depth == 1 and comma is None:
                comma = j
            j += 1
        type_name = sql[m.end():comma].strip()
        expr = convert_to_cast(sql[comma + 1:j - 1].strip())
        out.append(f"CAST({expr} AS {type_name})")
        i = j


def translate(sql):
    sql = re.sub(r"^\s*call\s+", "select * from ", sql, flags=re.I)
    sql = convert_to_cast(sql)
    sql = re.sub(r"\bas\s+'(\w+)'", r'as "\1"', sql, flags=re.I)
    sql = re.sub(r"\bthen\s+(-?\d+\s*\*\s*[\w.]+)\s+else\b", r"then cast(\1 as varchar) else", sql, flags=re.I)
    top = re.match(r"^(\s*select)\s+top\s+(\d+)\s", sql, flags=re.I)
    if top:
        body = sql[top.end():].rstrip().rstrip(";")
        sql = f"{top.group(1)} {body} limit {top.group(2)}"
    return sql


def rewrite(kind, body):
    if kind == b"Q":
        return translate(body[:-1].decode()).encode() + b"\0"
    if kind == b"P":
        name_end = body.index(b"\0")
        query_end = body.index(b"\0", name_end + 1)
        query = translate(body[name_end + 1:query_end].decode()).encode()
        return body[:name_end + 1] + query + body[query_end:]
    return body


async def client_to_server(reader, writer, server_writer):
    while True:
        head = await reader.readexactly(8)
        length, code = struct.unpack("!ii", head)
        if code in (SSL_REQUEST, GSS_REQUEST):
            writer.write(b"N")
            await writer.drain()
            continue
        server_writer.write(head + await reader.readexactly(length - 8))
        break
    while True:
        kind = await reader.readexactly(1)
        (length,) = struct.unpack("!i", await reader.readexactly(4))
        body = rewrite(kind, await reader.readexactly(length - 4))
        server_writer.write(kind + struct.pack("!i", len(body) + 4) + body)
        await server_writer.drain()


async def server_to_client(server_reader, writer):
    while data := await server_reader.read(65536):
        writer.write(data)
        await writer.drain()


async def handle(reader, writer, pg_port):
    server_reader, server_writer = await asyncio.open_connection("127.0.0.1", pg_port)
    tasks = [asyncio.ensure_future(client_to_server(reader, writer, server_writer)),
             asyncio.ensure_future(server_to_client(server_reader, writer))]
    try:
        await asyncio.wait(tasks, return_when=asyncio.FIRST_COMPLETED)
    finally:
        for t in tasks:
            t.cancel()
        writer.close()
        server_writer.close()


async def main(listen_port, pg_port):
    server = await asyncio.start_server(lambda r, w: handle(r, w, pg_port), "127.0.0.1", listen_port)
    async with server:
        await server.serve_forever()


if __name__ == "__main__":
    asyncio.run(main(int(sys.argv[1]), int(sys.argv[2])))
