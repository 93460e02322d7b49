#!/usr/bin/env python3
# Stand-in for Microsoft Log Parser 2.2 (LogParser.exe, a Windows program that can't be had here), for the
# Statistics area's WeblogAnalyzer (011). It takes the command line WeblogAnalyzer builds:
#   logparser.py -i:IISW3C file:"<query>.sql?logfilepath=<pattern>+outfilepath=<csv>+whereclause=<sql>" -q:off -o:CSV
# reads the W3C extended log files matching the FROM pattern (each file's #Fields line names the columns; a field in
# double quotes may hold spaces, "-" is NULL), runs the query file's SQL over them in sqlite3 and writes the result
# as CSV (header line, then rows) into the file named by INTO (stdout without INTO). On error it prints
# "Error: ..." on stderr and exits 1.
# Only the part of Log Parser's SQL dialect the query files in 011 Areas/Statistics/queries use is translated:
# %name% parameters, SELECT TOP n, INTO, FROM <file pattern>, field names such as cs-uri-stem and cs(User-Agent),
# and the functions TO_LOWERCASE, EXTRACT_TOKEN, TO_TIMESTAMP, QUANTIZE, MUL and PROPCOUNT(*); the rest is passed
# to SQLite as it is.
import csv, glob, os, re, sqlite3, sys, time
from datetime import datetime, timedelta

# The IISW3C input format's fields, so a query compiles even over logs without lines.
IISW3C_FIELDS = ["date", "time", "s-sitename", "s-computername", "s-ip", "cs-method", "cs-uri-stem", "cs-uri-query",
                 "s-port", "cs-username", "c-ip", "cs-version", "cs(User-Agent)", "cs(Cookie)", "cs(Referer)",
                 "cs-host", "sc-status", "sc-substatus", "sc-win32-status", "sc-bytes", "cs-bytes", "time-taken"]
INTEGER_FIELDS = {"s-port", "sc-status", "sc-substatus", "sc-win32-status", "sc-bytes", "cs-bytes", "time-taken"}


class LogParserError(Exception):
    pass


def parse_timestamp(value):
    for fmt in ("%Y-%m-%d %H:%M:%S", "%Y-%m-%d", "%H:%M:%S"):
        try:
            return datetime.strptime(value, fmt), fmt
        except ValueError:
            pass
    raise LogParserError("not a timestamp: %s" % value)


def extract_token(value, index, separator):
    if value is None:
        return None
    tokens = str(value).split(separator)
    return tokens[index] if 0 <= index < len(tokens) else None


def to_timestamp(date, time_):
    if date is None or time_ is None:
        return None
    return "%s %s" % (date, time_)


def quantize(value, step):
    """Rounds a number, a timestamp or a time of day down to a multiple of step (seconds for timestamps)."""
    if value is None:
        return None
    if isinstance(value, (int, float)):
        return type(value)(value // step * step)
    moment, fmt = parse_timestamp(value)
    midnight = moment.replace(hour=0, minute=0, second=0)
    seconds = int((moment - midnight).total_seconds())
    if fmt == "%H:%M:%S":
        return (midnight + timedelta(seconds=seconds // step * step)).strftime(fmt)
    epoch = int((moment - datetime(1970, 1, 1)).total_seconds())
    return (datetime(1970, 1, 1) + timedelta(seconds=epoch // step * step)).strftime("%Y-%m-%d %H:%M:%S")


def mul(a, b):
    return None if a is None or b is None else a * b


def parse_arguments(argv):
    options, query = {}, None
    for arg in argv:
        m = re.match(r"^-(\w+):(.*)$", arg)
        if m:
            options[m.group(1).lower()] = m.group(2)
        elif query is None:
            query = arg
        else:
            raise LogParserError("unexpected argument: %s" % arg)
    if query is None:
        raise LogParserError("no query given")
    if options.get("i", "IISW3C").upper() != "IISW3C":
        raise LogParserError("input format not supported by this stand-in: %s" % options["i"])
    if options.get("o", "CSV").upper() != "CSV":
        raise LogParserError("output format not supported by this stand-in: %s" % options["o"])
    return options, query


def read_query(query):
    """file:<path>?name=value+name=value gives the file's text with each %name% replaced by its value."""
    if not query.lower().startswith("file:"):
        return query
    path, _, paramtext = query[len("file:"):].partition("?")
    if not os.path.isfile(path):
        raise LogParserError("cannot open query file %s" % path)
    with open(path, encoding="utf-8") as f:
        text = f.read()
    params = {}
    for pair in re.split(r"\+(?=\w+=)", paramtext) if paramtext else []:
        name, _, value = pair.partition("=")
        params[name.lower()] = value
    return re.sub(r"%(\w+)%", lambda m: params.get(m.group(1).lower(), m.group(0)), text)


def split_line(line):
    return [f[1:-1] if f.startswith('"') else f for f in re.findall(r'"[^"]*"|\S+', line)]


def load_logs(db, pattern):
    files = sorted(glob.glob(pattern))
    if not files:
        raise LogParserError("cannot find any file matching %s" % pattern)
    rows, columns = [], list(IISW3C_FIELDS)
    for path in files:
        fields = None
        with open(path, encoding="utf-8", errors="replace") as f:
            for number, line in enumerate(f, 1):
                line = line.rstrip("\r\n")
                if line.startswith("#Fields:"):
                    fields = line[len("#Fields:"):].split()
                    columns += [c for c in fields if c.lower() not in (x.lower() for x in columns)]
                elif line.startswith("#") or not line.strip():
                    continue
                elif fields is None:
                    raise LogParserError("%s line %d: log line before a #Fields directive" % (path, number))
                else:
                    values = split_line(line)
                    if len(values) != len(fields):
                        raise LogParserError("%s line %d: %d values for %d fields" % (path, number, len(values), len(fields)))
                    row = {}
                    for name, value in zip(fields, values):
                        if value == "-":
                            value = None
                        elif name.lower() in INTEGER_FIELDS:
                            value = int(value)
                        row[name.lower()] = value
                    rows.append(row)
    db.execute("create table logrows (%s)" % ", ".join('"%s"' % c for c in columns))
    db.executemany("insert into logrows values (%s)" % ", ".join("?" * len(columns)),
                   [[r.get(c.lower()) for c in columns] for r in rows])
    return columns, len(rows)


def translate(sql, columns):
    """Log Parser SQL -> SQLite, string literals kept apart; gives (sql, from pattern, into file or None)."""
    literals = []

    def keep(m):
        literals.append(m.group(0))
        return "\0%d\0" % (len(literals) - 1)

    sql = re.sub(r"'[^']*'", keep, sql.strip().rstrip(";"))
    m = re.search(r"\bFROM\s+(\S+)", sql, re.I)
    if not m:
        raise LogParserError("query has no FROM clause")
    pattern = m.group(1)
    sql = sql[:m.start()] + "FROM logrows" + sql[m.end():]
    into = None
    m = re.search(r"\bINTO\s+(\S+)", sql, re.I)
    if m:
        into = m.group(1)
        sql = sql[:m.start()] + sql[m.end():]
    m = re.search(r"\bSELECT\s+TOP\s+(\d+)\b", sql, re.I)
    if m:
        sql = sql[:m.start()] + "SELECT" + sql[m.end():] + " LIMIT %s" % m.group(1)
    sql = re.sub(r"\bPROPCOUNT\s*\(\s*\*\s*\)", "(COUNT(*) * 1.0 / SUM(COUNT(*)) OVER ())", sql, flags=re.I)
    names = sorted(columns, key=len, reverse=True)
    fieldpattern = r"(?<![\w\-\"])(%s)(?![\w\-(\"])" % "|".join(re.escape(c) for c in names)
    sql = re.sub(fieldpattern, lambda m: '"%s"' % m.group(1), sql, flags=re.I)
    restore = lambda text: re.sub(r"\0(\d+)\0", lambda m: literals[int(m.group(1))], text)
    unquote = lambda text: text[1:-1] if text[:1] in "'\"" and text[-1:] == text[:1] else text
    return restore(sql), unquote(restore(pattern)), unquote(restore(into)) if into else None


def write_csv(cursor, out):
    writer = csv.writer(out, lineterminator="\r\n")
    writer.writerow([d[0] for d in cursor.description])
    count = 0
    for row in cursor:
        writer.writerow(["" if v is None else ("%.6f" % v if isinstance(v, float) else v) for v in row])
        count += 1
    return count


def main(argv):
    started = time.time()
    options, query = parse_arguments(argv)
    sql = read_query(query)
    db = sqlite3.connect(":memory:")
    db.create_function("EXTRACT_TOKEN", 3, extract_token)
    db.create_function("TO_LOWERCASE", 1, lambda s: None if s is None else str(s).lower())
    db.create_function("TO_TIMESTAMP", 2, to_timestamp)
    db.create_function("QUANTIZE", 2, quantize)
    db.create_function("MUL", 2, mul)
    _, pattern, _ = translate(sql, IISW3C_FIELDS)
    columns, processed = load_logs(db, pattern)
    sql, _, into = translate(sql, columns)
    try:
        cursor = db.execute(sql)
    except sqlite3.Error as e:
        raise LogParserError("SQL error: %s (translated query: %s)" % (e, sql))
    if into:
        with open(into, "w", newline="", encoding="utf-8") as out:
            output = write_csv(cursor, out)
    else:
        output = write_csv(cursor, sys.stdout)
    if options.get("q", "off").lower() in ("off", "false"):
        print("\nStatistics:\n-----------\nElements processed: %d\nElements output:    %d\nExecution time:     %.2f seconds"
              % (processed, output, time.time() - started))


if __name__ == "__main__":
    try:
        main(sys.argv[1:])
    except (LogParserError, OSError, ValueError) as e:
        sys.stderr.write("Error: %s\n" % e)
        sys.exit(1)
