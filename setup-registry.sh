#!/usr/bin/env bash
# Seeds Mono's registry with HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid from /etc/machine-id,
# as Windows keeps it, so that Win32Platform can make its MachineID.
set -euo pipefail
id=$(tr -d '\n' </etc/machine-id)
guid="${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
script=$(mktemp --suffix=.cs)
echo "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography\", \"MachineGuid\", \"$guid\");" >"$script"
csharp "$script"
rm -f "$script"
