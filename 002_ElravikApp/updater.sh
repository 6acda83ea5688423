#!/bin/bash
# Elravik güncelleyici (UpdateService başlatır): updater.sh <zip> <program klasörü> <çalıştırılacak dosya> <sürüm>
# Program kapanana kadar bekler, zip'i program klasörünün üzerine açar, programı yeniden başlatır.
ZIP="$1"; DIR="$2"; EXE="$3"; VER="$4"
LOG="$(dirname "$ZIP")/updater.log"
# The program started this script, so the parent pid is the program's.
PROGRAM_PID=$PPID
for _ in $(seq 1 120); do
    kill -0 "$PROGRAM_PID" 2>/dev/null || break
    sleep 0.5
done
echo "$(date '+%F %T') v$VER: $ZIP -> $DIR" >> "$LOG"
if command -v unzip >/dev/null 2>&1; then
    unzip -o -q "$ZIP" -d "$DIR" >> "$LOG" 2>&1
else
    python3 -m zipfile -e "$ZIP" "$DIR" >> "$LOG" 2>&1
fi
rm -f "$ZIP"
nohup "$EXE" >/dev/null 2>&1 &
