#!/usr/bin/env bash
# Stand-in for VistaDB 3's setup on Windows. Usage: stubs/setup.sh DIR [Wow6432Node]
# Builds the stand-in engine assemblies into DIR/VistaDB, writes the registry values the installer
# reads into Mono's registry store DIR/registry (MONO_REGISTRY_PATH), and copies Mono's own 2.0
# machine.config to where the installer looks for it under DIR/Windows (WinDir).
set -e
mkdir -p "$1"
dir=$(cd "$1" && pwd)
stubs=$(cd "$(dirname "$0")" && pwd)
for project in VistaDB.NET20 VistaDB.NET20.Web; do
    dotnet build "$stubs/$project" -o "$dir/VistaDB" -nologo -v q
done
key="$dir/registry/LocalMachine/software/${2:+${2,,}/}vistadb software inc/vistadb3/assemblies"
mkdir -p "$key"
cat > "$key/values.xml" <<VALUES
<values>
<value name="NET20EnginePath" type="string">$dir/VistaDB</value>
<value name="CF20EnginePath" type="string">$dir/VistaDB</value>
</values>
VALUES
for framework in Framework Framework64; do
    mkdir -p "$dir/Windows/Microsoft.Net/$framework/v2.0.50727/CONFIG"
    cp /etc/mono/2.0/machine.config "$dir/Windows/Microsoft.Net/$framework/v2.0.50727/CONFIG/machine.config"
done
