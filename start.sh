#!/bin/bash
# Starts the registry stand-in on https://127.0.0.1:18080 (unless one answers already), then the PreProcessor
# from the build output: `./start.sh` runs it standalone, `./start.sh service` under mono-service.
cd "$(dirname "$0")"
curl -sk -o /dev/null "https://127.0.0.1:18080/" || { python3 stubs/registry/registry.py >>build/registry.log 2>&1 & }
# the stand-in answers once it has made its self-signed certificate, which Mono then trusts in the user's store
curl -sk -o /dev/null --retry 20 --retry-connrefused --retry-delay 1 "https://127.0.0.1:18080/" && cert-sync --user stubs/registry/registry.pem >/dev/null
export PATH="$PWD/stubs/bin:$PATH"
# PdfUtils runs xpdf\pdftops.exe: Mono looks for that very name in the working folder, then starts the build's
# xpdf/pdftops.exe. common.xml's fileSaver saves into output/.
ln -sf "$PWD/stubs/bin/pdftops.exe" 'build/xpdf\pdftops.exe' && mkdir -p build/output
# PsGenerator registers the fonts in %SystemRoot%/Fonts/: Debian's DejaVu fonts (fonts-dejavu-core)
mkdir -p build/SystemRoot && ln -sfn /usr/share/fonts/truetype/dejavu build/SystemRoot/Fonts
export SystemRoot="$PWD/build/SystemRoot"
cd build
if [ "$1" = service ]; then exec mono-service -d:. -l:PreProcessor.lock --no-daemon PreProcessor.exe; fi
exec mono PreProcessor.exe standalone
