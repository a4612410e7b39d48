#!/usr/bin/env python3
"""Stand-in for the plugin portal (plugin-portal.example), which can't be reached here.

Serves uploads/ over HTTP on 127.0.0.1:PORT as the portal does: banbenhao.txt (the latest
version), gonggao.txt (the notice), and toy.rbz and fgloader.rbz, zipped at start from the
folders toy/ and fgloader/ beside this file.
Usage: python3 portal.py PORT
"""
import functools, http.server, os, shutil, signal, sys, tempfile, zipfile

here = os.path.dirname(os.path.abspath(__file__))
root = tempfile.mkdtemp(prefix='portal_')
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    shutil.copytree(os.path.join(here, 'uploads'), os.path.join(root, 'uploads'))
    for name in ('toy', 'fgloader'):
        src = os.path.join(here, name)
        with zipfile.ZipFile(os.path.join(root, 'uploads', name + '.rbz'), 'w') as rbz:
            for folder, _, files in os.walk(src):
                for f in files:
                    rbz.write(os.path.join(folder, f), os.path.relpath(os.path.join(folder, f), src))
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), handler)
    print('serving on http://127.0.0.1:%s/' % sys.argv[1], flush=True)
    server.serve_forever()
finally:
    shutil.rmtree(root)
