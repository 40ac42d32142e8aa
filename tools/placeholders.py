#!/usr/bin/env python3
"""Writes the blank placeholder resources the two mods embed (the real art and sounds are not in the
repository): python3 placeholders.py vannymask DIR  or  python3 placeholders.py mxes DIR.
Run by the project files before a build when the files are missing."""
import math, os, struct, sys, zlib

WHICH, OUT = sys.argv[1], sys.argv[2]


def write(path, data):
    with open(path, "wb") as f:
        f.write(data)


# ---------------------------------------------------------------- PNG
def png(w, h, rgba):
    """Solid w x h RGBA8 image, colour rgba = (r,g,b,a)."""
    def chunk(tag, body):
        return struct.pack(">I", len(body)) + tag + body + struct.pack(">I", zlib.crc32(tag + body) & 0xFFFFFFFF)
    row = b"\x00" + bytes(rgba) * w          # filter type 0 per row
    raw = row * h
    ihdr = struct.pack(">IIBBBBB", w, h, 8, 6, 0, 0, 0)  # 8-bit RGBA, no interlace
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", ihdr) + chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b"")


CLEAR = (0, 0, 0, 0)
BLACK = (0, 0, 0, 255)
GREY = (128, 128, 128, 255)
DARK = (64, 64, 64, 255)

# ---------------------------------------------------------------- JPEG (baseline, grayscale)
def jpeg_black8():
    """8x8 black baseline (SOF0) JPEG: one block, DC -64 and end-of-block, each with a one-code table."""
    seg = lambda m, body: b"\xFF" + bytes([m]) + struct.pack(">H", len(body) + 2) + body
    app0 = b"JFIF\x00" + bytes([1, 1, 0]) + struct.pack(">HH", 1, 1) + b"\x00\x00"
    dqt = b"\x00" + bytes([16] * 64)
    sof0 = struct.pack(">BHHB", 8, 8, 8, 1) + bytes([1, 0x11, 0])
    one_code = lambda cls, value: bytes([cls]) + bytes([1] + [0] * 15) + bytes([value])
    dht = one_code(0x00, 7) + one_code(0x10, 0x00)
    sos = bytes([1, 1, 0x00, 0, 63, 0])
    # bits: DC code 0, 7 bits for -64 (0111111), AC end-of-block code 0, then 1-padding
    scan = bytes([0b00111111, 0b01111111])
    return b"\xFF\xD8" + seg(0xE0, app0) + seg(0xDB, dqt) + seg(0xC0, sof0) + seg(0xC4, dht) + seg(0xDA, sos) + scan + b"\xFF\xD9"


# ---------------------------------------------------------------- WAV
def wav_pcm16(seconds, rate=22050, channels=1):
    frames = max(1, int(round(seconds * rate)))
    data = b"\x00\x00" * frames * channels
    fmt = struct.pack("<HHIIHH", 1, channels, rate, rate * channels * 2, channels * 2, 16)
    body = b"WAVE" + b"fmt " + struct.pack("<I", len(fmt)) + fmt + b"data" + struct.pack("<I", len(data)) + data
    return b"RIFF" + struct.pack("<I", len(body)) + body


def wav_ima_adpcm(blocks=8, rate=22050, block_align=256):
    spb = (block_align - 4) * 2 + 1        # mono
    fmt = struct.pack("<HHIIHHHH", 17, 1, rate, rate * block_align // spb, block_align, 4, 2, spb)
    fact = struct.pack("<I", blocks * spb)
    block = struct.pack("<hBB", 0, 0, 0) + b"\x00" * (block_align - 4)   # silent block
    data = block * blocks
    body = (b"WAVE" + b"fmt " + struct.pack("<I", len(fmt)) + fmt + b"fact" + struct.pack("<I", len(fact)) + fact
            + b"data" + struct.pack("<I", len(data)) + data)
    return b"RIFF" + struct.pack("<I", len(body)) + body


# ---------------------------------------------------------------- meshes
def box24(x0, x1, y0, y1, z0, z1):
    """Axis-aligned box, 24 vertices (flat normals per face), 36 indices, numeric cross(b-a,c-a) points outward (Unity front face)."""
    V, N, U, I = [], [], [], []
    faces = [  # normal, 4 corners
        ((1, 0, 0), [(x1, y0, z0), (x1, y1, z0), (x1, y1, z1), (x1, y0, z1)]),
        ((-1, 0, 0), [(x0, y0, z1), (x0, y1, z1), (x0, y1, z0), (x0, y0, z0)]),
        ((0, 1, 0), [(x0, y1, z0), (x0, y1, z1), (x1, y1, z1), (x1, y1, z0)]),
        ((0, -1, 0), [(x0, y0, z1), (x0, y0, z0), (x1, y0, z0), (x1, y0, z1)]),
        ((0, 0, 1), [(x1, y0, z1), (x1, y1, z1), (x0, y1, z1), (x0, y0, z1)]),
        ((0, 0, -1), [(x0, y0, z0), (x0, y1, z0), (x1, y1, z0), (x1, y0, z0)]),
    ]
    uvs = [(0, 0), (0, 1), (1, 1), (1, 0)]
    for n, corners in faces:
        b = len(V)
        V += corners; N += [n] * 4; U += uvs
        I += [b, b + 1, b + 2, b, b + 2, b + 3]
    return V, N, U, I


def mesh_bytes(V, N, U, I):
    out = struct.pack("<ii", len(V), len(I))
    out += b"".join(struct.pack("<3f", *v) for v in V)
    out += b"".join(struct.pack("<3f", *n) for n in N)
    out += b"".join(struct.pack("<2f", *u) for u in U)
    out += struct.pack("<%di" % len(I), *I)
    return out


def centered(cx, cy, cz, sx, sy, sz):
    return box24(cx - sx / 2, cx + sx / 2, cy - sy / 2, cy + sy / 2, cz - sz / 2, cz + sz / 2)


os.makedirs(os.path.join(OUT, "files") if WHICH == "vannymask" else OUT, exist_ok=True)
if WHICH == "vannymask":
    # ---------------------------------------------------------------- VannyMask
    write(os.path.join(OUT, "vanny_emis.png"), png(16, 16, BLACK))   # emission map: no glow

    vm_png = {
        "fx_pixelgrid.png": (16, 16, CLEAR), "fx_bands.png": (16, 16, CLEAR),
        "inh_g1.png": (16, 16, CLEAR), "inh_g2.png": (16, 16, CLEAR), "inh_g3.png": (16, 16, CLEAR),
        "inh_g4.png": (16, 16, CLEAR), "inh_g5.png": (16, 16, CLEAR),
        "hud_outline.png": (16, 16, CLEAR), "inh_stop.png": (16, 16, CLEAR),
        "inh_backing.png": (16, 16, CLEAR), "hud_eyes.png": (16, 16, CLEAR), "hud_eyes2.png": (16, 16, CLEAR),
        "blurb_inhibitor.png": (125, 32, CLEAR), "blurb_armode.png": (125, 32, CLEAR),   # 625x160 / 5
        "blurb_bar_bg.png": (161, 2, CLEAR), "blurb_bar.png": (161, 2, CLEAR),             # 322x4 / 2
        "inh_base.png": (16, 16, GREY), "inh_glow.png": (16, 16, BLACK),
        "plate_face.png": (16, 16, DARK),
        "instr_puzzle.png": (36, 4, BLACK),                                                # 9:1
    }
    for name, (w, h, c) in vm_png.items():
        write(os.path.join(os.path.join(OUT, "files"), name), png(w, h, c))

    vm_mesh = {
        # plate-local metres; the plate front faces -z (dial/pipes sit at negative z)
        "plate.mesh": centered(0, 0, 0, 0.45, 0.30, 0.01),
        "plate_g1.mesh": centered(0.02, -0.025, -0.0055, 0.02, 0.02, 0.001),   # lamp row 1 (RowB)
        "plate_g2.mesh": centered(0.02, 0.029, -0.0055, 0.02, 0.02, 0.001),    # lamp row 0 (RowA)
        "plate_g3.mesh": centered(-0.12, 0.11, -0.0055, 0.12, 0.02, 0.001),
        "plate_g4.mesh": centered(-0.12, -0.11, -0.0055, 0.12, 0.02, 0.001),
        "pipe2.mesh": box24(0.0, 0.2, -0.006, 0.006, -0.006, 0.006),
        "pipe3.mesh": box24(0.0, 0.2, -0.006, 0.006, -0.006, 0.006),
        "pipe4.mesh": box24(0.0, 0.2, -0.006, 0.006, -0.006, 0.006),
        "pipe_broken.mesh": box24(0.0, 0.02, -0.006, 0.006, -0.006, 0.006),
        "wrench_icon.mesh": centered(0, 0, 0, 0.03, 0.03, 0.003),
        "plug.mesh": centered(0, 0, 0, 0.04, 0.04, 0.02),
        "cart_base.mesh": box24(-0.15, 0.15, 0.0, 0.45, -0.15, 0.15),
        "lid.mesh": box24(-0.15, 0.15, 0.45, 0.50, -0.15, 0.15),
        "glow_base.mesh": box24(-0.14, 0.14, 0.445, 0.455, -0.14, 0.14),
        "glow_lid.mesh": box24(-0.14, 0.14, 0.495, 0.505, -0.14, 0.14),
        "core.mesh": centered(0, 0, 0, 0.06, 0.06, 0.06),
    }
    for name, m in vm_mesh.items():
        write(os.path.join(os.path.join(OUT, "files"), name), mesh_bytes(*m))

    vm_wav_oneshot = (["cannotUse2.wav"] + ["phase_in%d.wav" % i for i in range(1, 7)]
                      + ["phase_out%d.wav" % i for i in range(1, 7)]
                      + ["tube_fill.wav", "tube_empty.wav", "tube_balance.wav"]
                      + ["switch_turn%d.wav" % i for i in range(1, 5)]
                      + ["conduit_%s%d.wav" % (k, i) for k in ("interact", "head", "tail") for i in range(1, 5)]
                      + ["inh_activate.wav", "tool_insert.wav", "tool_remove.wav", "conduit_solved.wav",
                         "wrench_equip.wav", "wrench_unequip.wav", "lid_lower.wav", "block.wav"])
    vm_wav_loop = {"phase_loop.wav": 1, "conduit_loop.wav": 1, "beam_loop_m.wav": 1, "inh_loop_st.wav": 2}
    for name in vm_wav_oneshot:
        write(os.path.join(os.path.join(OUT, "files"), name), wav_pcm16(0.1))
    for name, ch in vm_wav_loop.items():
        write(os.path.join(os.path.join(OUT, "files"), name), wav_pcm16(0.25, channels=ch))
    write(os.path.join(os.path.join(OUT, "files"), "amb_ar.wav"), wav_ima_adpcm(blocks=8))

else:
    # ---------------------------------------------------------------- MxesEntity
    # rabbit: 8-vertex box, 0.5 x 2.0 x 0.3 m, feet at y=0
    RV = [(x, y, z) for y in (0.0, 2.0) for z in (-0.15, 0.15) for x in (-0.25, 0.25)]
    RN = [tuple((1 if v[k] > c else -1) / math.sqrt(3) for k, c in ((0, 0.0), (1, 1.0), (2, 0.0))) for v in RV]
    RU = [(1.0 if v[0] > 0 else 0.0, v[1] / 2.0) for v in RV]
    # vertex index = y*4 + z*2 + x  (each of x,y,z in {0,1})
    def vi(x, y, z): return y * 4 + z * 2 + x
    RI = []
    for quad in [  # outward faces, CW seen from outside in Unity's left-handed view
        (vi(0, 0, 0), vi(0, 1, 0), vi(1, 1, 0), vi(1, 0, 0)),   # -z
        (vi(1, 0, 1), vi(1, 1, 1), vi(0, 1, 1), vi(0, 0, 1)),   # +z
        (vi(0, 0, 1), vi(0, 1, 1), vi(0, 1, 0), vi(0, 0, 0)),   # -x
        (vi(1, 0, 0), vi(1, 1, 0), vi(1, 1, 1), vi(1, 0, 1)),   # +x
        (vi(0, 1, 0), vi(0, 1, 1), vi(1, 1, 1), vi(1, 1, 0)),   # +y
        (vi(0, 0, 1), vi(0, 0, 0), vi(1, 0, 0), vi(1, 0, 1)),   # -y
    ]:
        a, b, c, d = quad
        RI += [a, b, c, a, c, d]
    write(os.path.join(OUT, "rabbit.mesh"), mesh_bytes(RV, RN, RU, RI))

    CLIPS = {"A_DLC_Rabbit_Watching03": (4, 0.01), "A_DLC_Rabbit_Agitated05": (4, 0.03),
             "A_DLC_Rabbit_Alerted02_R": (4, 0.02)}
    for clip, (frames, sway) in CLIPS.items():
        fps = 12.5
        coords = []
        for f in range(frames):
            dx = sway * math.sin(2 * math.pi * f / (frames - 1))   # first == last frame: clean loop
            for (x, y, z) in RV:
                off = dx * (y / 2.0)   # top sways, feet stay
                coords += [int(round((x + off) * 4096)), int(round(y * 4096)), int(round(z * 4096))]
        write(os.path.join(OUT, clip + ".poses"),
              struct.pack("<iif", frames, len(RV), fps) + struct.pack("<%dh" % len(coords), *coords))
        # 6 arms per frame, pairs of distinct vertices (top corners to bottom corners / across)
        arms = [(4, 0), (5, 1), (6, 2), (7, 3), (4, 7), (5, 6)]
        idx = []
        for f in range(frames):
            for a, b in arms:
                idx += [a, b] if f % 2 == 0 else [b, a]
        write(os.path.join(OUT, clip + ".connectors"), struct.pack("<ii", frames, 6) + struct.pack("<%di" % len(idx), *idx))

    write(os.path.join(OUT, "TEX_DLC_Rabbit_BaseColor.png"), png(16, 16, GREY))
    write(os.path.join(OUT, "TEX_DLC_Rabbit_01_Emissive.png"), png(16, 16, BLACK))
    write(os.path.join(OUT, "TEX_DLC_Rabbit_GlowMask.png"), png(16, 16, CLEAR))
    for i in range(4):
        write(os.path.join(OUT, "static_%02d.png" % i), png(16, 16, CLEAR))
    jpg = jpeg_black8()
    for i in range(25):
        write(os.path.join(OUT, "scare_%02d.jpg" % i), jpg)
    for name in ["spawn.wav", "alert.wav", "teleport_in.wav", "teleport_out.wav", "scare.wav", "inhibitor_activate.wav"]:
        write(os.path.join(OUT, name), wav_pcm16(0.1))
    for name in ["idle.wav", "static_far.wav", "static_close.wav"]:
        write(os.path.join(OUT, name), wav_pcm16(0.25))
