#!/usr/bin/env python3
"""Stand-in for Google's People API server (Python 3 standard library), serving on 127.0.0.1 the
calls that HABGSync's GoogleServer makes, under the public REST paths of v1. It keeps people,
contact groups and photos in memory while it runs.

  people.py [--port N]      serve; prints the base address to give HABGSync (port 0: chosen)

Every /v1/ call needs an "Authorization: Bearer ..." header. Errors come in Google's JSON error
shape. Sync tokens count changes: a list with one returns the people changed after it, deleted
ones with metadata.deleted; an unknown token is answered with 410.

  POST /control/move?resourceName=people/cN   (no /v1/: for tests) the person's next update gives it
                                              a new resource name, as Google's linking does; the
                                              old name still reads it
"""
import argparse, base64, datetime, gzip, json, sys, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SYSTEM_GROUPS = ["myContacts", "starred", "friends", "family", "coworkers", "chatBuddies", "all", "blocked"]
PERSON_FIELDS = ["names", "emailAddresses", "urls", "addresses", "phoneNumbers", "biographies", "memberships",
                 "imClients", "organizations", "clientData"]


class ApiError(Exception):
    def __init__(self, code, status, message):
        Exception.__init__(self, message)
        self.code, self.status, self.message = code, status, message


class Store:
    def __init__(self, base):
        self.base = base
        self.lock = threading.Lock()
        self.seq = 0                 # change counter behind the sync tokens
        self.next_id = 1
        self.next_group = 1
        self.people = {}             # resourceName -> stored person (deleted ones kept as marks)
        self.photos = {}             # resourceName -> JPEG bytes
        self.moves = set()           # people to take a new resourceName at their next update
        self.aliases = {}            # old resourceName -> new one
        self.groups = {"contactGroups/" + g: {"resourceName": "contactGroups/" + g, "name": g,
                                              "groupType": "SYSTEM_CONTACT_GROUP"} for g in SYSTEM_GROUPS}
        self.last_time = 0.0

    def touch(self, p):
        """Moves the person's CONTACT updateTime forward and records the change."""
        t = max(time.time(), self.last_time + 0.001)
        self.last_time = t
        self.seq += 1
        p["seq"] = self.seq
        stamp = datetime.datetime.fromtimestamp(t, datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")
        p["metadata"] = {"sources": [{"type": "CONTACT", "id": p["resourceName"][8:], "updateTime": stamp}]}

    def get(self, rn):
        p = self.people.get(self.aliases.get(rn, rn))
        if p is None or p.get("deleted"):
            raise ApiError(404, "NOT_FOUND", "Requested entity was not found: " + rn)
        return p

    def view(self, p, fields):
        """The person as the API returns it, cut to the person fields asked for."""
        if p.get("deleted"):
            return {"resourceName": p["resourceName"], "metadata": {"deleted": True}}
        wanted = set(f.strip() for f in (fields or "").split(",") if f.strip())
        out = {"resourceName": p["resourceName"], "etag": "%%%d" % p["seq"]}
        for f in PERSON_FIELDS + ["metadata"]:
            if f in wanted and f in p:
                out[f] = p[f]
        if "photos" in wanted:
            if p["resourceName"] in self.photos:
                out["photos"] = [{"url": "%sphotos/%s/%d.jpg" % (self.base, p["resourceName"][7:], p["seq"]),
                                  "metadata": {"primary": True}}]
            else:
                out["photos"] = [{"url": self.base + "photos/default.jpg", "default": True}]
        return out

    def write(self, p, person, fields):
        for f in fields:
            if person.get(f):
                p[f] = person[f]
            else:
                p.pop(f, None)

    def create(self, person):
        rn = "people/c%d" % self.next_id
        self.next_id += 1
        p = {"resourceName": rn}
        self.write(p, person, PERSON_FIELDS)
        self.people[rn] = p
        self.touch(p)
        return p

    def delete(self, rn):
        p = self.get(rn)
        p.clear()
        p.update({"resourceName": rn, "deleted": True})
        self.photos.pop(rn, None)
        self.touch(p)

    def update_fields(self, rn, person, mask):
        fields = [f.strip() for f in (mask or "").split(",") if f.strip()]
        if not fields:
            raise ApiError(400, "INVALID_ARGUMENT", "updatePersonFields mask is required")
        p = self.get(rn)
        self.write(p, person, fields)
        if p["resourceName"] in self.moves:
            self.moves.remove(p["resourceName"])
            old, p["resourceName"] = p["resourceName"], "people/c%d" % self.next_id
            self.next_id += 1
            self.people[p["resourceName"]] = self.people.pop(old)
            self.aliases[old] = p["resourceName"]
            if old in self.photos:
                self.photos[p["resourceName"]] = self.photos.pop(old)
        self.touch(p)
        return p

    def connections(self, q):
        if not q.get("personFields"):
            raise ApiError(400, "INVALID_ARGUMENT", "personFields mask is required")
        token = q.get("syncToken")
        if token:
            if not token.startswith("st") or not token[2:].isdigit() or int(token[2:]) > self.seq:
                raise ApiError(410, "FAILED_PRECONDITION", "Sync token is expired. Clear local cache and retry call without the sync token.")
            people = [p for p in self.people.values() if p["seq"] > int(token[2:])]
        else:
            people = [p for p in self.people.values() if not p.get("deleted")]
        start = int(q.get("pageToken") or 0)
        size = int(q.get("pageSize") or 100)
        page = people[start:start + size]
        out = {"connections": [self.view(p, q["personFields"]) for p in page], "totalItems": len(people)}
        if start + size < len(people):
            out["nextPageToken"] = str(start + size)
        elif q.get("requestSyncToken") == "true" or token:
            out["nextSyncToken"] = "st%d" % self.seq
        return out

    def create_group(self, name):
        if not name:
            raise ApiError(400, "INVALID_ARGUMENT", "Contact group name is required")
        if any(g["name"] == name for g in self.groups.values()):
            raise ApiError(409, "ALREADY_EXISTS", "Contact group name already exists: " + name)
        rn = "contactGroups/%x" % (0x1000 + self.next_group)
        self.next_group += 1
        self.groups[rn] = {"resourceName": rn, "name": name, "groupType": "USER_CONTACT_GROUP"}
        return self.groups[rn]

    def delete_group(self, rn):
        g = self.groups.get(rn)
        if g is None:
            raise ApiError(404, "NOT_FOUND", "Contact group not found: " + rn)
        if g["groupType"] != "USER_CONTACT_GROUP":
            raise ApiError(400, "INVALID_ARGUMENT", "System contact groups cannot be deleted")
        del self.groups[rn]
        for p in list(self.people.values()):
            kept = [m for m in p.get("memberships", []) if m["contactGroupMembership"]["contactGroupResourceName"] != rn]
            if len(kept) != len(p.get("memberships", [])):
                p["memberships"] = kept
                self.touch(p)


def person_response(rn, fn):
    try:
        return {"requestedResourceName": rn, "person": fn(), "status": {}}
    except ApiError as e:
        return {"requestedResourceName": rn, "status": {"code": 5 if e.code == 404 else 3, "message": e.message}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    store = None

    def log_message(self, fmt, *args):
        pass

    def reply(self, code, body, ctype="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def dispatch(self, method):
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        multi = urllib.parse.parse_qs(url.query)
        q = {k: v[-1] for k, v in multi.items()}
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length)
        if self.headers.get("Content-Encoding") == "gzip":
            raw = gzip.decompress(raw)
        body = json.loads(raw) if raw else {}
        s = self.store
        try:
            if method == "GET" and path.startswith("/photos/"):
                rn = "people/" + path.split("/")[2]
                if rn not in s.photos:
                    raise ApiError(404, "NOT_FOUND", "No photo")
                return self.reply(200, s.photos[rn], "image/jpeg")
            if method == "POST" and path == "/control/move":
                s.moves.add(q["resourceName"])
                return self.reply(200, {})
            if not (self.headers.get("Authorization") or "").startswith("Bearer "):
                raise ApiError(401, "UNAUTHENTICATED", "Request is missing required authentication credential.")
            with s.lock:
                return self.reply(200, self.route(method, path, q, multi, body))
        except ApiError as e:
            self.reply(e.code, {"error": {"code": e.code, "message": e.message, "status": e.status,
                                          "errors": [{"message": e.message, "domain": "global", "reason": e.status}]}})

    def route(self, method, path, q, multi, body):
        s = self.store
        if path == "/v1/people/me/connections" and method == "GET":
            return s.connections(q)
        if path == "/v1/people:batchCreateContacts" and method == "POST":
            made = [s.create(c.get("contactPerson") or {}) for c in body.get("contacts", [])]
            return {"createdPeople": [{"requestedResourceName": p["resourceName"], "httpStatusCode": 200,
                                       "person": s.view(p, body.get("readMask")), "status": {}} for p in made]}
        if path == "/v1/people:batchUpdateContacts" and method == "POST":
            return {"updateResult": {rn: person_response(rn, lambda rn=rn, p=p: s.view(
                s.update_fields(rn, p, body.get("updateMask")), body.get("readMask")))
                for rn, p in (body.get("contacts") or {}).items()}}
        if path == "/v1/people:batchDeleteContacts" and method == "POST":
            names = body.get("resourceNames") or []
            for rn in names:
                s.get(rn)
            for rn in names:
                s.delete(rn)
            return {}
        if path == "/v1/people:batchGet" and method == "GET":
            return {"responses": [person_response(rn, lambda rn=rn: s.view(s.get(rn), q.get("personFields")))
                                  for rn in multi.get("resourceNames", [])]}
        if path.startswith("/v1/people/c"):
            rn, _, verb = path[4:].partition(":")
            if method == "GET" and not verb:
                return s.view(s.get(rn), q.get("personFields"))
            if method == "PATCH" and verb == "updateContact":
                return s.view(s.update_fields(rn, body, q.get("updatePersonFields")), q.get("personFields"))
            if method == "PATCH" and verb == "updateContactPhoto":
                p = s.get(rn)
                photo = base64.b64decode(body.get("photoBytes") or "")
                if not photo.startswith(b"\xff\xd8"):
                    raise ApiError(400, "INVALID_ARGUMENT", "Invalid photo bytes")
                s.photos[p["resourceName"]] = photo
                s.touch(p)
                return {"person": s.view(p, body.get("personFields"))}
            if method == "DELETE" and verb == "deleteContactPhoto":
                p = s.get(rn)
                s.photos.pop(p["resourceName"], None)
                s.touch(p)
                return {"person": s.view(p, q.get("personFields"))}
        if path == "/v1/contactGroups" and method == "GET":
            groups = list(s.groups.values())
            start = int(q.get("pageToken") or 0)
            size = int(q.get("pageSize") or 30)
            out = {"contactGroups": groups[start:start + size], "totalItems": len(groups)}
            if start + size < len(groups):
                out["nextPageToken"] = str(start + size)
            return out
        if path == "/v1/contactGroups" and method == "POST":
            return s.create_group((body.get("contactGroup") or {}).get("name"))
        if path.startswith("/v1/contactGroups/") and method == "DELETE":
            s.delete_group(path[4:])
            return {}
        raise ApiError(404, "NOT_FOUND", "Unknown call: %s %s" % (method, path))

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def do_PATCH(self):
        self.dispatch("PATCH")

    def do_DELETE(self):
        self.dispatch("DELETE")


def main():
    p = argparse.ArgumentParser(description="People API stand-in")
    p.add_argument("--port", type=int, default=0)
    args = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    base = "http://127.0.0.1:%d/" % server.server_address[1]
    Handler.store = Store(base)
    print(base, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
