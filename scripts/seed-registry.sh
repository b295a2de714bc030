#!/bin/bash
# Seeds the registry keys the programs read. Mono keeps HKLM in files (as root /etc/mono/registry,
# else ~/.mono/registry, or where MONO_REGISTRY_PATH points); the keys are made through Mono itself.
set -euo pipefail
key() { csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"$1\").Close();" >/dev/null; }
# AuNotify keeps its reminder flags in <suite root>\licsvc (the example's suite root)
key 'SOFTWARE\SelraNix\MailSecurity\licsvc'
