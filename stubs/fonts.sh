#!/bin/sh
# Stand-in, off Windows, for the Windows fonts Arial, Times New Roman and Courier New that ZalleTor's
# WindowsFonts.cs reads from LocalApplicationData/Microsoft/Windows/Fonts: Debian's metric-compatible
# Liberation fonts, renamed with fonttools. Safe to run again; faces already there are kept.
set -e
dir="${XDG_DATA_HOME:-$HOME/.local/share}/Microsoft/Windows/Fonts"

need=""
for p in fonts-liberation python3-fonttools; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get install -y $need || { apt-get update && apt-get install -y $need; }
fi

mkdir -p "$dir"
# Debian's own python, which has python3-fonttools (a python3 earlier on PATH may not)
/usr/bin/python3 - "$dir" <<'PY'
import os, sys
from fontTools.ttLib import TTFont

out = sys.argv[1]
src = "/usr/share/fonts/truetype/liberation"
# Windows family, Liberation family, Windows file stem per face, PostScript names per face
families = [
    ("Arial", "LiberationSans", ["arial", "arialbd", "ariali", "arialbi"],
     ["ArialMT", "Arial-BoldMT", "Arial-ItalicMT", "Arial-BoldItalicMT"]),
    ("Times New Roman", "LiberationSerif", ["times", "timesbd", "timesi", "timesbi"],
     ["TimesNewRomanPSMT", "TimesNewRomanPS-BoldMT", "TimesNewRomanPS-ItalicMT", "TimesNewRomanPS-BoldItalicMT"]),
    ("Courier New", "LiberationMono", ["cour", "courbd", "couri", "courbi"],
     ["CourierNewPSMT", "CourierNewPS-BoldMT", "CourierNewPS-ItalicMT", "CourierNewPS-BoldItalicMT"]),
]
styles = [("Regular", "Regular"), ("Bold", "Bold"), ("Italic", "Italic"), ("BoldItalic", "Bold Italic")]

for family, lib, files, psnames in families:
    for (libstyle, style), stem, ps in zip(styles, files, psnames):
        dst = os.path.join(out, stem + ".ttf")
        if os.path.exists(dst):
            continue
        font = TTFont(os.path.join(src, f"{lib}-{libstyle}.ttf"))
        name = font["name"]
        full = family if style == "Regular" else f"{family} {style}"
        # family, subfamily, unique id, full name, PostScript name; no typographic names (16/17)
        for nid in (1, 2, 3, 4, 6, 16, 17):
            name.removeNames(nameID=nid)
        for nid, text in ((1, family), (2, style), (3, full), (4, full), (6, ps)):
            name.setName(text, nid, 3, 1, 0x409)
            name.setName(text, nid, 1, 0, 0)
        font.save(dst + ".tmp")
        os.replace(dst + ".tmp", dst)
        print("wrote", dst)
PY
