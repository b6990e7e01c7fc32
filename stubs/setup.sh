#!/usr/bin/env bash
# Builds Dalsaza, its installer and the stand-ins, and gets this machine ready for them: the
# native stand-ins built, and CUPS running with two receipt queues, Receipt80 (the default)
# and Kitchen58. Needs root.
set -e
cd "$(dirname "$0")/.."
dotnet build Dalvevia.slnx -v quiet -nologo
make -s -C stubs/native
pgrep -x cupsd >/dev/null || cupsd
for try in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpstat -v Receipt80 >/dev/null 2>&1 || lpadmin -p Receipt80 -E -v file:///dev/null
lpstat -v Kitchen58 >/dev/null 2>&1 || lpadmin -p Kitchen58 -E -v file:///dev/null
lpadmin -d Receipt80
