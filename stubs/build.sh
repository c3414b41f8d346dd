#!/bin/sh
# Builds the stand-ins beside a build output folder: libuser32.so and the render manager in it,
# the main app in its parent. Usage: stubs/build.sh FOLDER
set -e
stubs=$(dirname "$0")
gcc -shared -fPIC -o "$1/libuser32.so" "$stubs/user32.c"
gcc -o "$1/Rendering Window Manager.exe" "$stubs/host.c"
cp "$1/Rendering Window Manager.exe" "$1/../Wallpaper Animator.exe"
