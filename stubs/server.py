#!/usr/bin/env python3
# Stand-in for the maker's update server, which can't be had here: a static HTTPS server on
# 127.0.0.1 port 48443 (localhost in App.config) with a self-signed certificate that it makes and
# has Mono trust. At its start it builds the stand-in game package from stubs/Main.java, writes the manifest
# with the real sha256 and size of each file it serves, and serves them from build/server/.
# Usage: server.py LAUNCHER_EXE [LAUNCHER_VERSION, 1.0.1 unless told another]
import functools, hashlib, http.server, json, os, shutil, ssl, subprocess, sys, uuid, zipfile

stubs = os.path.dirname(os.path.abspath(__file__))
build = os.path.join(stubs, "..", "build")
served = os.path.join(build, "server")
os.makedirs(served, exist_ok=True)
manifest = os.path.join(served, "manifest.json")
# The socket is bound first, so requests wait in its queue once the manifest exists.
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=served)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 48443), handler)

cert, key = os.path.join(build, "cert.pem"), os.path.join(build, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-keyout", key, "-out", cert,
                    # A subject of its own keeps Mono's store, which names files by subject, from
                    # mixing it up with an earlier stand-in certificate.
                    "-subj", "/CN=localhost/O=Stand-in update server " + uuid.uuid4().hex, "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1"], check=True, capture_output=True)
# cert-sync makes Mono's store hold exactly the bundle it is given, so the system's authorities go
# with it; as root into the machine's store, else into the user's.
trust = os.path.join(build, "trust.pem")
with open(trust, "w") as f:
    f.write(open("/etc/ssl/certs/ca-certificates.crt").read() + open(cert).read())
subprocess.run(["cert-sync"] + ([] if os.geteuid() == 0 else ["--user"]) + [trust], check=True, stdout=subprocess.DEVNULL)

classes = os.path.join(build, "classes")
subprocess.run(["javac", "-d", classes, os.path.join(stubs, "Main.java")], check=True)
jar = os.path.join(build, "client.jar")
subprocess.run(["jar", "cf", jar, "-C", classes, "Main.class"], check=True)
with zipfile.ZipFile(os.path.join(served, "game.zip"), "w", zipfile.ZIP_DEFLATED) as package:
    package.write(jar, "version/client.jar")
    package.writestr("version/client.json", json.dumps({"arguments": ["--version", "1.0.0"]}))
shutil.copyfile(sys.argv[1], os.path.join(served, "LunarLauncher.exe"))

def release(version, name):
    with open(os.path.join(served, name), "rb") as f:
        data = f.read()
    return {"version": version, "url": name, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}

notes = ("Release 1.0.0 of the stand-in game.\n\nThis text comes from the manifest of the stand-in update server; "
         "it wraps to the width of the window and scrolls when it is longer than the panel.")
data = {"notes": notes, "launcher": release(sys.argv[2] if len(sys.argv) > 2 else "1.0.1", "LunarLauncher.exe"), "game": release("1.0.0", "game.zip")}
with open(manifest + ".tmp", "w") as f:
    json.dump(data, f)
os.replace(manifest + ".tmp", manifest)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Stand-in update server: https://localhost:48443/manifest.json", flush=True)
server.serve_forever()
