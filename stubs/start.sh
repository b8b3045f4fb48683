#!/usr/bin/env bash
# Starts launcherUpdate against the stand-ins: builds the program and the stand-ins, makes release
# VERSION in stubs/www, serves it with the portal stand-in on 127.0.0.1:PORT, points the built
# program's updateURL and infoURL at it and runs launcherUpdate.exe under Mono, on $DISPLAY when
# one is set, else under xvfb-run.
# Usage: stubs/start.sh [VERSION] [PORT]   (defaults: 1.0 and 8080)
set -e
cd "$(dirname "$0")/.."
version=${1:-1.0}
port=${2:-8080}
for project in src/launcherUpdate.csproj stubs/portal/portal.csproj stubs/launcher/launcher.csproj; do
    dotnet build "$project" -c Release -nologo -v quiet
done

www=$PWD/stubs/www
bash stubs/make-release.sh "$version" "$www"
mono stubs/portal/bin/Release/net48/portal.exe "$port" "$www" &
portal=$!
trap 'kill $portal' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done

app=src/bin/Release/net48
sed -i -e "s#key=\"infoURL\" value=\"[^\"]*\"#key=\"infoURL\" value=\"http://127.0.0.1:$port/unilogin/launcherinfo.php\"#" \
    -e "s#key=\"updateURL\" value=\"[^\"]*\"#key=\"updateURL\" value=\"http://127.0.0.1:$port/launcherUpdate.json\"#" \
    "$app/launcherUpdate.exe.config"

cd "$app"
if [ -n "$DISPLAY" ]; then
    MONO_IOMAP=all mono launcherUpdate.exe
else
    MONO_IOMAP=all xvfb-run -a mono launcherUpdate.exe
fi
