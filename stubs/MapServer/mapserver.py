#!/usr/bin/env python3
# Stand-in for ArcGIS Server (a map service's REST end points) and for a WMS 1.3.0 server, which can't be had
# here. It serves, from a small data file of layers and point/line/polygon features, only what MapResourceAGS and
# MapResourceWMS (018) request:
#   {base}/layers?f=json, {base}/legend?f=json, {base}/export?bbox=..&size=w,h&f=image (a plain PNG, streamed:
#   no Content-Length, the end of the connection ends it),
#   {base}/{id}/query (GET or POST, parameters in the URL or a form body: where, returnIdsOnly, objectIds,
#   outFields, returnGeometry, geometry (envelope "xmin,ymin,xmax,ymax" or Esri JSON) with spatialRel
#   esriSpatialRelContains), where
#   base = /arcgis/rest/services/<serviceName>/MapServer, and /wms?service=WMS&request=GetCapabilities.
# Errors come back as ArcGIS does: HTTP 200 with {"error": {...}}. No reprojection: inSR/outSR are ignored.
# A query returns at most the data file's maxRecordCount features (then "exceededTransferLimit": true).
# Usage: python3 stubs/MapServer/mapserver.py <port> [<data.json>]   (port 0 picks a free one; the chosen port
# is printed as "listening on 127.0.0.1:<port>")
import base64, json, os, re, struct, sys, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl
from xml.sax.saxutils import escape

DATA = None


class QueryError(Exception):
    pass


def png(width, height, rgb):
    """A valid PNG of one colour, made with zlib."""
    def chunk(kind, body):
        return struct.pack('>I', len(body)) + kind + body + struct.pack('>I', zlib.crc32(kind + body) & 0xffffffff)
    raw = (b'\x00' + bytes(rgb) * width) * height
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(raw)) + chunk(b'IEND', b''))


# ---- where clauses: 1=1, field = value, <>, !=, <, <=, >, >=, [NOT] LIKE, [NOT] IN (..), IS [NOT] NULL, AND, OR,
# NOT, parentheses. Field names are case-insensitive, string comparisons are case-sensitive.
TOKEN = re.compile(r"\s*(?:(\d+\.?\d*(?:[eE][+-]?\d+)?|\.\d+)|'((?:[^']|'')*)'|([A-Za-z_][A-Za-z0-9_.]*)|"
                   r"\"([^\"]+)\"|(<>|!=|<=|>=|=|<|>|\(|\)|,|-))")
KEYWORDS = ('AND', 'OR', 'NOT', 'LIKE', 'IN', 'IS', 'NULL')


def tokenize(text):
    pos, out = 0, []
    text = text.rstrip()
    while pos < len(text):
        m = TOKEN.match(text, pos)
        if not m:
            raise QueryError("syntax error at: " + text[pos:])
        num, s, ident, qident, op = m.groups()
        if num is not None:
            out.append(('val', float(num) if ('.' in num or 'e' in num.lower()) else int(num)))
        elif s is not None:
            out.append(('val', s.replace("''", "'")))
        elif ident is not None and ident.upper() in KEYWORDS:
            out.append(('kw', ident.upper()))
        elif ident is not None or qident is not None:
            out.append(('field', ident or qident))
        else:
            out.append(('op', op))
        pos = m.end()
    return out


class Where:
    """Parses a where clause once; matches(attributes) evaluates it for a feature."""

    def __init__(self, text, fieldnames):
        self.toks, self.i = tokenize(text or '1=1'), 0
        self.fields = dict((f.upper(), f) for f in fieldnames)
        self.tree = self.parse_or()
        if self.i < len(self.toks):
            raise QueryError("unexpected token: %s" % (self.toks[self.i][1],))

    def peek(self, kind=None, value=None):
        if self.i < len(self.toks):
            t = self.toks[self.i]
            if (kind is None or t[0] == kind) and (value is None or t[1] == value):
                return t
        return None

    def take(self, kind=None, value=None):
        t = self.peek(kind, value)
        if t is None:
            raise QueryError("expected %s" % (value or kind or 'more input'))
        self.i += 1
        return t

    def parse_or(self):
        node = self.parse_and()
        while self.peek('kw', 'OR'):
            self.i += 1
            node = ('or', node, self.parse_and())
        return node

    def parse_and(self):
        node = self.parse_not()
        while self.peek('kw', 'AND'):
            self.i += 1
            node = ('and', node, self.parse_not())
        return node

    def parse_not(self):
        if self.peek('kw', 'NOT'):
            self.i += 1
            return ('not', self.parse_not())
        if self.peek('op', '('):
            self.i += 1
            node = self.parse_or()
            self.take('op', ')')
            return node
        left = self.operand()
        negate = bool(self.peek('kw', 'NOT'))
        if negate:
            self.i += 1
        if self.peek('kw', 'LIKE'):
            self.i += 1
            node = ('like', left, self.operand())
        elif self.peek('kw', 'IN'):
            self.i += 1
            self.take('op', '(')
            items = [self.operand()]
            while self.peek('op', ','):
                self.i += 1
                items.append(self.operand())
            self.take('op', ')')
            node = ('in', left, items)
        elif not negate and self.peek('kw', 'IS'):
            self.i += 1
            negate = bool(self.peek('kw', 'NOT'))
            if negate:
                self.i += 1
            self.take('kw', 'NULL')
            node = ('isnull', left)
        elif not negate:
            op = self.take('op')[1]
            if op not in ('=', '<>', '!=', '<', '<=', '>', '>='):
                raise QueryError("unexpected token: " + op)
            node = ('cmp', op, left, self.operand())
        else:
            raise QueryError("expected LIKE or IN after NOT")
        return ('not', node) if negate else node

    def operand(self):
        if self.peek('op', '-'):
            self.i += 1
            return ('val', -self.take('val')[1])
        if self.peek('kw', 'NULL'):
            self.i += 1
            return ('val', None)
        t = self.take()
        if t[0] == 'field':
            if t[1].upper() not in self.fields:
                raise QueryError("Invalid field name: " + t[1])
            return ('field', self.fields[t[1].upper()])
        if t[0] != 'val':
            raise QueryError("unexpected token: %s" % (t[1],))
        return t

    def matches(self, attributes):
        return bool(self.eval(self.tree, attributes))

    def eval(self, node, attrs):
        kind = node[0]
        if kind == 'val':
            return node[1]
        if kind == 'field':
            return attrs.get(node[1])
        if kind == 'or':
            return self.eval(node[1], attrs) or self.eval(node[2], attrs)
        if kind == 'and':
            return self.eval(node[1], attrs) and self.eval(node[2], attrs)
        if kind == 'not':
            return not self.eval(node[1], attrs)
        if kind == 'isnull':
            return self.eval(node[1], attrs) is None
        left = self.eval(node[1] if kind != 'cmp' else node[2], attrs)
        if left is None:
            return False
        if kind == 'like':
            pattern = ''.join('.*' if c == '%' else '.' if c == '_' else re.escape(c)
                              for c in str(self.eval(node[2], attrs)))
            return re.fullmatch(pattern, str(left), re.S) is not None
        if kind == 'in':
            return any(compare('=', left, self.eval(n, attrs)) for n in node[2])
        return compare(node[1], left, self.eval(node[3], attrs))


def compare(op, a, b):
    if a is None or b is None:
        return False
    if not (isinstance(a, (int, float)) and isinstance(b, (int, float))):
        a, b = str(a), str(b)
    return {'=': a == b, '<>': a != b, '!=': a != b, '<': a < b, '<=': a <= b, '>': a > b, '>=': a >= b}[op]


# ---- envelope tests
def vertices(g):
    if 'x' in g:
        return [(g['x'], g['y'])]
    return [tuple(p[:2]) for part in g.get('paths', g.get('rings', [])) for p in part]


def parse_envelope(text):
    try:
        if text.strip().startswith('{'):
            g = json.loads(text)
            return (float(g['xmin']), float(g['ymin']), float(g['xmax']), float(g['ymax']))
        e = [float(v) for v in text.split(',')]
        if len(e) == 4:
            return tuple(e)
    except (ValueError, KeyError, TypeError):
        pass
    raise QueryError("Invalid envelope geometry: " + text)


# ---- the service
def layer(layer_id):
    for l in DATA['layers']:
        if str(l['id']) == layer_id:
            return l
    raise QueryError("Invalid layer id: " + layer_id)


def oid_field(l):
    return next((f['name'] for f in l['fields'] if f['type'] == 'esriFieldTypeOID'), 'OBJECTID')


def short(l):
    return {'id': l['id'], 'name': l['name']}


def layers_json():
    out = []
    for l in DATA['layers']:
        parent = [p for p in DATA['layers'] if p['id'] == l.get('parentLayerId')]
        d = {'id': l['id'], 'name': l['name'], 'type': l.get('type', 'Feature Layer'),
             'description': l.get('description', ''), 'geometryType': l.get('geometryType'),
             'parentLayer': short(parent[0]) if parent else None,
             'subLayers': [short(s) for s in DATA['layers'] if s.get('parentLayerId') == l['id']],
             'minScale': 0, 'maxScale': 0, 'defaultVisibility': True}
        if 'fields' in l:
            d['fields'], d['displayField'] = l['fields'], l.get('displayField', '')
        out.append(d)
    return {'layers': out, 'tables': []}


def legend_json():
    out = []
    for l in DATA['layers']:
        if 'features' in l:
            image = base64.b64encode(png(20, 20, l.get('color', [128, 128, 128]))).decode('ascii')
            out.append({'layerId': l['id'], 'layerName': l['name'], 'layerType': l.get('type', 'Feature Layer'),
                        'minScale': 0, 'maxScale': 0, 'legend': [{'label': l['name'], 'url': 'legend%d' % l['id'],
                        'imageData': image, 'contentType': 'image/png', 'width': 20, 'height': 20}]})
    return {'layers': out}


def query_json(layer_id, p):
    l = layer(layer_id)
    if 'features' not in l:
        raise QueryError("Requested operation is not supported by this service: layer %s has no features" % layer_id)
    names = [f['name'] for f in l['fields']]
    oid = oid_field(l)
    where = Where(p.get('where', ''), names)
    ids = None
    if p.get('objectids', '').strip():
        try:
            ids = set(int(v) for v in p['objectids'].split(','))
        except ValueError:
            raise QueryError("Invalid objectIds: " + p['objectids'])
    envelope = parse_envelope(p['geometry']) if p.get('geometry', '').strip() else None
    found = []
    for f in l['features']:
        if ids is not None and f['attributes'].get(oid) not in ids:
            continue
        if not where.matches(f['attributes']):
            continue
        # esriSpatialRelContains (what MapResourceAGS sends): every vertex of the feature lies inside the envelope
        if envelope is not None and not all(envelope[0] <= x <= envelope[2] and envelope[1] <= y <= envelope[3]
                                            for x, y in vertices(f['geometry'])):
            continue
        found.append(f)
    if p.get('returnidsonly', '').lower() == 'true':
        # no match answers the id list as null, as ArcGIS Server does
        return {'objectIdFieldName': oid, 'objectIds': sorted(f['attributes'][oid] for f in found) or None}
    wanted = [v.strip().upper() for v in p.get('outfields', oid).split(',') if v.strip()]
    fields = [f for f in l['fields'] if '*' in wanted or f['name'].upper() in wanted]
    result = {'displayFieldName': l.get('displayField', ''), 'geometryType': l['geometryType'],
              'spatialReference': DATA['spatialReference'], 'fields': fields, 'features': []}
    limit = int(DATA.get('maxRecordCount', 1000))
    if len(found) > limit:
        found, result['exceededTransferLimit'] = found[:limit], True
    for f in found:
        feature = {'attributes': dict((k['name'], f['attributes'].get(k['name'])) for k in fields)}
        if p.get('returngeometry', 'true').lower() != 'false':
            feature['geometry'] = f['geometry']
        result['features'].append(feature)
    return result


def export_png(p):
    try:
        bbox = [float(v) for v in p.get('bbox', '').split(',')]
        w, h = [int(v) for v in p.get('size', '400,400').split(',')]
    except ValueError:
        raise QueryError("Invalid bbox or size")
    if len(bbox) != 4 or not (0 < w <= 4096 and 0 < h <= 4096):
        raise QueryError("Invalid bbox or size")
    return png(w, h, (255, 255, 255))


def capabilities_xml(url):
    def xml_layer(l):
        subs = ''.join(xml_layer(s) for s in DATA['layers'] if s.get('parentLayerId') == l['id'])
        return ('<Layer queryable="%d"><Name>%s</Name><Title>%s</Title><Abstract>%s</Abstract>%s</Layer>'
                % ('features' in l, escape(l['name']), escape(l['name']), escape(l.get('description', '')), subs))
    e = [c for l in DATA['layers'] for v in vertices_of_layer(l) for c in v]
    xs, ys = e[0::2] or [0], e[1::2] or [0]
    box = (min(xs), min(ys), max(xs), max(ys))
    name = escape(DATA['serviceName'])
    return ('<?xml version="1.0" encoding="UTF-8"?>\n'
            '<WMS_Capabilities version="1.3.0" xmlns="http://www.opengis.net/wms" '
            'xmlns:xlink="http://www.w3.org/1999/xlink">'
            '<Service><Name>WMS</Name><Title>%s</Title><OnlineResource xlink:href="%s"/></Service>'
            '<Capability><Request><GetCapabilities><Format>text/xml</Format><DCPType><HTTP><Get>'
            '<OnlineResource xlink:href="%s"/></Get></HTTP></DCPType></GetCapabilities></Request>'
            '<Exception><Format>XML</Format></Exception>'
            '<Layer><Name>%s</Name><Title>%s</Title><CRS>EPSG:%d</CRS>'
            '<EX_GeographicBoundingBox><westBoundLongitude>%s</westBoundLongitude><eastBoundLongitude>%s'
            '</eastBoundLongitude><southBoundLatitude>%s</southBoundLatitude><northBoundLatitude>%s'
            '</northBoundLatitude></EX_GeographicBoundingBox>%s</Layer></Capability></WMS_Capabilities>'
            % (escape(DATA.get('title', DATA['serviceName'])), escape(url), escape(url), name,
               escape(DATA.get('title', DATA['serviceName'])), DATA['spatialReference']['wkid'],
               box[0], box[2], box[1], box[3],
               ''.join(xml_layer(l) for l in DATA['layers'] if 'parentLayerId' not in l)))


def vertices_of_layer(l):
    return [v for f in l.get('features', []) for v in vertices(f['geometry'])]


AGS = re.compile(r'^/arcgis/rest/services/([^/]+)/MapServer/(layers|legend|export|(\d+)/query)/?$', re.I)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_request(b'')

    def do_POST(self):
        self.handle_request(self.rfile.read(int(self.headers.get('Content-Length') or 0)))

    def handle_request(self, body):
        url = urlsplit(self.path)
        p = {}
        for k, v in parse_qsl(url.query, keep_blank_values=True) + parse_qsl(body.decode('utf-8'), keep_blank_values=True):
            p[k.lower()] = v
        m = AGS.match(url.path)
        try:
            if m and m.group(1).lower() == DATA['serviceName'].lower():
                what = m.group(2).lower()
                if what == 'export':
                    return self.reply(200, 'image/png', export_png(p), False)
                result = layers_json() if what == 'layers' else legend_json() if what == 'legend' \
                    else query_json(m.group(3), p)
            elif url.path.rstrip('/').lower() == '/wms':
                if p.get('service', '').upper() != 'WMS' or p.get('request', '').lower() != 'getcapabilities':
                    xml = ('<?xml version="1.0" encoding="UTF-8"?><ServiceExceptionReport version="1.3.0" '
                           'xmlns="http://www.opengis.net/ogc"><ServiceException code="OperationNotSupported">'
                           'only service=WMS&amp;request=GetCapabilities is served</ServiceException>'
                           '</ServiceExceptionReport>')
                    return self.reply(400, 'text/xml', xml.encode('utf-8'))
                own = 'http://%s/wms' % self.headers.get('Host', self.server.server_address[0])
                return self.reply(200, 'text/xml', capabilities_xml(own).encode('utf-8'))
            else:
                result = {'error': {'code': 404, 'message': 'Not found: ' + url.path, 'details': []}}
                if not url.path.lower().startswith('/arcgis/'):
                    return self.reply(404, 'application/json; charset=utf-8', json.dumps(result).encode('utf-8'))
        except QueryError as ex:
            result = {'error': {'code': 400, 'message': 'Unable to complete operation.', 'details': [str(ex)]}}
        self.reply(200, 'application/json; charset=utf-8', json.dumps(result).encode('utf-8'))

    def reply(self, status, contenttype, data, sendlength=True):
        self.send_response(status)
        self.send_header('Content-Type', contenttype)
        if sendlength:
            self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


def main():
    global DATA
    if len(sys.argv) < 2:
        sys.exit("usage: mapserver.py <port> [<data.json>]")
    datafile = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data.json')
    with open(datafile, encoding='utf-8') as f:
        DATA = json.load(f)
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.daemon_threads = True
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
