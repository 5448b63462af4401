#!/bin/bash
# Stand-in for a receipt/kitchen printer: Debian's CUPS with its PDF printer (packages cups,
# printer-driver-cups-pdf). Starts cupsd if it is not running and adds the printer TorraLiaPDF,
# so that PrinterSettings.InstalledPrinters lists it and a print lands as a PDF in the
# cups-pdf output folder (Out in /etc/cups/cups-pdf.conf: ${HOME}/PDF of the printing user,
# for root /root/PDF). Idempotent.
set -e
NAME=${1:-TorraLiaPDF}
if ! lpstat -r >/dev/null 2>&1 || lpstat -r 2>&1 | grep -q "not running"; then
    mkdir -p /run/cups
    cupsd
    for i in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
if ! lpstat -p "$NAME" >/dev/null 2>&1; then
    PPD=$(lpinfo -m 2>/dev/null | awk '/CUPS-PDF_opt/ {print $1; exit}')
    lpadmin -p "$NAME" -E -v cups-pdf:/ -m "${PPD:-lsb/usr/cups-pdf/CUPS-PDF_opt.ppd}"
    cupsenable "$NAME"; cupsaccept "$NAME"
fi
lpstat -p "$NAME"
