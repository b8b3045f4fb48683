#!/usr/bin/env bash
# Stand-in release of the game launcher, for the portal stand-in to serve.
# Usage: make-release.sh VERSION FOLDER [LAUNCHER_EXE]
# Writes FOLDER/launcherUpdate.json (version, file), the launcher JSON it names and, under
# FOLDER/files/VERSION, the files that JSON lists: the stand-in launcher as GarnoRo.exe, small
# files in folders and a 25 MB file made on the spot, so that the big-file split and join runs.
set -e
version=$1
folder=$2
exe=${3:-$(dirname "$0")/launcher/bin/Release/net48/GarnoRo.exe}
files=$folder/files/$version

mkdir -p "$files/data" "$files/x86" "$files/x64"
cp "$exe" "$files/GarnoRo.exe"
head -c 25000000 /dev/urandom > "$files/data/big.pak"
echo "launcher release $version" > "$files/readme.txt"
echo "settings of release $version" > "$files/data/settings.txt"
echo "32-bit library of release $version" > "$files/x86/native.dll"
echo "64-bit library of release $version" > "$files/x64/native.dll"

# entry FROM TO: a release file with its true size
entry() { printf '{ "from": "/%s", "to": "%s", "size": %s }' "$1" "$2" "$(stat -c %s "$files/$1")"; }

cat > "$folder/launcher-$version.json" <<EOF
{
  "json_version": "1.0",
  "game_id": 0,
  "game": "GarnoRo",
  "release": "$version",
  "release_path": "files/$version",
  "release_exe": "GarnoRo.exe",
  "big_file_part_size": 11534336,
  "release_files": [
    $(entry GarnoRo.exe /GarnoRo.exe),
    $(entry data/big.pak /data/big.pak),
    $(entry readme.txt /readme.txt),
    $(entry data/settings.txt /data/settings.txt)
  ],
  "release_uncommon": {
    "b32": { "files": [ $(entry x86/native.dll /lib/native.dll) ] },
    "b64": { "files": [ $(entry x64/native.dll /lib/native.dll) ] }
  }
}
EOF
printf '{ "version": "%s", "file": "launcher-%s.json" }\n' "$version" "$version" > "$folder/launcherUpdate.json"
