#!/usr/bin/env bash
# Builds the program and runs its jobs as a user starts them: the console modes from stubs/, on
# machines described inline here. Ends with "N passed, N failed" and exits 1 on any failure.
set -u
cd "$(dirname "$0")/.."
export PATH="$PATH:$HOME/.dotnet/tools"
dotnet build -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
exe="$PWD/bin/Release/net48/RemoteAccessCheck.exe"
tmp=$(mktemp -d)
trap 'kill $tool 2>/dev/null; rm -rf "$tmp"' EXIT
startup='Microsoft/Windows/Start Menu/Programs/Startup'
passed=0 failed=0 tool=

# run DESCRIPTION MODE: the program started from stubs/ on a described machine.
run() { (cd stubs && MACHINE_DESCRIPTION="$1" mono "$exe" "$2"); }
# expect TEXT LINE: LINE is one of TEXT's lines.
expect() { grep -qxF -- "$2" <<<"$1" || { echo "  expected: $2"; echo "  got: $1"; return 1; }; }
# decoded LINK: the summary that the link's fragment carries, from Base64url.
decoded() { local data=${1#*#solvenix-check=}; data=$(tr -- '-_' '+/' <<<"$data"); while (( ${#data} % 4 )); do data+='='; done; base64 -d <<<"$data"; }

self_test() {
    local out; out=$(mono "$exe" --self-test) || return 1
    [[ $out == PASS:* ]]
}

render_preview() {
    xvfb-run -a mono "$exe" --render-preview "$tmp/preview.png" || return 1
    # The PNG signature, then the IHDR chunk's width and height; the form is 850 x 1050 inside its
    # frame. Mono paints only the form's background, so the content is not checked.
    local header; header=($(od -An -tu1 -N24 "$tmp/preview.png"))
    local width=$(( header[18] * 256 + header[19] )) height=$(( header[22] * 256 + header[23] ))
    [[ ${header[*]:0:8} == "137 80 78 71 13 10 26 10" ]] && (( width >= 850 && width < 900 && height >= 1050 && height < 1100 ))
}

# One match in each of the eight indicator checks, and a running process named after a known tool.
mkdir -p "$tmp/found/AppData/$startup" "$tmp/found/ProgramData/$startup"
touch "$tmp/found/AppData/$startup/Supremo.lnk" "$tmp/found/ProgramData/$startup/desktop.ini"
cat > "$tmp/found/machine.json" <<'EOF'
{
  "Registry": {
    "HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TeamViewer": { "DisplayName": "TeamViewer", "InstallLocation": "C:\\Program Files\\TeamViewer" },
    "HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\7-Zip": { "DisplayName": "7-Zip 24.08", "InstallLocation": "C:\\Program Files\\7-Zip\\" },
    "HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\RustDesk": { "DisplayName": "RustDesk", "InstallLocation": "C:\\Users\\pat\\AppData\\Local\\rustdesk" },
    "HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run": { "UltraViewer": "C:\\UltraViewer\\UltraViewer_Desktop.exe /min", "OneDrive": "C:\\OneDrive.exe" },
    "HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server": { "fDenyTSConnections": 0 }
  },
  "Services": [
    { "Name": "SplashtopRemoteService", "DisplayName": "Splashtop Remote Service", "State": "Stopped", "PathName": "C:\\Splashtop\\SRService.exe" },
    { "Name": "Spooler", "DisplayName": "Print Spooler", "State": "Running", "PathName": "C:\\Windows\\System32\\spoolsv.exe" }
  ],
  "ScheduledTasks": [
    { "TaskName": "Support Updater", "TaskPath": "\\", "Actions": [ { "Execute": "C:\\GoToAssist\\g2ax_updater.exe", "Arguments": "/silent" } ] }
  ],
  "LocalGroupMembers": { "S-1-5-32-555": [ { "Name": "PC\\helper" } ] },
  "DefenderThreats": [],
  "AppData": "AppData",
  "ProgramData": "ProgramData"
}
EOF
cp /bin/sleep "$tmp/anydesk"
"$tmp/anydesk" 120 & tool=$!

found_machine() {
    local out; out=$(run "$tmp/found/machine.json" --verify-checks) || return 1
    expect "$out" "Checks completed: 9/9; status: remote-review; schema valid: yes" &&
    expect "$out" "Named entries: 9; installed-program rows: 2; display schema valid: yes. Names kept local."
}

web_summary() {
    local link summary; link=$(run "$tmp/found/machine.json" --verify-web-result) || return 1
    summary=$(decoded "$link")
    grep -qF '"status":"remote-review","completed":9,"total":9' <<<"$summary" &&
    # Each row is [name, source, state] as indexes into WebResultUrl's lists.
    grep -qF '"programs":[["RustDesk",0,0],["TeamViewer",0,0],["anydesk",1,1],["Remote Desktop Users",6,7],["Splashtop Remote Service",2,3],["Support Updater",4,5],["Supremo",3,4],["UltraViewer",3,4],["Windows Remote Desktop",5,6]],"programCount":9' <<<"$summary" &&
    ! grep -qiE 'Evidence|helper|C:|UltraViewer_Desktop|g2ax|/tmp' <<<"$summary" || { echo "  got: $summary"; return 1; }
}

# A machine with nothing to find, then the same without Defender and with an active threat.
mkdir -p "$tmp/clean/AppData/$startup" "$tmp/clean/ProgramData/$startup"
cat > "$tmp/clean/machine.json" <<'EOF'
{
  "Registry": { "HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server": { "fDenyTSConnections": 1 } },
  "Services": [], "ScheduledTasks": [], "LocalGroupMembers": { "S-1-5-32-555": [] },
  "DefenderThreats": [],
  "AppData": "AppData", "ProgramData": "ProgramData"
}
EOF
grep -v DefenderThreats "$tmp/clean/machine.json" > "$tmp/clean/no-defender.json"
sed 's/"DefenderThreats": \[\]/"DefenderThreats": [{ "ThreatName": "Trojan:Win32\/Test", "SeverityID": 5, "IsActive": true }]/' "$tmp/clean/machine.json" > "$tmp/clean/threat.json"

verdicts() {
    local out
    kill $tool && wait $tool 2>/dev/null
    out=$(run "$tmp/clean/machine.json" --verify-checks) && expect "$out" "Checks completed: 9/9; status: no-indicators; schema valid: yes" &&
    expect "$out" "Named entries: 0; installed-program rows: 0; display schema valid: yes. Names kept local." &&
    out=$(run "$tmp/clean/no-defender.json" --verify-checks) && expect "$out" "Checks completed: 8/9; status: incomplete; schema valid: yes" &&
    out=$(run "$tmp/clean/threat.json" --verify-checks) && expect "$out" "Checks completed: 9/9; status: priority1; schema valid: yes"
}

failed_run() {
    local out status
    out=$(run "$tmp/missing.json" --verify-checks 2>/dev/null); status=$?
    (( status == 1 )) && expect "$out" "Check execution failed; no machine details emitted."
}

for test in self_test render_preview found_machine web_summary verdicts failed_run; do
    if $test; then passed=$((passed + 1)); echo "PASS: $test"; else failed=$((failed + 1)); echo "FAIL: $test"; fi
done
echo "$passed passed, $failed failed"
(( failed == 0 ))
