#!/usr/bin/env bash
# Runs the built starter as a user would, one block a case; needs a display (xvfb-run -a).
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
pass=0 fail=0 nl=$'\n'
check() { if eval "$2"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; fi; }

# A case folder $d: the EXE and the stand-in page in app/, TMPDIR in tmp/, and an xdg-open that only logs to $d/opened.
setup() {
    d=$(mktemp -d); mkdir "$d/app" "$d/tmp" "$d/bin"
    cp "$root/bin/3D-Viewer-Starter.exe" "$root/stubs/3D-Viewer-offline.html" "$d/app/"
    printf '#!/bin/sh\necho "$1" >> "%s/opened"\n' "$d" > "$d/bin/xdg-open"; chmod +x "$d/bin/xdg-open"
}
# Starts the EXE; with KEYS set, waits for its dialog and presses them. Sets rc, and dialog=1 when a dialog came.
start() {
    TMPDIR="$d/tmp" PATH="$d/bin:$PATH" timeout 60 mono "$d/app/3D-Viewer-Starter.exe" "$@" & local pid=$! id=
    dialog=0
    if [ -n "${KEYS:-}" ]; then
        id=$(timeout 30 xdotool search --sync --name "3D Viewer" | head -n 1)
        [ -n "$id" ] && dialog=1 && xdotool key --window "$id" $KEYS 2>/dev/null
    fi
    wait $pid; rc=$?
}
opened() { cat "$d/opened" 2>/dev/null; }

# 1. No file: the page beside the EXE is opened, the offline one before 3D-Viewer.html.
setup; cp "$d/app/3D-Viewer-offline.html" "$d/app/3D-Viewer.html"; start
check "no file: offline page opened" '[ $rc = 0 ] && [ "$(opened)" = "$d/app/3D-Viewer-offline.html" ]'
rm "$d/app/3D-Viewer-offline.html" "$d/opened"; start
check "no file: 3D-Viewer.html opened without offline page" '[ $rc = 0 ] && [ "$(opened)" = "$d/app/3D-Viewer.html" ]'

# 2. A file: a copy of the page loads an autoload script with the file's name and exact bytes.
setup; model="$d/Anlage \"Ä\" 1.step"; head -c 3500000 /dev/urandom > "$model"; start "$model"
page=$(opened); html=$(cat "$page" 2>/dev/null); js=$(grep -o 'autoload-[^"]*\.js' <<< "$html")
check "file: viewer copy in the temp folder opened" '[ $rc = 0 ] && [[ $page == "$d/tmp/"*/viewer-*.html ]]'
check "file: autoload script right before </head>" '[[ $html == *"<script src=\"$js\"></script>$nl</head>"* ]]'
check "file: autoload holds name and bytes" 'node -e "
    global.window = global; eval(require(\"fs\").readFileSync(process.argv[1], \"utf8\"));
    const a = window.__AUTOLOAD, bytes = Buffer.from(atob(a.data), \"latin1\");
    process.exit(a.name === require(\"path\").basename(process.argv[2]) && bytes.equals(require(\"fs\").readFileSync(process.argv[2])) ? 0 : 1);
" "$(dirname "$page")/$js" "$model" 2>/dev/null'

# 3. An occt folder beside the EXE: its URL is set before the autoload script.
setup; mkdir "$d/app/occt"; echo x > "$d/model.step"; start "$d/model.step"; page=$(opened)
check "occt: __OCCT_BASE before autoload" '[[ $(cat "$page") == *"<script>window.__OCCT_BASE=\"file://$d/app/occt/\";</script>$nl<script src=\"autoload-"* ]]'

# 4. Clean-up: files in the starter's temp folder older than a day go, newer ones stay.
folder=$(dirname "$page"); touch -d "2 days ago" "$folder/old.js"; touch "$folder/new.js"; start "$d/model.step"
check "clean-up: old file deleted, new one kept" '[ ! -e "$folder/old.js" ] && [ -e "$folder/new.js" ]'

# 5.-7. Errors: a dialog, exit 1, nothing opened.
setup; KEYS=Return start "$d/missing.step"
check "missing file: dialog, exit 1" '[ $dialog = 1 ] && [ $rc = 1 ] && [ -z "$(opened)" ]'
setup; rm "$d/app/3D-Viewer-offline.html"; KEYS=Return start
check "no viewer page: dialog, exit 1" '[ $dialog = 1 ] && [ $rc = 1 ] && [ -z "$(opened)" ]'
setup; echo "<html><body></body></html>" > "$d/app/3D-Viewer-offline.html"; echo x > "$d/model.step"; KEYS=Return start "$d/model.step"
check "page without </head>: dialog, exit 1" '[ $dialog = 1 ] && [ $rc = 1 ] && [ -z "$(opened)" ]'

# 8. A file over 300 MB, answered No: exit 0, nothing opened or written.
setup; truncate -s 301M "$d/big.step"; KEYS="Tab Return" start "$d/big.step"
check "big file, No: exit 0, nothing done" '[ $dialog = 1 ] && [ $rc = 0 ] && [ -z "$(opened)" ] && [ -z "$(ls -A "$d/tmp")" ]'

echo "$pass passed, $fail failed"
[ $fail = 0 ]
