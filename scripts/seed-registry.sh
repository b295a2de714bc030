#!/bin/bash
# Seeds the registry keys the programs read. Mono keeps HKLM in files (as root /etc/mono/registry,
# else ~/.mono/registry, or where MONO_REGISTRY_PATH points); the keys are made through Mono itself.
set -euo pipefail
key() { csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"$1\").Close();" >/dev/null; }
# AuNotify keeps its reminder flags in <suite root>\licsvc (the example's suite root)
key 'SOFTWARE\SelraNix\MailSecurity\licsvc'
# RAPlugin (004): source 1 of the product's key (examples/Product/registrykey.ini) looks users up through
# the file directory stand-in (stubs/UserLookups), its CLSID registered the way regasm registers a class
val() { csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"$1\").SetValue(\"$2\", @\"$3\");" >/dev/null; }
val 'SOFTWARE\SelraNix\MailSecurity\sources\1' ul '{3c7d1f0e-8a52-4b0e-9d61-5a2f4e9b7c13}'
val 'SOFTWARE\SelraNix\MailSecurity\sources\1' connectionstring "$(cd "$(dirname "$0")/.." && pwd)/examples/Product/users.xml"
val 'SOFTWARE\Classes\CLSID\{3c7d1f0e-8a52-4b0e-9d61-5a2f4e9b7c13}\InprocServer32' Class 'LANDETRO.UserLookups.FileDirectory'
val 'SOFTWARE\Classes\CLSID\{3c7d1f0e-8a52-4b0e-9d61-5a2f4e9b7c13}\InprocServer32' Assembly 'BackEnd'
