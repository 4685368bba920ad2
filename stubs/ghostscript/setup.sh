#!/bin/sh
# Stand-in for the Windows Ghostscript installer: installs Debian's ghostscript, links gswin64c.exe
# to gs in one folder and registers that folder in Mono's LocalMachine registry, under the key and
# GS_DLL value that GhostScriptPdfaConverter reads.
set -e
command -v gs >/dev/null || apt-get install -y ghostscript
folder=/opt/ghostscript
mkdir -p "$folder"
ln -sf "$(command -v gs)" "$folder/gswin64c.exe"
key="/etc/mono/registry/LocalMachine/software/gpl ghostscript/$(gs --version | cut -d. -f1,2)"
mkdir -p "$key"
echo "<values><value name=\"GS_DLL\" type=\"string\">$folder/gsdll64.dll</value></values>" > "$key/values.xml"
