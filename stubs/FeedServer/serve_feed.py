"""
Stand-in for the update server: builds a package for each release of the feed template that has a
folder under releases/, writes feed.json with each package's SHA-256 and size, then serves the
feed folder over HTTP with Python's http.server.

Usage: python3 stubs/FeedServer/serve_feed.py <port> <feed folder>
"""
import functools
import hashlib
import http.server
import json
import pathlib
import sys
import zipfile

port, root = int(sys.argv[1]), pathlib.Path(sys.argv[2]).resolve()
feed = json.loads((root / "feed.template.json").read_text(encoding="utf-8"))
for releases in feed["channels"].values():
    for release in releases:
        source = root / "releases" / release["version"]
        if "package" not in release or not source.is_dir():
            continue
        package = root / release["package"]
        package.parent.mkdir(parents=True, exist_ok=True)
        with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
            for file in sorted(source.rglob("*")):
                if file.is_file():
                    archive.write(file, file.relative_to(source).as_posix())
        data = package.read_bytes()
        release["sha256"] = hashlib.sha256(data).hexdigest()
        release["size"] = len(data)
(root / "feed.json").write_text(json.dumps(feed, indent=2), encoding="utf-8")

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=str(root))
print(f"Serving {root} at http://localhost:{port}/feed.json", flush=True)
http.server.ThreadingHTTPServer(("localhost", port), handler).serve_forever()
