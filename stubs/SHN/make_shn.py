#!/usr/bin/env python3
"""Stand-in data files: makes OUT/<name>.shn from each SRC/<name>.txt.

A .txt table is tab-separated: the first line names each column as Name:Type (a .NET type of
System, e.g. Int32, String), the other lines are rows. A .shn file is the type byte 0xF7
(single-byte text) followed by the text in ISO-8859-1, encrypted as Conf/SHNCrypto.cs decrypts it.
"""
import os, sys

def crypt(data):
    key = len(data) & 0xFF
    out = bytearray(data)
    for i in range(len(out)):
        out[i] ^= key
        key = (key * 11 + 7) & 0xFF
    return bytes(out)

out_dir, src_dir = sys.argv[1], sys.argv[2]
os.makedirs(out_dir, exist_ok=True)
for name in sorted(os.listdir(src_dir)):
    if name.endswith(".txt"):
        with open(os.path.join(src_dir, name), encoding="utf-8") as f:
            text = f.read().encode("latin-1")
        with open(os.path.join(out_dir, name[:-4] + ".shn"), "wb") as f:
            f.write(b"\xF7" + crypt(text))
