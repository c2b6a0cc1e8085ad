#!/bin/sh
# Stand-in for Ghostscript's Windows ps2pdf13.bat (Ps2PdfConverter): hands on to Debian's ps2pdf13.
exec ps2pdf13 "$@"
