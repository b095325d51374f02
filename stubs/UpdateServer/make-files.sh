#!/usr/bin/env bash
# Stand-in for the vendor's release uploads: fills the update server's folder (development files only).
# Firmware zips from random bytes, packed by stubs/FirmwarePacker; a copy of src/Resources/products.xml;
# version.xml with the Mac manager's entry (version MANAGER_VERSION, default 9.0.0); a manager package.
set -euo pipefail

ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
OUT="$ROOT/stubs/UpdateServer/files"
PRODUCTS="$ROOT/src/Resources/products.xml"
SETTINGS="$ROOT/src/Resources/ApplicationSettings.xml"
PACKER_PROJECT="$ROOT/stubs/FirmwarePacker/FirmwarePacker.csproj"
SERVER="http://127.0.0.1:8080/"

dotnet build "$PACKER_PROJECT" -nologo -v q >/dev/null
PACKER="$(dotnet msbuild "$PACKER_PROJECT" -nologo -getProperty:TargetPath)"
packer() { dotnet "$PACKER" "$@" < /dev/null; }

WORK="$(mktemp -d)"
trap 'rm -rf "$WORK"' EXIT
mkdir -p "$OUT"

# The path of a server url as a file name under $OUT (%xx decoded).
url_path() { local p="${1#"$SERVER"}"; printf '%b' "${p//%/\\x}"; }

# One firmware zip. Its name tells the devices (FD_, FD3_, FORCE_, liberty_) and the version (_M_m, else 1.0);
# each device gets its firmware and its bootloader updater (same version), plus release_notes.txt.
make_zip() {
    local path="$1" name dir version entry type file header
    name="$(basename "$path")"
    case "$name" in
        FD3_*) set -- FREEDOM3:FD3:1 ;;
        FD_*) set -- FREEDOM:FD:1 ;;
        FORCE_*) set -- FORCE:FORCE:1 ;;
        liberty_*) set -- CCR_CU:CU:2 CCR_CU15:CU15:2 CCR_HS3:HS3:2 CCR_HS3T:HS3T:2 ;;
        *) echo "skipped $name: not an FD_, FD3_, FORCE_ or liberty_ zip" >&2; return ;;
    esac
    version="$(echo "$name" | sed -n 's/^[A-Za-z0-9]*_\([0-9]\{1,3\}\)_\([0-9]\{1,3\}\)[._].*$/\1.\2/p')"
    version="${version:-1.0}"
    dir="$WORK/${name%.zip}"
    mkdir -p "$dir" "$(dirname "$OUT/$path")"
    local files=()
    for entry in "$@"; do
        IFS=: read -r type file header <<< "$entry"
        # updater first: ZipTools takes the last entry starting with FD3 as the FD3 firmware
        head -c $((8192 + RANDOM % 8192)) /dev/urandom > "$dir/boot.bin"
        packer pack --type "$type" --version "$version" --build 1 --bootupdater --in "$dir/boot.bin" --out "$dir/${file}_bootupd.bin.enc"
        head -c $((16384 + RANDOM % 16384)) /dev/urandom > "$dir/fw.bin"
        packer pack --type "$type" --version "$version" --build 1 --header "$header" --in "$dir/fw.bin" --out "$dir/$file.bin.enc"
        files+=("$dir/${file}_bootupd.bin.enc" "$dir/$file.bin.enc")
    done
    printf 'Release notes of %s\nVersion %s: development build from random bytes.\n' "$name" "$version" > "$dir/release_notes.txt"
    rm -f "$OUT/$path"
    packer zip --out "$OUT/$path" "${files[@]}" "$dir/release_notes.txt"
    echo "$path: ${files[*]##*/} release_notes.txt ($version)"
}

if [ -f "$PRODUCTS" ]; then
    cp "$PRODUCTS" "$OUT/products.xml"
    ZIPS="$(grep -o "${SERVER//./\\.}[^<\"]*\.zip" "$PRODUCTS" | sort -u | while read -r url; do url_path "$url"; echo; done)"
else
    echo "no $PRODUCTS: made the zips without it" >&2
    ZIPS="$(printf '%s\n' FD_1_2.zip FD3_1_2.zip liberty_2_0.zip)"
fi
while read -r zip; do
    [ -n "$zip" ] && make_zip "$zip"
done <<< "$ZIPS"

PACKAGE="AlvotraFirmwareManager.pkg"
if [ -f "$SETTINGS" ]; then
    URL="$(sed -n 's|.*<fwManagerUrl>\(.*\)</fwManagerUrl>.*|\1|p' "$SETTINGS")"
    [ -n "$URL" ] && PACKAGE="$(url_path "$URL")"
fi
mkdir -p "$(dirname "$OUT/$PACKAGE")"
head -c 200000 /dev/urandom > "$OUT/$PACKAGE"
echo "$PACKAGE: manager package"

cat > "$OUT/version.xml" <<EOF
<?xml version="1.0" encoding="utf-8"?>
<alvotra>
  <application name="AlvotraFirmwareManagerMac" description="Alvotra Firmware Manager for Mac" version="${MANAGER_VERSION:-9.0.0}" released="$(date '+%Y-%m-%d %H:%M:%S')" />
</alvotra>
EOF
echo "version.xml: AlvotraFirmwareManagerMac ${MANAGER_VERSION:-9.0.0}"
