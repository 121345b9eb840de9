#!/usr/bin/env python3
"""Stand-in for the Handy address book program, the host that starts HABGSync (Python 3 standard
library). It keeps an address book in a JSON file, answers HABGSync's nine HandyCommands through
the two text files of the GSync folder, and is found by HABGSync through libuser32.so (user32.c)
on a Unix socket while it runs.

  handy.py run --type 0|1|2 --account ACCOUNT [--book-name NAME] [--log-level 0|1] [--hidden]
               [--people URL]     write the command file, start HABGSync, print its exit code
  handy.py serve                  only answer HABGSync (until killed)
  handy.py list | categories      show the book
  handy.py add FIELD=VALUE ...    add a contact (fields as in the protocol: FIRSTNAME, NOTES, ...)
  handy.py edit ID FIELD=VALUE ...   handy.py delete ID   handy.py add-category NAME
"""
import argparse, datetime, json, os, socket, subprocess, sys, threading, time

HERE = os.path.dirname(os.path.abspath(__file__))
FIELDS = ["FIRSTNAME", "MIDDLENAME", "LASTNAME", "HOMEEMAIL", "WORKEMAIL", "OTHEREMAIL", "PRIMARYEMAIL",
          "HOMESTREET", "WORKSTREET", "OTHERSTREET", "HOMECITY", "WORKCITY", "OTHERCITY",
          "HOMESTATE", "WORKSTATE", "OTHERSTATE", "HOMEZIP", "WORKZIP", "OTHERZIP",
          "HOMECOUNTRY", "WORKCOUNTRY", "OTHERCOUNTRY", "HOMEFORMATTEDADDRESS", "WORKFORMATTEDADDRESS",
          "OTHERFORMATTEDADDRESS", "PRIMARYADDRESS", "HOMEPHONE", "WORKPHONE", "MOBILEPHONE", "HOMEFAXPHONE",
          "WORKFAXPHONE", "PAGERPHONE", "OTHERPHONE", "GVOICEPHONE", "MAINPHONE", "PRIMARYPHONE", "NOTES",
          "CATEGORIES", "AIM", "ICQ", "COMPANY", "TITLE", "DEPARTMENT", "WEBSITE", "PHOTO"]
RAW = {"PRIMARYEMAIL", "PRIMARYADDRESS", "PRIMARYPHONE", "PHOTO"}   # numbers and base64: not escaped


def gsync_dir():
    base = os.environ.get("XDG_CONFIG_HOME") or os.path.join(os.path.expanduser("~"), ".config")
    return os.path.join(base, "Handy Address Book", "GSync")


def book_path():
    return os.environ.get("HANDY_BOOK") or os.path.join(os.path.dirname(gsync_dir()), "HandyBook.json")


def socket_path():
    return os.environ.get("HANDY_SOCKET") or "/tmp/handy-address-book.sock"


def load():
    try:
        with open(book_path(), encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return {"next_id": 1, "categories": [], "contacts": []}


def save(book):
    os.makedirs(os.path.dirname(book_path()), exist_ok=True)
    with open(book_path(), "w", encoding="utf-8") as f:
        json.dump(book, f, indent=1)


def encode(value):
    return value.replace("\\", "\\\\").replace("\r\n", "\\n").replace("\r", "\\n").replace("\n", "\\n")


def decode(value):
    out, i = [], 0
    while i < len(value):
        if value[i] == "\\" and i + 1 < len(value) and value[i + 1] in "\\n":
            out.append("\\" if value[i + 1] == "\\" else "\n")
            i += 2
        else:
            out.append(value[i])
            i += 1
    return "".join(out)


def contact_lines(c):
    if c.get("deleted"):
        return ["STARTCONTACT", "ID:%d" % c["id"], "DELETED:1", "ENDCONTACT"]
    lines = ["STARTCONTACT", "ID:%d" % c["id"], "DELETED:0"]
    for tag in FIELDS:
        value = c["fields"].get(tag, "0" if tag.startswith("PRIMARY") else "")
        lines.append("%s:%s" % (tag, value if tag in RAW else encode(value)))
    lines.append("ENDCONTACT")
    return lines


def parse_contacts(lines):
    """Contact blocks as HABGSync writes them: (id, fields)."""
    contacts, cur = [], None
    for line in lines:
        if line == "STARTCONTACT":
            cur = [-1, {}]
        elif line == "ENDCONTACT":
            contacts.append(tuple(cur))
            cur = None
        elif cur is not None:
            tag, value = line.split(":", 1)
            if tag == "ID":
                cur[0] = int(value)
            elif tag != "DELETED":
                cur[1][tag] = value if tag in RAW else decode(value)
    return contacts


def set_fields(c, fields):
    c["fields"].update(fields)
    if "CATEGORIES" in fields:
        c["fields"]["CATEGORIES"] = ", ".join(x.strip() for x in fields["CATEGORIES"].split(",") if x.strip())
    c["changed"] = time.time()


def add_contact(book, fields):
    c = {"id": book["next_id"], "deleted": False, "fields": {}}
    book["next_id"] += 1
    set_fields(c, fields)
    book["contacts"].append(c)
    return c


def find(book, cid):
    for c in book["contacts"]:
        if c["id"] == cid and not c.get("deleted"):
            return c
    raise KeyError("no contact %d" % cid)


def mark_deleted(c):
    c["deleted"] = True
    c["changed"] = time.time()


def handle(command):
    """Answers one HandyCommand: reads the request file, writes the reply file."""
    folder = gsync_dir()
    request = []
    if command in (4, 5, 6, 7, 8):
        with open(os.path.join(folder, "HABGsync2.txt"), encoding="cp1252") as f:
            request = f.read().splitlines()
        if request[0] != "STARTDATA:%d,0" % command or request[-1] != "ENDDATA":
            raise ValueError("bad request file for command %d" % command)
        request = request[3:-1] if command != 6 else request[2:-1]
    book = load()
    body = ["SUCCESS"]
    if command == 0:
        body = [l for c in book["contacts"] if not c.get("deleted") for l in contact_lines(c)]
    elif command == 1:
        for c in book["contacts"]:
            if not c.get("deleted"):
                mark_deleted(c)
    elif command == 2:
        body = [encode(n) for n in book["categories"]]
    elif command == 3:
        book["categories"] = []
    elif command == 4:
        book["categories"] += [decode(n) for n in request if decode(n) not in book["categories"]]
    elif command == 5:
        body += [str(add_contact(book, fields)["id"]) for _, fields in parse_contacts(request)]
    elif command == 6:
        m, d, y, hh, mm, ss = (int(x) for x in request[0].split("-"))
        since = datetime.datetime(y, m, d, hh, mm, ss, tzinfo=datetime.timezone.utc).timestamp()
        body = [l for c in book["contacts"] if c["changed"] >= since for l in contact_lines(c)]
    elif command == 7:
        for line in request:
            mark_deleted(find(book, int(line)))
    elif command == 8:
        for cid, fields in parse_contacts(request):
            set_fields(find(book, cid), fields)
    else:
        raise ValueError("unknown command %d" % command)
    save(book)
    with open(os.path.join(folder, "HABGsync.txt"), "w", encoding="cp1252", errors="replace") as f:
        f.write("\n".join(["STARTRESPONSE:%d,0" % command] + body + ["ENDRESPONSE"]) + "\n")


def serve(stop):
    """Listens on the socket that libuser32.so's FindWindow and SendMessage reach."""
    path = socket_path()
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    server.listen(5)
    server.settimeout(0.2)
    lock = threading.Lock()
    try:
        while not stop.is_set():
            try:
                conn, _ = server.accept()
            except socket.timeout:
                continue
            with conn:
                words = conn.makefile().readline().split()
                answer = 1
                if words and words[0] == "SEND" and int(words[2]) == 1034:
                    with lock:
                        try:
                            handle(int(words[3]))
                        except Exception as e:   # the reply file stays as it was: HABGSync reports it
                            print("handy stand-in: %s" % e, file=sys.stderr)
                            answer = 0
                conn.sendall(b"%d\n" % answer)
    finally:
        server.close()
        os.unlink(path)


def set_people_uri(exe, uri):
    """Points the program's PeopleApiBaseUri setting (in HABGSync.exe.config) at the given address."""
    import xml.etree.ElementTree as ET
    config = exe + ".config"
    tree = ET.parse(config)
    for setting in tree.iter("setting"):
        if setting.get("name") == "PeopleApiBaseUri":
            setting.find("value").text = uri
    tree.write(config, encoding="utf-8", xml_declaration=True)


def run(args):
    folder = gsync_dir()
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "HABGsync.txt"), "w", encoding="cp1252") as f:
        f.write("\n".join(["3", args.book_name, str(args.type), "1", str(args.log_level), args.account, "",
                           "0"]) + "\n")
    if args.people:
        set_people_uri(args.exe, args.people)
    env = dict(os.environ)
    env.setdefault("MONO_IOMAP", "all")
    env["LD_LIBRARY_PATH"] = HERE + os.pathsep + env.get("LD_LIBRARY_PATH", "")
    stop = threading.Event()
    listener = threading.Thread(target=serve, args=(stop,))
    listener.start()
    try:
        code = subprocess.call(["mono", args.exe, "971" if args.hidden else "972"], env=env)
    finally:
        stop.set()
        listener.join()
    print("HABGSync exit code: %d" % (code - 256 if code > 127 else code))
    return 0


def main():
    p = argparse.ArgumentParser(description="Handy address book stand-in")
    sub = p.add_subparsers(dest="cmd", required=True)
    r = sub.add_parser("run")
    r.add_argument("--type", type=int, required=True, choices=[0, 1, 2])
    r.add_argument("--account", required=True)
    r.add_argument("--book-name", default="Handy Address Book")
    r.add_argument("--log-level", type=int, default=0, choices=[0, 1])
    r.add_argument("--hidden", action="store_true")
    r.add_argument("--people", help="base address of the People API stand-in, e.g. http://127.0.0.1:8089/")
    r.add_argument("--exe", default=os.path.join(HERE, "..", "src", "bin", "Debug", "net48", "HABGSync.exe"))
    sub.add_parser("serve")
    sub.add_parser("list")
    sub.add_parser("categories")
    a = sub.add_parser("add")
    a.add_argument("fields", nargs="*")
    e = sub.add_parser("edit")
    e.add_argument("id", type=int)
    e.add_argument("fields", nargs="*")
    d = sub.add_parser("delete")
    d.add_argument("id", type=int)
    c = sub.add_parser("add-category")
    c.add_argument("name")
    args = p.parse_args()

    if args.cmd == "run":
        return run(args)
    if args.cmd == "serve":
        serve(threading.Event())
        return 0
    book = load()
    fields = dict(f.split("=", 1) for f in getattr(args, "fields", []))
    if args.cmd == "list":
        for c in book["contacts"]:
            if not c.get("deleted"):
                print(json.dumps({"id": c["id"], **{k: v for k, v in c["fields"].items() if v and k != "PHOTO"}}))
    elif args.cmd == "categories":
        print("\n".join(book["categories"]))
    elif args.cmd == "add":
        print(add_contact(book, fields)["id"])
    elif args.cmd == "edit":
        set_fields(find(book, args.id), fields)
    elif args.cmd == "delete":
        mark_deleted(find(book, args.id))
    elif args.cmd == "add-category":
        book["categories"].append(args.name)
    save(book)
    return 0


if __name__ == "__main__":
    sys.exit(main())
