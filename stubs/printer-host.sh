#!/usr/bin/env bash
# Stand-in printer host (no real label printer here): makes Debian's CUPS scheduler the
# printer host that Mono's System.Drawing.Printing talks to, with two queues:
#   Label_Printer  a stand-in label printer (PPD: stubs/label-printer.ppd, 50x20 and 40x30 mm)
#                  whose device is a file, so what it prints lands in $LABEL_OUT
#   Office         the default queue, CUPS's generic PostScript driver, not label-like
# Run as root; safe to run again.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
LABEL_OUT="${LABEL_OUT:-/tmp/label-printer.ps}"

if ! command -v cupsd > /dev/null || ! command -v lpadmin > /dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends cups
fi

conf=/etc/cups/cups-files.conf
changed=no
if ! grep -qx "FileDevice Yes" "$conf"; then
    sed -i '/^FileDevice/d' "$conf"
    echo "FileDevice Yes" >> "$conf"
    changed=yes
fi
if pgrep -x cupsd > /dev/null && [ "$changed" = yes ]; then
    pkill -x cupsd
    while pgrep -x cupsd > /dev/null; do sleep 0.2; done
fi
pgrep -x cupsd > /dev/null || cupsd
for i in $(seq 50); do
    lpstat -r 2> /dev/null | grep -q "is running" && break
    sleep 0.2
done

lpadmin -p Label_Printer -E -v "file:$LABEL_OUT" -P "$here/label-printer.ppd"
lpadmin -p Office -E -v file:/dev/null -m drv:///sample.drv/generic.ppd
lpadmin -d Office
lpstat -v -d
