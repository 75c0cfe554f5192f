#!/usr/bin/env bash
# Builds the installer and runs each of its jobs as the README's start does,
# each case on a fresh stubs/setup.sh folder, checking the output and both machine.config files.
cd "$(dirname "$0")/.."
dotnet build src/Utils/VistaDBInstallProvider/VistaDBInstallProvider.csproj -nologo -v q > /dev/null || { echo "build failed"; exit 1; }
exe=$PWD/src/Utils/VistaDBInstallProvider/bin/Debug/net48/VistaDBInstallProvider.exe
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
passed=0
failed=0

# setup NAME [Wow6432Node]: VistaDB's setup stand-in into a fresh folder $dir
setup()
{
    dir=$work/$1
    stubs/setup.sh "$dir" $2 > /dev/null
    configs=("$dir"/Windows/Microsoft.Net/Framework{,64}/v2.0.50727/CONFIG/machine.config)
}

# run [OPTION]: the program on $dir, its output kept in $out
run()
{
    out=$(MONO_IOMAP=all WinDir=$dir/Windows MONO_REGISTRY_PATH=$dir/registry mono "$exe" "$@")
}

# each N PATTERN: each machine.config holds N lines matching PATTERN
each()
{
    for config in "${configs[@]}"; do
        [ "$(grep -c -- "$2" "$config")" = "$1" ] || return 1
    done
}

# installed N M: N VistaDB provider factories and M of each ASP.NET entry in each machine.config
installed()
{
    each "$1" 'invariant="VistaDB.NET20" type="VistaDB.Provider.VistaDBProviderFactory, VistaDB.NET20, ' &&
    each "$2" 'name="LocalVistaDBDatabase" providerName="VistaDB.NET20"' &&
    for provider in Membership Role Profile; do
        each "$2" "name=\"AspNetVistaDB${provider}Provider\" type=\"VistaDB.Web.VistaDB${provider}Provider, VistaDB.NET20.Web, " || return 1
    done
}

unchanged()
{
    for config in "${configs[@]}"; do
        cmp -s /etc/mono/2.0/machine.config "$config" || return 1
    done
}

install_adds_each_entry_once()
{
    setup install && run && installed 1 1 && run && installed 1 1
}

uninstall_removes_only_vistadb_entries()
{
    setup uninstall && run && run /u && installed 0 0 &&
    each 1 'invariant="System.Data.SqlClient"' && each 1 'type="System.Web.Security.SqlMembershipProvider'
}

xp64_reads_wow6432node_keys()
{
    setup xp64 Wow6432Node && run &&
    [[ $out == *"Failed to load setup information from registry."* ]] && unchanged &&
    run /xp64 && installed 1 1
}

unknown_option_prints_usage()
{
    setup usage && run /x && [[ $out == *"Valid options are:"* ]] && unchanged
}

install_without_web_assembly_adds_only_factory()
{
    setup noweb && rm "$dir/VistaDB/VistaDB.NET20.Web.dll" && run && installed 1 0
}

uninstall_without_setup_files_changes_nothing()
{
    setup nosetup && run && rm "$dir/VistaDB/VistaDB.NET20.dll" && run /u &&
    [[ $out == *"Could not find VistaDB.NET20.dll required for uninstall."* ]] && installed 1 1 &&
    rm -rf "$dir/registry" && run /u &&
    [[ $out == *"Could not find registry entries required for uninstall."* ]] && installed 1 1
}

for test in install_adds_each_entry_once uninstall_removes_only_vistadb_entries xp64_reads_wow6432node_keys \
    unknown_option_prints_usage install_without_web_assembly_adds_only_factory uninstall_without_setup_files_changes_nothing; do
    if $test; then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        echo "FAILED: $test"
    fi
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
