#!/bin/sh
# Stand-in of the maker's updater (Updater.exe): it writes down the arguments it got
# (the update archive and the application's root) beside itself, in updater-args.txt.
printf '%s\n' "$@" > "$(dirname "$0")/updater-args.txt"
