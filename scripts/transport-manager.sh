#!/usr/bin/env bash
# Starts the transport manager as a user would. It builds the transport manager and the pieces it
# talks to, starts what is not running yet (the broker, the registration stand-in, the central
# example) and lays out its working folder. Under Mono without MONO_IOMAP each of its Windows
# paths is one literal file or folder name there, so the folder holds the config, WirelessDNS.xml
# and the mailbox folders under those names. Then the transport manager runs in that folder.
# Usage: scripts/transport-manager.sh [WORKING_FOLDER]   (default run/transport-manager)
# Environment: REGISTRATION_PORT (8090), DEBUG_MODE (false; true shows the log window).
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
work=$(mkdir -p "${1:-$top/run/transport-manager}" && cd "${1:-$top/run/transport-manager}" && pwd)
port=${REGISTRATION_PORT:-8090}
bin=bin/Debug/net48

for project in TransportManager/TransportManager.csproj examples/Central/Central.csproj \
               stubs/RegistrationServer/RegistrationServer.csproj stubs/PackageUtility/PackageUtility.csproj \
               stubs/FieldConsole/FieldConsole.csproj; do
  dotnet build -v q -nologo "$top/$project" > /dev/null
done

answers() { (echo > "/dev/tcp/localhost/$1") 2> /dev/null; }

if ! answers 5672; then
  nohup rabbitmq-server > "$work/rabbitmq.log" 2>&1 &
  for i in $(seq 1 60); do answers 5672 && break; sleep 1; done
fi
if ! answers "$port"; then
  nohup mono "$top/stubs/RegistrationServer/$bin/RegistrationServer.exe" "$port" > "$work/registration.log" 2>&1 &
fi
# Every transport manager sends to the queue Central: a central side starts only when nothing reads it.
if rabbitmqctl -q list_queues name consumers 2> /dev/null | awk '$1 == "Central" && $2 > 0 {n++} END {exit !n}'; then
  echo "Using the central side already reading the queue Central; its commands go where it was started."
else
  # The central side started here keeps its process id in central.pid (kill $(cat central.pid) stops it).
  # The central side reads its commands from central.in: echo "send PATH DEVICE" >> central.in
  mkdir -p "$work/central" && touch "$work/central.in"
  cd "$work/central"
  tail -n 0 -f "$work/central.in" | nohup mono "$top/examples/Central/$bin/Central.exe" > "$work/central.log" 2>&1 &
  echo $! > "$work/central.pid"
fi

cd "$work"
# The transport manager starts c:\temp\Wireless\PackageUtility.exe: Mono's Process.Start looks for it as
# /temp/Wireless/PackageUtility.exe, then runs the file of the literal name in the working folder.
mkdir -p /temp/Wireless
cp "$top/stubs/PackageUtility/$bin/PackageUtility.exe" /temp/Wireless/PackageUtility.exe
cp "$top/stubs/PackageUtility/$bin/PackageUtility.exe" 'c:\temp\Wireless\PackageUtility.exe'
mkdir -p 'c:\temp\MailBox\Outbox' 'c:\temp\MailBox\Outbox\Active' 'c:\temp\MailBox\Inbox' 'c:\temp\MailBox\Temp'
config='c:\temp\Wireless\TransportManager.exe.config'
[ -f "$config" ] || cp "$top/TransportManager/CompactFrameworkTransportManager/TransportManager.exe.config" "$config"
[ -z "$DEBUG_MODE" ] || sed -i "s|key=\"DebugMode\" value=\"[^\"]*\"|key=\"DebugMode\" value=\"$DEBUG_MODE\"|" "$config"
dns='c:\temp\Wireless\WirelessDNS.xml'
if [ ! -f "$dns" ]; then
  {
    echo '<WirelessDNSNames>'
    i=0
    for name in WIRELESS_VPN_SERVER WIRELESS_REMOTE_SERVICE WIRELESS_FILE_TRANSFER WIRELESS_SYSTEM_STATUS \
                WIRELESS_ICMP_STATUS WIRELESS_ZEDX_HOME WIRELESS_SMARTFARM_HOME WIRELESS_SITE_INFO \
                WIRELESS_GOOGLE_HOME WIRELESS_DURABLE_FILE_TRANSFER; do
      case $i in
        2) address="http://localhost:$port/" ;;   # the registration stand-in
        9) address=localhost ;;                     # the broker
        *) address=http://localhost/ ;;
      esac
      echo "  <site><name>$name</name><address>$address</address><status>T</status></site>"
      i=$((i + 1))
    done
    echo '</WirelessDNSNames>'
  } > "$dns"
fi

run=""
[ -n "$DISPLAY" ] || run="xvfb-run -a"
exec $run mono "$top/TransportManager/$bin/TransportManager.exe"
