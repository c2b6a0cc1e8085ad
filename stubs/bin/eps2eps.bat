#!/bin/sh
# Stand-in for Ghostscript's Windows eps2eps.bat: hands on to Debian's eps2eps.
exec eps2eps "$@"
