#!/usr/bin/env bash
# Installs, on Debian, what the engine's stand-ins need off Windows: tesseract (for the Windows.Media.Ocr
# stand-in) and the fonts named Arial, Times New Roman and Courier New (stubs/fonts.sh).
set -euo pipefail
need=()
for p in tesseract-ocr tesseract-ocr-eng fonts-liberation python3-fonttools; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
bash "$(dirname "$0")/fonts.sh"
