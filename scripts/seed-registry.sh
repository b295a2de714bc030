#!/bin/bash
# Seeds HKEY_LOCAL_MACHINE with the keys and values the programs read. Mono keeps HKLM in files:
# <store>/LocalMachine/<key path, lower case>/values.xml, with <store> = $MONO_REGISTRY_PATH or
# /etc/mono/registry (run as root). Usage: scripts/seed-registry.sh [product folder]
# The product folder (default: this checkout) is where WwwConf/, Data/ and MailSecurity/ are.
set -euo pipefail
REPO="$(cd "$(dirname "$0")/.." && pwd)"
PRODUCT="$(cd "${1:-$REPO}" && pwd)"
STORE="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine"

# key <HKLM subkey with backslashes> then pairs of: name type(string|int) value
key() {
	local dir="$STORE/$(echo "$1" | tr '\\' '/' | tr 'A-Z' 'a-z' | sed 's#/*$##')"
	shift
	mkdir -p "$dir"
	[ -f "$dir/values.xml" ] || echo "<values></values>" > "$dir/values.xml"
	while [ $# -ge 3 ]; do
		python3 - "$dir/values.xml" "$1" "$2" "$3" <<'PY'
import sys, xml.etree.ElementTree as ET
f, name, typ, val = sys.argv[1:]
t = ET.parse(f); r = t.getroot()
for v in r.findall('value'):
	if v.get('name') == name: r.remove(v)
e = ET.SubElement(r, 'value', {'name': name, 'type': typ}); e.text = val
t.write(f)
PY
		shift 3
	done
}

# --- 018 SwitchBoard (MSecUIMode/App.config names the two product keys) ---
MSKEY='SOFTWARE\LANDETRO\MailSecurity'
SNKEY='SOFTWARE\LANDETRO\SelraNix'
key "$MSKEY" Path string "$PRODUCT/MailSecurity/" VirtualDir string MailSecurity RssVirtualDir string MailSecurityRss \
	WebAddress string "http://localhost:80/MailSecurity" RssWebAddress string "http://localhost:80/MailSecurityRss" WebSiteNum int 1
key "$MSKEY\Config"
key "$SNKEY" Path string "$PRODUCT/"
key "$SNKEY\Config"
key "$SNKEY\WwwConf\Config"
key 'SYSTEM\CurrentControlSet\Services\W3SVC\Parameters' MajorVersion int 7
# --- 002 AuNotify keeps its licence reminder flags in <suite root>\licsvc (the example service's suite root) ---
key "$MSKEY\licsvc"
# the product files SwitchBoard edits (plainest forms in MSecUIMode/product), made only where missing;
# beside an existing WwwConf/web.config only its local-mode copy web.config.cassini is made
mkdir -p "$PRODUCT/WwwConf" "$PRODUCT/Data" "$PRODUCT/MailSecurity/WwwRss" "$PRODUCT/MiddleLayer"
if [ ! -f "$PRODUCT/WwwConf/web.config" ] && [ "$PRODUCT" = "$REPO" ]; then
	echo "WwwConf/web.config (the web console) is missing here: no web.config copies made"
elif [ ! -f "$PRODUCT/WwwConf/web.config" ]; then
	cp "$REPO/MSecUIMode/product/WwwConf/web.config" "$REPO/MSecUIMode/product/WwwConf/web.config.cassini" "$PRODUCT/WwwConf/"
elif [ ! -f "$PRODUCT/WwwConf/web.config.cassini" ] && [ ! -f "$PRODUCT/WwwConf/web.config.iis" ]; then
	cp "$PRODUCT/WwwConf/web.config" "$PRODUCT/WwwConf/web.config.cassini"
fi
for f in Data/asettings.xml MailSecurity/WwwRss/web.config; do
	[ -f "$PRODUCT/$f" ] || cp "$REPO/MSecUIMode/product/$f" "$PRODUCT/$f"
done
# the tracing rows: the installed programs' own .config files
[ -e "$PRODUCT/MailSecurity/SwitchBoard.exe.config" ] || ln -s "$REPO/MSecUIMode/bin/Debug/net48/SwitchBoard.exe.config" "$PRODUCT/MailSecurity/SwitchBoard.exe.config"
[ -e "$PRODUCT/MiddleLayer/SelraNix.ML.SVC.Attendant.exe.config" ] || ln -s "$REPO/Attendant/bin/Debug/net48/SelraNix.ML.SVC.Attendant.exe.config" "$PRODUCT/MiddleLayer/SelraNix.ML.SVC.Attendant.exe.config"
# RAPlugin (004): source 1 of the product's key (examples/Product/registrykey.ini) looks users up through
# the file directory stand-in (stubs/UserLookups), its CLSID registered the way regasm registers a class
key 'SOFTWARE\SelraNix\MailSecurity\sources\1' ul string '{3c7d1f0e-8a52-4b0e-9d61-5a2f4e9b7c13}' connectionstring string "$REPO/examples/Product/users.xml"
key 'SOFTWARE\Classes\CLSID\{3c7d1f0e-8a52-4b0e-9d61-5a2f4e9b7c13}\InprocServer32' Class string LANDETRO.UserLookups.FileDirectory Assembly string BackEnd
echo "seeded $STORE for product folder $PRODUCT"
