#!/usr/bin/env python3
"""Stand-in for Google's Safe Browsing v2 server (downloads, redirect data and gethash), which
cannot be had here. Serves the lists of a data file on 127.0.0.1; everything it sends is computed
from the file, read afresh for each request, and from the request.

Usage: python3 safebrowsing_server.py PORT DATAFILE [DELAY]   (PORT 0 takes a free port)

DATAFILE, one entry a line, '#' starts a comment:
    LIST a CHUNK EXPRESSION            add chunk CHUNK of LIST lists EXPRESSION (host/path)
    LIST s CHUNK ADDCHUNK EXPRESSION   sub chunk CHUNK takes EXPRESSION back out of add chunk ADDCHUNK
"""
import hashlib
import ipaddress
import struct
import sys
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs


def read_lists(path):
    """{list: {'a': {chunk: [expression]}, 's': {chunk: [(addchunk, expression)]}}}"""
    lists = {}
    with open(path, encoding='utf-8') as data:
        for line in data:
            fields = line.split('#', 1)[0].split()
            if not fields:
                continue
            kinds = lists.setdefault(fields[0], {'a': {}, 's': {}})
            if fields[1] == 'a':
                kinds['a'].setdefault(int(fields[2]), []).append(fields[3])
            else:
                kinds['s'].setdefault(int(fields[2]), []).append((int(fields[3]), fields[4]))
    return lists


def split_ranges(text):
    numbers = set()
    for part in filter(None, text.split(',')):
        low, _, high = part.partition('-')
        numbers.update(range(int(low), int(high or low) + 1))
    return numbers


def join_ranges(numbers):
    runs, numbers = [], sorted(numbers)
    for number in numbers:
        if runs and runs[-1][1] == number - 1:
            runs[-1][1] = number
        else:
            runs.append([number, number])
    return ','.join(str(low) if low == high else '%d-%d' % (low, high) for low, high in runs)


def host_key_text(expression):
    """The expression's host cut to its last two labels (whole for an IP address), plus '/'."""
    host = expression.split('/', 1)[0]
    try:
        ipaddress.ip_address(host)
    except ValueError:
        host = '.'.join(host.split('.')[-2:])
    return host + '/'


def sha256(text):
    return hashlib.sha256(text.encode('latin-1')).digest()


def chunk_data(entries, sub):
    """Chunk body: per host key, 4-byte key, 1-byte count and the prefixes (sub: with add chunk)."""
    groups = {}
    for add_chunk, expression in entries:
        key = host_key_text(expression)
        groups.setdefault(key, []).append((add_chunk, expression))
    body = b''
    for key, items in groups.items():
        prefixed = [(add_chunk, sha256(e)[:4]) for add_chunk, e in items if e != key]
        if prefixed:
            parts = [(struct.pack('>i', a) if sub else b'') + prefix for a, prefix in prefixed]
            body += sha256(key)[:4] + bytes([len(parts)]) + b''.join(parts)
        for add_chunk, _ in [(a, e) for a, e in items if e == key]:
            body += sha256(key)[:4] + b'\0' + (struct.pack('>i', add_chunk) if sub else b'')
    return body


class Handler(BaseHTTPRequestHandler):

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        lists = read_lists(self.server.data_file)
        url = urlsplit(self.path)
        if url.path == '/safebrowsing/downloads':
            self.reply(self.downloads(lists, body.decode('latin-1')))
        elif url.path == '/safebrowsing/redirect':
            self.reply(self.redirect(lists, parse_qs(url.query)))
        elif url.path == '/safebrowsing/gethash':
            self.reply(self.gethash(lists, body))
        else:
            self.send_error(404)

    def downloads(self, lists, request):
        lines = ['n:%d' % self.server.delay]
        for line in request.splitlines():
            name, _, held = line.partition(';')
            if name not in lists:
                continue
            have = {'a': set(), 's': set()}
            fields = held.split(':')
            for kind, ranges in zip(fields[::2], fields[1::2]):
                have[kind] = split_ranges(ranges)
            served = lists[name]
            if any(have[k] and max(have[k]) > max(served[k], default=0) for k in 'as'):
                return 'n:%d\nr:pleasereset\n' % self.server.delay
            lines.append('i:' + name)
            for kind, mark in (('a', 'ad:'), ('s', 'sd:')):
                gone = have[kind] - set(served[kind])
                if gone:
                    lines.append(mark + join_ranges(gone))
            missing = {k: set(served[k]) - have[k] for k in 'as'}
            if missing['a'] or missing['s']:
                lines.append('u:127.0.0.1:%d/safebrowsing/redirect?list=%s&a=%s&s=%s' % (
                    self.server.server_port, name, join_ranges(missing['a']), join_ranges(missing['s'])))
        return '\n'.join(lines) + '\n'

    def redirect(self, lists, query):
        served = lists.get(query['list'][0], {'a': {}, 's': {}})
        body = b''
        for kind in 'as':
            for chunk in sorted(split_ranges(query.get(kind, [''])[0]) & set(served[kind])):
                entries = served[kind][chunk] if kind == 's' else [(0, e) for e in served[kind][chunk]]
                data = chunk_data(entries, kind == 's')
                body += ('%s:%d:4:%d\n' % (kind, chunk, len(data))).encode() + data
        return body

    def gethash(self, lists, body):
        header, _, data = body.partition(b'\n')
        size = int(header.split(b':')[0])
        prefixes = {data[i:i + size] for i in range(0, len(data), size)}
        reply = b''
        for name, served in lists.items():
            for chunk, expressions in sorted(served['a'].items()):
                hashes = [sha256(e) for e in expressions if sha256(e)[:size] in prefixes]
                if hashes:
                    reply += ('%s:%d:%d\n' % (name, chunk, 32 * len(hashes))).encode() + b''.join(hashes)
        return reply

    def reply(self, body):
        if isinstance(body, str):
            body = body.encode('latin-1')
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    server = HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.data_file = sys.argv[2]
    server.delay = int(sys.argv[3]) if len(sys.argv) > 3 else 1800
    print('listening on %d' % server.server_port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
