#!/bin/sh
# Stand-in for TeltaNo's release server, which is outside this project: zips the stand-in app beside
# this script as TeltaNo-<rid>.zip for each RID the installer can ask for, and serves the archives
# with python3's http.server on 127.0.0.1:5080, where the installer looks when TELTANO_DOWNLOAD_URL
# is unset.
set -e
cd "$(dirname "$0")"
out=$(mktemp -d)
python3 -m zipfile -c "$out/release.zip" TeltaNo
for os in linux win osx; do
    for arch in x86 x64 arm arm64 wasm s390x loongarch64 armv6 ppc64le riscv64; do
        cp "$out/release.zip" "$out/TeltaNo-$os-$arch.zip"
    done
done
exec python3 -m http.server 5080 --bind 127.0.0.1 --directory "$out"
