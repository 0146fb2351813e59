#!/bin/bash
# Installs and starts what the tests and the README's commands need: Mono, MariaDB, 7-Zip, the
# download stand-in for files.example and downloads.example (hosts entry and a trusted
# self-signed certificate), and the archives it serves, built from the stand-ins in stubs/.
set -e
cd "$(dirname "$0")/.."
command -v mono >/dev/null && command -v mariadb >/dev/null && command -v 7zz >/dev/null && command -v zip >/dev/null || {
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel mariadb-server 7zip zip ca-certificates-mono >/dev/null; }
grep -q files.example /etc/hosts || echo "127.0.0.1 files.example downloads.example" >> /etc/hosts
ssl=/var/tmp/altelor-ssl; mkdir -p $ssl
if [ ! -f $ssl/cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=files.example -keyout $ssl/key.pem -out $ssl/cert.pem \
    -addext "subjectAltName=DNS:files.example,DNS:downloads.example" 2>/dev/null
  cp $ssl/cert.pem /usr/local/share/ca-certificates/altelor-downloads.crt
  update-ca-certificates >/dev/null && cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
dotnet build Altelor.Installer.slnx -v q -nologo >/dev/null
root=/var/tmp/altelor-downloads; rm -rf $root /tmp/altelor-stage; mkdir -p $root/public /tmp/altelor-stage
cp stubs/downloads/public/* $root/public/
tools=stubs/Tools/bin/Debug/net48/Tools.exe; s=/tmp/altelor-stage; version=1.0.0.1; maria=mariadb-10.11-winx64
for type in Server Windows Web; do echo "$version" > $root/public/Altelor.$type.Canary.Version.txt; done
mkdir -p $s/$maria/bin $s/$maria/data/mysql $s/Windows $s/Server/Resources $s/PrintHelper $s/Updater $s/Web/bin
cp $tools $s/$maria/bin/mysql.exe; cp $tools $s/$maria/bin/mysqld.exe; cp $tools $s/Windows/DbUpdater.exe
echo "Altelor Server" > $s/Server/Resources/Server.txt; echo "Altelor Print Helper" > $s/PrintHelper/PrintHelper.txt
echo "Altelor Server Updater" > $s/Updater/Updater.txt; echo "Altelor Web" > $s/Web/bin/Web.txt; echo "data" > $s/$maria/data/mysql/db.opt
(cd $s && zip -qr $root/public/$maria.zip $maria)
echo "https://downloads.example/public/$maria.zip" > $root/public/MariaDbDownloadLocation.txt
for a in Windows:Altelor.Windows.$version Server:Altelor.Server.$version PrintHelper:Altelor.PrintHelper.$version Updater:Altelor.Server.Updater Web:Altelor.Web.$version; do
  (cd $s/${a%%:*} && 7zz a -bd -mf=off $root/public/${a#*:}.7z . >/dev/null); done
echo "7-Zip library stand-in" > $root/public/7z.dll
service mariadb start >/dev/null
pgrep -f download-server.py >/dev/null || (setsid python3 stubs/download-server.py $root $ssl/cert.pem $ssl/key.pem >/dev/null 2>&1 &)
