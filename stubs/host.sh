#!/usr/bin/env bash
# Puts this Linux host in the place of the Windows machine the program expects: installs Mono,
# libgdiplus, Xvfb and Debian's Firebird 3, starts the Firebird server, Xvfb, the Drive stand-in
# and the update site, writes the MachineGuid stand-in and a sample database, and puts stubs/ on
# PATH.
#   bash stubs/host.sh test    builds and runs every test (fresh XDG_DATA_HOME each run)
#   bash stubs/host.sh start   builds and starts RestartYedekleme.exe
set -euo pipefail
cd "$(dirname "$0")/.."
repo=$PWD
missing=()
for p in mono-complete libgdiplus xvfb firebird3.0-server firebird3.0-utils; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

# Firebird: Debian's server, with the SYSDBA password its install wrote.
pgrep -x firebird >/dev/null || service firebird3.0 start
export FIREBIRD_PASSWORD=$(. /etc/firebird/3.0/SYSDBA.password && echo "$ISC_PASSWORD")
data=/var/tmp/restart-yedekleme
mkdir -p "$data" && chmod 1777 "$data"
export RESTART_SAMPLE_DB=localhost:$data/sample.fdb
for i in 1 2 3 4 5 6 7 8 9 10; do
  [ -f "$data/sample.fdb" ] && break
  isql-fb -q -u SYSDBA -p "$FIREBIRD_PASSWORD" <<SQL && break || sleep 1
CREATE DATABASE '$RESTART_SAMPLE_DB';
CREATE TABLE CUSTOMERS (ID INTEGER NOT NULL PRIMARY KEY, NAME VARCHAR(40));
INSERT INTO CUSTOMERS VALUES (1, 'Ornek Musteri');
COMMIT;
SQL
done

sh stubs/machine-guid.sh
export PATH=$repo/stubs:$PATH
if [ -z "${DISPLAY:-}" ]; then
  n=87; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1400x900x24 -nolisten tcp >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:$n
fi
python3 stubs/drive.py 8770 & pids+=($!)
export RESTART_GOOGLE_URL=http://127.0.0.1:8770
python3 -m http.server 8771 --bind 127.0.0.1 --directory stubs/update-site >/dev/null 2>&1 & pids+=($!)
export RESTART_UPDATE_URL=http://127.0.0.1:8771/
sleep 1

case "${1:-}" in
  test)
    export XDG_DATA_HOME=$(mktemp -d)
    dotnet test tests ;;
  start)
    dotnet build src -c Release -nologo -v q
    bin=$repo/src/bin/Release/net48
    cp stubs/RestartYedekleme.exe.config stubs/restart-google.json "$bin/"
    cd "$bin" && mono RestartYedekleme.exe ;;
  *) echo "usage: bash stubs/host.sh test|start" >&2; exit 2 ;;
esac
