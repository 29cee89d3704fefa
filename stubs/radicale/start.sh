#!/usr/bin/env bash
# Starts Radicale on 127.0.0.1:5232 with storage in a fresh temporary folder and makes the calendar
# http://127.0.0.1:5232/anna/kalender/ for user anna. Does nothing when a server already answers.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
url=http://127.0.0.1:5232
if curl -s -o /dev/null "$url/.well-known/caldav"; then exit 0; fi
storage=$(mktemp -d /tmp/lanbelix-radicale.XXXXXX)
sed -e "s#STUBDIR#$here#" -e "s#STORAGE#$storage#" "$here/config" > "$storage/config"
nohup radicale --config "$storage/config" > "$storage/log" 2>&1 &
for _ in $(seq 50); do curl -s -o /dev/null "$url/.well-known/caldav" && break; sleep 0.2; done
curl -sf -u anna:anna-geheim -X MKCALENDAR "$url/anna/kalender/" -H 'Content-Type: application/xml' --data \
  '<?xml version="1.0"?><c:mkcalendar xmlns:d="DAV:" xmlns:c="urn:ietf:params:xml:ns:caldav"><d:set><d:prop><d:displayname>Kalender</d:displayname></d:prop></d:set></c:mkcalendar>' > /dev/null
