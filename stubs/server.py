#!/usr/bin/env python3
# Stand-in server for hosts the C# Windows Forms program can't reach here: the 6pan cloud drive API
# (api.6pan.cn), its file download and upload hosts, its web sign-in page, and Bilibili's API
# (api.bilibili.com, app.bilibili.com). The program rewrites scheme/host/port of those URLs to this
# server, keeping path and query. Data: seed.json. Usage: server.py [--port N]
import argparse, base64, hashlib, json, os, random, re, secrets, struct, tempfile, threading, time, zlib
import urllib.parse as up, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SEED = json.load(open(os.path.join(os.path.dirname(__file__), "seed.json"), encoding="utf-8"))
TMP, BLOCK, MEDIA, PORT, LOCK = tempfile.mkdtemp(prefix="stub6pan_"), 4194304, 204800, 8600, threading.RLock()
USERS = {u["name"]: dict(u, used=0) for u in SEED["users"]}
SEAS = {s["id"]: s for s in SEED["seasons"]}
DRIVE = {n: {} for n in USERS}
INDEX, SESS, TOKENS, DESTS, PARSED, UPTOK, BLOCKS, TASKS = {}, {}, {}, {}, {}, {}, {}, []
IDS = iter(range(50001, 1 << 62))
OPENER = urllib.request.build_opener(urllib.request.ProxyHandler({}))
md5 = lambda s: hashlib.md5(s.encode()).hexdigest()
ms = lambda: int(time.time() * 1000)
norm = lambda p: "/" + "/".join(x for x in str(p or "").replace("\\", "/").split("/") if x)
parent = lambda p: p.rsplit("/", 1)[0] or "/"
sha = lambda b: hashlib.sha1(b).digest()

def etag(b):
  if len(b) <= BLOCK: return base64.urlsafe_b64encode(b"\x16" + sha(b)).decode()
  return base64.urlsafe_b64encode(b"\x96" + sha(b"".join(sha(b[i:i + BLOCK]) for i in range(0, len(b), BLOCK)))).decode()

def store(data):
  with open(os.path.join(TMP, h := etag(data)), "wb") as f: f.write(data)
  return h, len(data)

def put(u, p, h=None, size=0):
  d = DRIVE[u]
  if p in d: INDEX.pop(d[p]["identity"], None)
  n = dict(identity=str(next(IDS)), hash=h or "", name=p.rsplit("/", 1)[1], path=p, size=size, ctime=ms(),
           directory=h is None, preview=False, previewType=0)
  d[p] = INDEX[n["identity"]] = n
  return n

def mkdirs(u, p):
  d, p = DRIVE[u], norm(p)
  if p in d: return d[p] if d[p]["directory"] else None
  return put(u, p) if mkdirs(u, parent(p)) else None

def putfile(u, p, h, size):
  p = norm(p)
  if p != "/" and mkdirs(u, parent(p)) and not DRIVE[u].get(p, {}).get("directory"): return put(u, p, h, size)

for _u in USERS: put(_u, "/")
for _u, _t in SEED["drive"].items():
  for _p in _t["dirs"]: mkdirs(_u, _p)
  for _f in _t["files"]: putfile(_u, _f[0], *store(_f[1].encode() if len(_f) == 2 else random.Random(_f[1]).randbytes(_f[2])))

def png(n):
  ch = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
  raw = (b"\0" + bytes((n * 67 % 256, n * 131 % 256, n * 199 % 256)) * 64) * 64
  return b"\x89PNG\r\n\x1a\n" + ch(b"IHDR", struct.pack(">IIBBBBB", 64, 64, 8, 2, 0, 0, 0)) + ch(b"IDAT", zlib.compress(raw)) + ch(b"IEND", b"")

def local(s): return s.scheme == "http" and s.netloc in (f"127.0.0.1:{PORT}", f"localhost:{PORT}")

def localsize(s):
  if local(s) and s.path[:4] == "/dl/" and s.path[4:] in INDEX: return INDEX[s.path[4:]]["size"]
  return MEDIA if local(s) and re.fullmatch(r"/media/\d+\.mp4", s.path) else 0

def run(u, t):
  time.sleep(1)
  try:
    if not local(up.urlsplit(t["textLink"])): raise OSError
    t["status"] = 10
    with OPENER.open(t["textLink"], timeout=30) as r:
      total, buf = int(r.headers.get("Content-Length") or 0), bytearray()
      while c := r.read(max(65536, total // 8)):
        buf += c
        t.update(downloadSize=len(buf), progress=min(99, len(buf) * 100 // total) if total else 0)
        time.sleep(0.25)
    h, n = store(bytes(buf))
    with LOCK:
      if not putfile(u, t["accessPath"], h, n): raise OSError
    t.update(status=100, progress=100, size=n, downloadSize=n)
  except Exception:
    t.update(status=-10, errorCode=1, errorMessage="无法连接到资源")

page = lambda b, q: b[int(q.get("start") or 0):][:int(q.get("limit") or 1 << 30)]
user = lambda n, ok: next((U for U in USERS.values() if n in (U["name"], U["phone"]) and ok(U["password"])), None)

class Handler(BaseHTTPRequestHandler):
  protocol_version = "HTTP/1.1"

  def send(self, code, body, ctype="application/json; charset=utf-8", hd=()):
    if not isinstance(body, bytes): body = json.dumps(body, ensure_ascii=False).encode()
    self.send_response(code)
    for k, v in [("Content-Type", ctype), ("Content-Length", str(len(body))), *hd]: self.send_header(k, v)
    self.end_headers()
    self.wfile.write(body)

  def ranged(self, d, ctype="application/octet-stream"):
    m, n, hd = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip()), len(d), [("Accept-Ranges", "bytes")]
    if not m: return self.send(200, d, ctype, hd)
    a, b = int(m[1]), min(int(m[2] or n - 1), n - 1)
    if a > b: return self.send(416, b"", hd=[("Content-Range", f"bytes */{n}")])
    self.send(206, d[a:b + 1], ctype, hd + [("Content-Range", f"bytes {a}-{b}/{n}")])

  def do_GET(self):
    s = up.urlsplit(self.path)
    p, q = s.path, {k: v[0] for k, v in up.parse_qs(s.query).items()}
    if p == "/authorize": return self.authorize(q.get("destination", ""), None)
    if p[:4] == "/dl/":
      with LOCK: n = INDEX.get(p[4:])
      if not n or n["directory"]: return self.send(404, {"error": "not found"})
      with open(os.path.join(TMP, n["hash"]), "rb") as f: return self.ranged(f.read())
    if m := re.fullmatch(r"/media/(\d+)\.mp4", p): return self.ranged(random.Random(int(m[1])).randbytes(MEDIA), "video/mp4")
    if m := re.fullmatch(r"/cover/(\d+)\.png", p): return self.send(200, png(int(m[1])), "image/png")
    f = {"/pgc/app/timeline": self.timeline, "/pgc/view/app/season": self.season, "/x/v2/search/type": self.search}.get(p)
    if not f: return self.send(404, {"error": "not found"})
    head, sep, x = s.query.rpartition("&sign=")
    if not sep or md5(head + "YOUR_APP_SECRET") != x.lower():
      return self.send(200, {"code": -3, "message": "API校验密匙错误"})
    try: self.send(200, f(q, self.headers["Host"]))
    except ValueError: self.send(200, {"code": -400, "message": "请求错误"})

  def timeline(self, q, h):
    now, (y, mo, d), days = time.time(), time.localtime()[:3], []
    for off, eps in zip(range(-3, 4), SEED["timeline"]):
      ts = int(time.mktime((y, mo, d + off, 0, 0, 0, 0, 0, -1)))
      days.append(dict(date_ts=ts, day_of_week=time.localtime(ts).tm_wday + 1, is_today=int(off == 0), episodes=[
        dict(season_id=s, pub_index=pi, title=SEAS[s]["title"], cover=c, square_cover=c, pub_ts=ts + m * 60,
             published=int(ts + m * 60 <= now), episode_id=e, url=f"http://{h}/media/{e}.mp4")
        for s, pi, e, m in eps for c in [f"http://{h}/cover/{s}.png"]]))
    return {"code": 0, "result": {"data": days}}

  def season(self, q, h):
    sid, ep = int(q.get("season_id") or 0), q.get("ep_id")
    s = SEAS.get(sid) if sid else next((x for x in SEAS.values() if any(str(e[0]) == ep for e in x["eps"])), None)
    if not s: return {"code": -404, "message": "啥都木有"}
    return {"code": 0, "result": dict(
      {k: s[k] for k in ("title", "origin_name", "total", "evaluate")}, season_id=s["id"],
      cover=f"http://{h}/cover/{s['id']}.png", link=f"http://{h}/season/{s['id']}",
      publish={"is_finish": s["finish"], "is_started": 1}, styles=[{"name": x} for x in s["styles"]],
      episodes=[dict(id=e[0], title=e[1], link=f"http://{h}/media/{e[0]}.mp4", **({"long_title": e[2]} if e[2:] else {}))
                for e in s["eps"]])}

  def search(self, q, h):
    kw, pg, ps = q.get("keyword", ""), max(1, int(q.get("page") or 1)), max(1, int(q.get("pagesize") or 20))
    its = [{"season_id": s, "title": t, "cover": f"{'' if i == SEED['bareCover'] else 'http://'}{h}/cover/{i}.png"}
           for i, (s, t) in enumerate(SEED["search"], 1) if kw in t][(pg - 1) * ps:pg * ps]
    return {"code": 0, "data": {"items": its} if its else {}}

  def authorize(self, d, raw):
    msg, dest = "", DESTS.get(d)
    if not dest or time.time() - dest["t"] > 300: return self.html("登录请求无效或已过期")
    if raw is not None:
      f = {k: v[0] for k, v in up.parse_qs(raw.decode("utf-8", "replace")).items()}
      if U := user(f.get("username"), lambda p: p == f.get("password")):
        with LOCK: TOKENS[dest.setdefault("token", secrets.token_hex(20))] = U["name"]
        return self.html("授权成功，请返回客户端")
      msg = "用户名或密码错误"
    self.html(f'{msg}<form method="post" action="/authorize?destination={up.quote(d)}">用户名 <input name="username"> '
              '密码 <input type="password" name="password"> <button>登录</button></form>')

  def html(self, inner):
    self.send(200, f'<!DOCTYPE html><meta charset="utf-8"><title>6盘登录</title><h1>登录 6盘</h1><p>{inner}</p>'.encode(),
              "text/html; charset=utf-8")

  def do_POST(self):
    raw, s = self.rfile.read(int(self.headers.get("Content-Length") or 0)), up.urlsplit(self.path)
    p, k = s.path, s.path[4:].replace("/", "_")
    if p == "/authorize": return self.authorize(up.parse_qs(s.query).get("destination", [""])[0], raw)
    if m := re.fullmatch(r"/up/(mkblk|mkfile)/(\d+)", p): return self.upload(m[1], int(m[2]), raw)
    if not (f := p[:4] == "/v3/" and (getattr(self, "o_" + k, 0) or getattr(self, "a_" + k, 0))): return self.send(404, {"success": False, "message": "接口不存在"})
    c, self.hd = re.search(r"\bsid=(\w+)", self.headers.get("Cookie", "")), []
    try: b = json.loads(raw or b"{}")
    except ValueError: b = None
    with LOCK:
      u = TOKENS.get(self.headers.get("Authorization", "")) or c and SESS.get(c[1])
      try: r = "请求格式错误" if not isinstance(b, dict) else f(b, u) if u or f.__name__[0] == "o" else "请先登录"
      except (TypeError, ValueError, AttributeError): r = "参数错误"
    self.send(200, r if isinstance(r, dict) else {"success": False, "message": r}, hd=self.hd)

  def o_user_login(self, b, _):
    if not (U := user(b.get("loginType"), lambda p: md5(p) == str(b.get("password")).lower())): return "用户名或密码错误"
    SESS[s := secrets.token_hex(16)] = U["name"]
    self.hd.append(("Set-Cookie", f"sid={s}; Path=/"))
    return {"name": U["name"], "identity": U["identity"]}

  def o_user_createDestination(self, b, _):
    DESTS[d := secrets.token_hex(16)] = {"t": time.time()}
    return {"destination": d}

  def o_user_checkDestination(self, b, _):
    d = DESTS.get(b.get("destination"))
    if not d or time.time() - d["t"] > 300: return {"status": -10}
    return {"status": 100, "token": d["token"]} if "token" in d else {"status": 10}

  def a_user_info(self, b, u):
    return dict(name=u, identity=USERS[u]["identity"], spaceCapacity=USERS[u]["spaceCapacity"],
                spaceUsed=sum(n["size"] for n in DRIVE[u].values()))

  def a_offline_quota(self, b, u): return {"dailyQuota": USERS[u]["dailyQuota"], "dailyUsed": USERS[u]["used"]}

  def a_files_list(self, b, u):
    fp, d = norm(b.get("folderPath")), DRIVE[u]
    if not d.get(fp, {}).get("directory"): return "文件夹不存在"
    kids = sorted((n for k, n in d.items() if k != "/" and parent(k) == fp), key=lambda n: (not n["directory"], n["name"]))
    return {"parent": d[fp], "dataList": page(kids, b)}

  def a_file_download(self, b, u):
    n = DRIVE[u].get(norm(b.get("path")))
    return {"downloadAddress": f"http://{self.headers['Host']}/dl/{n['identity']}"} if n and not n["directory"] else "文件不存在"

  def a_file_trash(self, b, u):
    d, c = DRIVE[u], 0
    for p in map(norm, b.get("paths") or []):
      if p != "/" and p in d:
        for k in [k for k in d if k == p or k.startswith(p + "/")]: INDEX.pop(d.pop(k)["identity"], None)
        c += 1
    return {"successCount": c}

  def a_file(self, b, u): return mkdirs(u, b.get("path")) or "同名文件已存在"

  def a_offline_parse(self, b, u):
    s = up.urlsplit(link := str(b.get("textLink") or "").strip())
    if s.scheme in ("http", "https") and s.netloc: name = up.unquote(s.path.rstrip("/").rsplit("/", 1)[-1]) or s.hostname
    elif s.scheme == "magnet": name = up.parse_qs(s.query).get("dn", ["magnet"])[0]
    else: return "链接格式不正确"
    PARSED[h := hashlib.sha1(link.encode()).hexdigest()] = (link, name, localsize(s))
    return {"hash": h, "info": {"identity": h[:16], "name": name, "size": PARSED[h][2]}}

  def a_offline_add(self, b, u):
    folder, c = norm(b.get("path")), len(TASKS)
    for t in b.get("simpleTasks") or []:
      if not (p := PARSED.get(t.get("hash"))): continue
      t = dict(taskIdentity=str(next(IDS)), userIdentity=USERS[u]["identity"], createTime=ms(), name=p[1], type=0,
               textLink=p[0], status=0, size=p[2], downloadSize=0, progress=0, accessPath=norm(folder + "/" + p[1]),
               errorCode=0, errorMessage="")
      TASKS.append((u, t))
      USERS[u]["used"] += 1
      threading.Thread(target=run, args=(u, t), daemon=True).start()
    return {"successCount": len(TASKS) - c}

  def a_offline_list(self, b, u): return {"dataList": page([t for o, t in reversed(TASKS) if o == u], b)}

  def a_file_uploadToken(self, b, u):
    path, name, h = norm(b.get("path")), str(b.get("name") or ""), b.get("hash")
    if not name or not h: return "参数错误"
    if src := next((n for n in INDEX.values() if n["hash"] == h), None):
      return {"created": True} if putfile(u, path + "/" + name, h, src["size"]) else "路径无效"
    UPTOK[t := secrets.token_hex(16)] = (u, path, name, h)
    return {"uploadToken": t, "partUploadUrl": f"http://{self.headers['Host']}/up"}

  def upload(self, op, size, raw):
    a = self.headers.get("Authorization", "")
    if not (tok := a[:8] == "UpToken " and UPTOK.get(a[8:])): return self.send(401, {"error": "invalid upload token"})
    if op == "mkblk":
      if len(raw) != size: return self.send(400, {"error": "block size mismatch"})
      BLOCKS[c := secrets.token_hex(12)] = raw
      return self.send(200, {"ctx": c})
    data = b"".join(BLOCKS.get(c, b"?") for c in raw.decode("ascii", "replace").strip().split(",") if c)
    e = "size mismatch" if len(data) != size else "etag mismatch" if etag(data) != tok[3] else None
    with LOCK: e = e or (not putfile(tok[0], tok[1] + "/" + tok[2], *store(data)) and "invalid path")
    self.send(400, {"error": e}) if e else self.send(200, {"hash": tok[3], "name": tok[2], "size": size})

if __name__ == "__main__":
  ap = argparse.ArgumentParser()
  ap.add_argument("--port", type=int, default=8600)
  PORT = ap.parse_args().port
  srv = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
  srv.daemon_threads = True
  print(f"listening on {PORT}", flush=True)
  srv.serve_forever()
