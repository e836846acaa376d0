#!/bin/bash
# PriroTro'yu burada (Linux, Mono) sınamak ve çalıştırmak için: eksik paketleri kurar; SQL Server
# (MariaDB + TDS yer tutucusu) ve merkez (her lisansı reddeden HTTPS + WSS) yer tutucularını başlatır;
# ekran yoksa Xvfb açar; sc.exe yer tutucusu için stubs/ PATH'e girer.
#   bash stubs/baslat.sh test      testleri çalıştırır
#   bash stubs/baslat.sh program   PriroTro'yu sistem tepsisiyle (trayer) başlatır
set -e
cd "$(dirname "$0")/.."
KOK=$PWD
GUNLUK=${TMPDIR:-/tmp}/prirotro
mkdir -p "$GUNLUK"
bekle_port() { for _ in $(seq 120); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.5; done; return 1; }

if [ "$(command -v mono cert-sync mariadb Xvfb trayer | wc -l)" != 5 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mariadb-server xvfb trayer >/dev/null
fi

mariadb -e "SELECT 1" >/dev/null 2>&1 || service mariadb start
mariadb < stubs/SqlServerStub/kurulum.sql
dotnet build -c Release -v q --nologo stubs/SqlServerStub
dotnet build -c Release -v q --nologo stubs/MerkezStub
if ! pgrep -f SqlServerStub.dll >/dev/null; then
  nohup dotnet stubs/SqlServerStub/bin/Release/net10.0/SqlServerStub.dll >"$GUNLUK/sqlserver.log" 2>&1 &
fi
if ! pgrep -f MerkezStub.dll >/dev/null; then
  rm -f "$GUNLUK/merkez.pem"
  nohup dotnet stubs/MerkezStub/bin/Release/net10.0/MerkezStub.dll 1453 "$GUNLUK/merkez.pem" >"$GUNLUK/merkez.log" 2>&1 &
  bekle_port 1453
  cert-sync --quiet "$GUNLUK/merkez.pem"
fi
bekle_port 1433

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:99
  pgrep -x Xvfb >/dev/null || { rm -f /tmp/.X99-lock; Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
fi
export PATH=$KOK/stubs:$PATH

case $1 in
  test) dotnet build -v q --nologo src && dotnet test --nologo tests/PriroTro.Tests ;;
  program)
    pgrep -x trayer >/dev/null || { trayer --edge top --align right --widthtype request --height 28 >/dev/null 2>&1 & }
    dotnet build -f net48 -v q --nologo src
    exec mono src/bin/Debug/net48/PriroTro.exe ;;
esac
