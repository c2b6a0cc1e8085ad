#!/bin/sh
# Stand-in for Ghostscript's Windows ps2ps.bat: hands on to Debian's ps2ps.
exec ps2ps "$@"
