#!/bin/sh
# Stand-in for the Windows pdftops2ps.bat (PdfUtils.PdfToPS2PS: [-f n -l n] in.pdf out.ps): converts with poppler's
# pdftops, then rewrites the PostScript with Ghostscript's ps2ps.
for out; do :; done
tmp=$(mktemp) || exit 1
n=$#
i=0
for a in "$@"; do
	i=$((i + 1)); shift
	[ $i -lt $n ] && set -- "$@" "$a"
done
pdftops "$@" "$tmp" && ps2ps "$tmp" "$out"
status=$?
rm -f "$tmp"
exit $status
