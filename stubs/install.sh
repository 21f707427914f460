#!/bin/bash
# Stand-in for the program's Windows installer. It lays out an application folder from the build
# output, creates the data, temp, log and fax folders, and writes the settings that AppContext
# reads into Mono's registry under DEST/registry (start the program with
# MONO_REGISTRY_PATH=DEST/registry).
#
# Usage: install.sh DEST [--password P] [--outlook] [--faxto]
#   --password P  the fax account's password (default: the one the fax service stand-in is given)
#   --outlook     puts the MapiUtils.exe stand-in into the application folder (Outlook contacts)
#   --faxto       registers the faxto handler stand-in (DEST/shell/explorer.exe)
# The fax service stand-in is expected on 127.0.0.1:$FAX_PORT, the report mail stand-in on
# localhost:$SMTP_PORT (see README.md).
set -euo pipefail

here=$(cd "$(dirname "$0")" && pwd)
dest=$(mkdir -p "$1" && cd "$1" && pwd)
shift
password=secret
outlook=0
faxto=0
while [ $# -gt 0 ]; do
    case "$1" in
        --password) password=$2; shift ;;
        --outlook) outlook=1 ;;
        --faxto) faxto=1 ;;
        *) echo "install.sh: unknown option $1" >&2; exit 2 ;;
    esac
    shift
done

FAX_PORT=${FAX_PORT:-8090}
SMTP_PORT=${SMTP_PORT:-2525}

# Writes the values of one registry key: setvalues KEYFOLDER NAME VALUE [NAME VALUE ...]
setvalues() {
    local dir="$dest/registry/$1"
    shift
    mkdir -p "$dir"
    {
        echo "<values>"
        while [ $# -gt 1 ]; do
            local value=${2//&/\&amp;}
            value=${value//</\&lt;}
            value=${value//\"/\&quot;}
            echo "<value name=\"$1\" type=\"string\">$value</value>"
            shift 2
        done
        echo "</values>"
    } > "$dir/values.xml"
}

dotnet build "$here/../src" -c Release -nologo -v q
rm -rf "$dest/app" "$dest/registry"
mkdir -p "$dest/app/gs" "$dest/data" "$dest/tmp" "$dest/log" "$dest/fax"
cp "$here/../src/bin/Release/net48/"* "$dest/app/"
cp /usr/share/fonts/truetype/font-awesome/fontawesome-webfont.ttf "$dest/app/"
cp "$here/gswin32c.exe" "$dest/app/gs/"
if [ $outlook = 1 ]; then
    cp "$here/MapiUtils.exe" "$dest/app/"
fi

setvalues LocalMachine/software/dorvilor \
    ApiUrl "http://127.0.0.1:$FAX_PORT/" User demo Password "$password"
setvalues LocalMachine/software/dorvilor/print2fax \
    InstallDir "$dest/app" DataDir "$dest/data" TmpDir "$dest/tmp" LogDir "$dest/log" FaxDir "$dest/fax" \
    ReportSmtpServer localhost ReportSmtpPort "$SMTP_PORT" ReportUser reports ReportPassword reportsecret \
    ReportFrom print2fax@localhost ReportTo support@localhost

if [ $faxto = 1 ]; then
    mkdir -p "$dest/shell"
    cp "$here/explorer.exe" "$dest/shell/"
    setvalues ClassesRoot/teleconsole.faxto/shell/open/command "" "\"$dest/shell/explorer.exe\" %1"
fi
echo "installed into $dest"
