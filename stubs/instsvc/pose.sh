#!/usr/bin/env bash
# Pose les remplaçants des outils Windows qu'appellent l'installation du PC serveur et le service de licence
# (InstallationServeur.cs, ServiceLicence.cs) :
#  - dans le dossier Firebird de chaque programme donné : instsvc.exe (stubs/instsvc) et security5.fdb, la base
#    des comptes du Firebird livré, ici celle du serveur Firebird 4 de stubs/firebird (security4.fdb) ;
#  - dans /usr/local/bin : sc (stubs/sc) et netsh (stubs/netsh).
# Usage : bash stubs/instsvc/pose.sh [dossier_du_programme ...]   (après stubs/firebird/firebird.sh)
set -euo pipefail
STUBS=$(cd "$(dirname "$0")/.." && pwd)
COMPTES=/var/lib/firebird/4.0/system/security4.fdb

chmod +x "$STUBS/instsvc/instsvc.exe" "$STUBS/sc/sc" "$STUBS/netsh/netsh"
ln -sfn "$STUBS/sc/sc" /usr/local/bin/sc
ln -sfn "$STUBS/netsh/netsh" /usr/local/bin/netsh
for dossier in "$@"; do
  mkdir -p "$dossier/Firebird"
  ln -sfn "$STUBS/instsvc/instsvc.exe" "$dossier/Firebird/instsvc.exe"
  ln -sfn "$COMPTES" "$dossier/Firebird/security5.fdb"
done
