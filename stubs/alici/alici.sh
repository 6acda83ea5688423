#!/usr/bin/env bash
# Stand-in for the ElraVik remote receiver ("alıcı"), which cannot be had here.
# It makes a serial pair with socat, puts one end at /dev/ttyUSB<N> (where AliciPortBulucu finds a
# receiver on Linux) and writes one key-press frame per press to the other end, in the frame format
# KumandaService reads:  K;<alıcıNo>;<kumandaNo>;<seriNo>;<tuş>;<pil%>\n
#
#   alici.sh [-n N] [SERI TUS PIL]...
#       Plugs a receiver in at /dev/ttyUSB<N> (default: the first free N), presses the keys given on
#       the command line, then one press per stdin line "SERI TUS PIL". It stays plugged in until it
#       is stopped (Ctrl-C, kill): stopping it unplugs the receiver.
#   alici.sh bas [-n N] SERI TUS PIL [SERI TUS PIL]...
#       Presses keys on the stand-in already running at /dev/ttyUSB<N> (default: the only one).
# It is receiver 1 and numbers remotes in the order it first hears them (1, 2, ...), like a pairing table.
set -euo pipefail

usage() { sed -n '2,15p' "$0" | sed 's/^# \{0,1\}//' >&2; exit 2; }

MOD=tak
if [[ ${1:-} == bas ]]; then MOD=bas; shift; fi
N=""
while getopts "n:h" o; do
  case $o in
    n) N=$OPTARG ;;
    *) usage ;;
  esac
done
shift $((OPTIND - 1))
(( $# % 3 == 0 )) || usage

durum() { echo "/tmp/alici-ttyUSB$1"; }   # prefix of this stand-in's files

# One press: SERI TUS PIL -> frame on the writer end (fd 3).
bas() {
  local seri=$1 tus=$2 pil=$3 tablo="$D.kumandalar" no
  if [[ -z $seri || -z $tus || ! $pil =~ ^[0-9]+$ ]] || (( pil > 100 )) || [[ $seri$tus == *";"* ]]; then
    echo "alici: geçersiz basış: '$seri $tus $pil' (SERI TUS PIL, pil 0-100)" >&2; return 0
  fi
  no=$(awk -v s="$seri" '$1 == s { print $2 }' "$tablo" 2>/dev/null || true)
  if [[ -z $no ]]; then
    no=$(( $(wc -l < "$tablo" 2>/dev/null || echo 0) + 1 ))
    echo "$seri $no" >> "$tablo"
  fi
  printf 'K;1;%s;%s;%s;%s\n' "$no" "$seri" "$tus" "$pil" >&3
  echo "alici: /dev/ttyUSB${D##*ttyUSB} <- K;1;$no;$seri;$tus;$pil" >&2
}

if [[ $MOD == bas ]]; then
  if [[ -z $N ]]; then
    adaylar=(/tmp/alici-ttyUSB*.pid)
    [[ ${#adaylar[@]} -eq 1 && -e ${adaylar[0]} ]] || { echo "alici: -n N verin (çalışan: ${adaylar[*]})" >&2; exit 1; }
    N=${adaylar[0]#/tmp/alici-ttyUSB}; N=${N%.pid}
  fi
  D=$(durum "$N")
  [[ -e $D.pid ]] && kill -0 "$(cat "$D.pid")" 2>/dev/null || { echo "alici: /dev/ttyUSB$N'de çalışan alıcı yok" >&2; exit 1; }
  exec 3>"$D.yaz"
  while (( $# )); do bas "$1" "$2" "$3"; shift 3; done
  exit 0
fi

command -v socat >/dev/null || { echo "alici: socat gerekli (apt-get install socat)" >&2; exit 1; }
if [[ -z $N ]]; then
  N=0
  while [[ -e /dev/ttyUSB$N || -L /dev/ttyUSB$N ]]; do N=$((N + 1)); done
fi
[[ -e /dev/ttyUSB$N || -L /dev/ttyUSB$N ]] && { echo "alici: /dev/ttyUSB$N zaten var" >&2; exit 1; }
D=$(durum "$N")
rm -f "$D".*
: > "$D.kumandalar"

socat pty,raw,echo=0,link="$D.pty" pty,raw,echo=0,link="$D.yaz" 2>"$D.socat.log" &
SOCAT=$!
temizle() {
  # The program's end may be this shell's controlling tty: its hangup must not cut the clean-up short.
  trap '' HUP
  trap - EXIT INT TERM
  rm -f "/dev/ttyUSB$N"
  kill "$SOCAT" 2>/dev/null || true
  wait "$SOCAT" 2>/dev/null || true
  rm -f "$D".*
  echo "alici: /dev/ttyUSB$N çıkarıldı" >&2
}
trap temizle EXIT
trap 'exit 0' INT TERM HUP
for _ in $(seq 50); do [[ -e $D.pty && -e $D.yaz ]] && break; sleep 0.1; done
[[ -e $D.pty && -e $D.yaz ]] || { echo "alici: socat başlamadı: $(cat "$D.socat.log")" >&2; exit 1; }
# Both ends stay open here, so socat keeps running while the program closes and reopens its end.
exec 3>"$D.yaz" 4<"$D.pty"
ln -s "$(readlink -f "$D.pty")" "/dev/ttyUSB$N"
echo $$ > "$D.pid"
echo "alici: takıldı /dev/ttyUSB$N (alıcı 1); basış: 'SERI TUS PIL' satırları, Ctrl-C çıkarır" >&2

while (( $# )); do bas "$1" "$2" "$3"; shift 3; done
while read -r seri tus pil _; do
  [[ -z ${seri:-} ]] && continue
  bas "$seri" "${tus:-}" "${pil:-}"
done
# stdin bitti: alıcı takılı kalır, durdurulana kadar bekler.
while kill -0 "$SOCAT" 2>/dev/null; do sleep 1 & wait $! || true; done
