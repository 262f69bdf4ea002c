#!/bin/bash
# Stand-in for a printer device: Debian's CUPS with its PDF printer (cups-pdf).
# Installs them when absent, starts CUPS and makes the PDF queue the default,
# so that File > Print Image... / Print Selected Images... (Mono's printing
# goes through CUPS) write a PDF instead of paper. The PDF lands in ~/PDF/
# of the user who printed (/root/PDF/ for root), named after the job.
set -euo pipefail
if ! command -v cupsd >/dev/null || [ ! -x /usr/lib/cups/backend/cups-pdf ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y cups printer-driver-cups-pdf
fi
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.5; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
lpstat -d
