#!/bin/sh
# Host stand-in for Windows's HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, which
# Licensing.Machine reads and Mono's emulated registry lacks: writes one random GUID into Mono's
# machine registry, once, when it is missing.
key=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
[ -f "$key/values.xml" ] && exit 0
mkdir -p "$key"
printf '<values><value name="MachineGuid" type="string">%s</value></values>\n' "$(cat /proc/sys/kernel/random/uuid)" > "$key/values.xml"
