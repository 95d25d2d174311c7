#!/bin/sh
# Runs Debian's icecast2 on 127.0.0.1 for the encoder stand-in: writes a config into a temp dir and stays in the foreground.
# Usage: local-icecast.sh [PORT] [SOURCE_PASSWORD]   (defaults 8000, hackme; source user "source", any mount)
port="${1:-8000}"
password="${2:-hackme}"
dir="$(mktemp -d /tmp/airradio-icecast.XXXXXX)"
owner=""; chmod 777 "$dir"
[ "$(id -u)" = 0 ] && owner="<changeowner><user>nobody</user><group>nogroup</group></changeowner>"
cat > "$dir/icecast.xml" <<XML
<icecast>
  <location>local</location><admin>root@localhost</admin><hostname>127.0.0.1</hostname>
  <limits><sources>4</sources><clients>20</clients></limits>
  <authentication>
    <source-password>$password</source-password>
    <admin-user>admin</admin-user><admin-password>$password</admin-password>
  </authentication>
  <listen-socket><port>$port</port><bind-address>127.0.0.1</bind-address></listen-socket>
  <paths>
    <logdir>$dir</logdir><webroot>/usr/share/icecast2/web</webroot><adminroot>/usr/share/icecast2/admin</adminroot>
  </paths>
  <logging><errorlog>error.log</errorlog><loglevel>2</loglevel></logging>
  <security><chroot>0</chroot>$owner</security>
</icecast>
XML
echo "icecast2 on http://127.0.0.1:$port/ (config $dir/icecast.xml)"
exec icecast2 -c "$dir/icecast.xml"
