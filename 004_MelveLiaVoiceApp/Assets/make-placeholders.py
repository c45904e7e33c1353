#!/usr/bin/env python3
"""Writes the plain placeholder art the app loads from Assets beside its exe (the real brand art is
not in the repository): solid squares for the icons and marks, and a plain lockup SVG. Run from
this folder; the files it writes are committed and copied to the output by the app's project."""
import struct
import zlib

PINE, RED = (0x2E, 0x6B, 0x4F), (0xC4, 0x3D, 0x3D)
ICONS = [16, 20, 24, 32, 40, 48, 64, 128, 256]  # BrandArt.IconLadder
MARKS = [16, 20, 24, 32, 40, 48, 64, 96]  # BrandArt.MarkLadder


def png(size, rgb):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    row = b"\0" + bytes(rgb + (255,)) * size
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * size, 9)) + chunk(b"IEND", b""))


def ico(rgb):
    # PNG-compressed entries, which LoadImage reads since Windows Vista.
    images = [png(s, rgb) for s in (16, 32)]
    head = struct.pack("<HHH", 0, 1, len(images))
    offset = 6 + 16 * len(images)
    for s, data in zip((16, 32), images):
        head += struct.pack("<BBBBHHII", s, s, 0, 0, 1, 32, len(data), offset)
        offset += len(data)
    return head + b"".join(images)


def write(name, data):
    with open(name, "wb") as f:
        f.write(data)


write("voice.ico", ico(PINE))
write("voice-recording.ico", ico(RED))
for s in ICONS:
    write(f"voice-{s}.png", png(s, PINE))
for s in MARKS:
    write(f"voice-mark-{s}.png", png(s, PINE))
    write(f"voice-recording-mark-{s}.png", png(s, RED))
for name, ink in (("melvelia-dark.svg", "#E8EFEA"), ("melvelia-light.svg", "#1F3B2E")):
    write(name, ('<svg xmlns="http://www.w3.org/2000/svg" viewBox="-1487 -1487 1962 1962">'
                 f'<rect x="-1487" y="-1487" width="1962" height="1962" rx="300" fill="{ink}"/></svg>\n').encode())
