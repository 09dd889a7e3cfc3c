#!/bin/sh
# Runs the program under Mono from the bundle's MonoBundle folder.
exec mono "$(dirname "$0")/../MonoBundle/BelvoVik TAC Client.exe" "$@"
