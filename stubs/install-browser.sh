#!/usr/bin/env bash
# STAND-IN setup: installs stubs/browser (the stand-in browser) as this machine's URL opener for Mono, in place
# of a desktop's registered web browser. The client's C# code stays unchanged.
#
# Why it looks like this: Mono 6.8's Process.Start(url) with UseShellExecute=true (ShellExecuteEx_internal in
# mono/metadata/w32process-unix.c) first runs the URL itself as a program: it looks for an executable regular
# file at <cwd>/<url>, then at <each PATH dir>/<url> (so "http://h:p/a/?q" is the path "<dir>/http:/h:p/a/?q").
# Only if that fails does it look up xdg-open, gnome-open or kfmclient, and on Linux that fallback never runs:
# `ret` is still FALSE from the first attempt, so it jumps to the error exit and throws Win32Exception
# ("Cannot find the specified file", error 2) even with xdg-open on PATH. So the opener must be found under the
# URL's own name: this script creates, in a PATH directory, the directory tree of each URL the client opens and
# links its last segment to stubs/browser, which reads the URL back from argv[0]. A URL ending in "/" cannot be
# served this way (the last segment must be a regular file), which is why the stand-in server hands out the
# fixed approval address <base>/auth/?device.
#
# Usage: stubs/install-browser.sh [--bin DIR] [--uninstall] BASE...
#   BASE   the client's base address (Origin), e.g. http://127.0.0.1:8123 — one per stand-in server port
#   --bin  PATH directory to install into (default /usr/local/bin; it must be on the client's PATH)
# Installs, for each BASE: BASE/auth/?device and BASE/auth/?mode={google,email,register-email}, and the web app
# pages the home tiles open, BASE/dashboard and BASE/settings/billing; plus the portal pages the client opens that
# end in a file-like segment (https://my.cloudvault.example/?page=billing|profile|shared|trash,
# https://my.galrilor.example/?page=computers), which the browser only logs; and an xdg-open link when the system
# has none (for callers other than Mono). --uninstall removes all of it.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
browser="$here/browser"
bin=/usr/local/bin
uninstall=0
bases=()
while [ $# -gt 0 ]; do
  case "$1" in
    --bin) bin=${2:?--bin DIR}; shift 2 ;;
    --uninstall) uninstall=1; shift ;;
    -h|--help) sed -n '2,24p' "$0"; exit 0 ;;
    *) bases+=("${1%/}"); shift ;;
  esac
done
chmod +x "$browser"
mkdir -p "$bin"

if [ "$uninstall" = 1 ]; then
  rm -rf "$bin/http:" "$bin/https:"
  [ "$(readlink "$bin/xdg-open" 2>/dev/null)" = "$browser" ] && rm -f "$bin/xdg-open"
  echo "stand-in browser removed from $bin"
  exit 0
fi
[ ${#bases[@]} -gt 0 ] || { echo "usage: $0 [--bin DIR] [--uninstall] http://127.0.0.1:PORT ..." >&2; exit 2; }

link() { # URL -> <bin>/<scheme>:/<host:port>/<path+query>, a symlink to the browser
  local rel="${1/:\/\//:/}"
  mkdir -p "$bin/$(dirname "$rel")"
  ln -sfn "$browser" "$bin/$rel"
  echo "  $bin/$rel -> $browser"
}
echo "installing the stand-in browser as URL opener in $bin:"
for base in "${bases[@]}"; do
  [[ "$base" =~ ^https?://[^/?#]+$ ]] || { echo "not a base address (scheme://host:port): $base" >&2; exit 2; }
  for q in '?device' '?mode=google' '?mode=email' '?mode=register-email'; do link "$base/auth/$q"; done
  for page in dashboard settings/billing; do link "$base/$page"; done
done
for page in billing profile shared trash; do link "https://my.cloudvault.example/?page=$page"; done
link "https://my.galrilor.example/?page=computers"
if ! command -v xdg-open >/dev/null 2>&1; then ln -sfn "$browser" "$bin/xdg-open"; echo "  $bin/xdg-open -> $browser"; fi
case ":$PATH:" in *":$bin:"*) ;; *) echo "warning: $bin is not on PATH; the client's PATH must include it" >&2 ;; esac
