#!/usr/bin/env bash
# Runs a command against the stand-in for Google's sign-in (stubs/SignIn) and the stand-in browser
# (stubs/bin/xdg-open): builds the solution, starts the stand-in on 127.0.0.1 (port
# SIGNIN_PORT, 8765 by default), runs the command with HTTPS_PROXY, NO_PROXY, SSL_CERT_FILE and
# PATH set for it, then ends the stand-in and exits with the command's code.
# Usage: stubs/with-signin.sh COMMAND [ARG...]
set -u
here="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$here")"
port="${SIGNIN_PORT:-8765}"
work="$(mktemp -d)"
dotnet build "$root" -nologo -v q >&2 || exit 1
dotnet "$here/SignIn/bin/Debug/net10.0/SignIn.dll" "$port" "$work/ca.pem" "$root/src/Resources/client_secret.json" >"$work/signin.log" 2>&1 &
pid=$!
for _ in $(seq 100); do
    [ -s "$work/ca.pem" ] && break
    kill -0 "$pid" 2>/dev/null || { cat "$work/signin.log" >&2; exit 1; }
    sleep 0.2
done
[ -s "$work/ca.pem" ] || { echo "with-signin: the sign-in stand-in did not start" >&2; kill "$pid"; exit 1; }
HTTPS_PROXY="http://127.0.0.1:$port" NO_PROXY="127.0.0.1,localhost" SSL_CERT_FILE="$work/ca.pem" PATH="$here/bin:$PATH" "$@"
code=$?
kill "$pid" 2>/dev/null
wait "$pid" 2>/dev/null
rm -rf "$work"
exit $code
