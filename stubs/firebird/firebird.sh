#!/usr/bin/env bash
# Remplaçant du Firebird livré avec le produit :
#  - le dossier « Firebird » posé à côté du programme (Firebird embarqué : fbclient.dll, avec les modules
#    de cryptage TelralorCrypt et porte-clé TelralorCle) ;
#  - le service serveur Firebird « FirebirdServerGARRANO » que pose
#    002_Commun/src/Commun/InstallationServeur.cs.
# Ici : Firebird 4 de Debian 13 (paquet firebird4.0-server), son module d'exemple fbSampleDbCrypt enregistré
# sous le nom TelralorCrypt, le porte-clé TelralorCle de TelralorCle.cpp (construit ici avec les en-têtes du
# paquet firebird-dev ; l'exemple fbSampleKeyHolder plantait au hasard des restaurations), le serveur sur 127.0.0.1:3110
# (lancé par root), et, dans chaque dossier de programme donné, Firebird/fbclient.dll : un lien vers la
# libfbclient.so.2 du système, qui charge le moteur Engine13 en mode embarqué.
# Le mot de passe SYSDBA du serveur est celui que Debian écrit dans /etc/firebird/4.0/SYSDBA.password.
#
# Usage : bash stubs/firebird/firebird.sh [dossier_du_programme ...]
#   ex. : bash stubs/firebird/firebird.sh 002_Commun/bin/Debug/net48 tests/bin/Debug/net48
# Relancé, il ne refait rien de ce qui est déjà fait.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

VERSION=4.0
PAQUET=firebird$VERSION-server
CONF=/etc/firebird/$VERSION
PORT=3110
ADRESSE=127.0.0.1
# Sources, listes et cache d'apt propres à cette seule installation : trixie n'entre jamais dans les
# sources de la machine (sinon chaque « apt-get install » suivant prendrait les versions de trixie).
ETAT=/var/lib/stubs-firebird/apt

# 1. Les paquets firebird4.0-server et firebird-dev (en-têtes, pour TelralorCle.cpp) de Debian 13 (trixie)
if [ "$(dpkg-query -W -f='${Status}\n' $PAQUET firebird-dev 2>/dev/null | grep -c '^install ok installed$')" != 2 ]; then
  mkdir -p "$ETAT/lists/partial" "$ETAT/cache/archives/partial"
  # Les sources de la machine (bookworm), plus trixie sur le même miroir que bookworm
  awk 'BEGIN { RS = "" }
       {
         uris = ""; suites = ""; comp = ""; cle = ""
         n = split($0, l, "\n")
         for (i = 1; i <= n; i++) {
           if (l[i] ~ /^#/) continue
           if (l[i] ~ /^URIs:/)       { sub(/^URIs:[ \t]*/, "", l[i]); uris = l[i] }
           if (l[i] ~ /^Suites:/)     { sub(/^Suites:[ \t]*/, "", l[i]); suites = l[i] }
           if (l[i] ~ /^Components:/) { sub(/^Components:[ \t]*/, "", l[i]); comp = l[i] }
           if (l[i] ~ /^Signed-By:/)  { sub(/^Signed-By:[ \t]*/, "", l[i]); cle = l[i] }
         }
         opt = (cle != "") ? "[signed-by=" cle "] " : ""
         nu = split(uris, u, /[ \t]+/); ns = split(suites, s, /[ \t]+/)
         for (a = 1; a <= nu; a++) for (b = 1; b <= ns; b++) {
           print "deb " opt u[a] " " s[b] " " comp
           if (s[b] == "bookworm") print "deb " opt u[a] " trixie " comp
         }
       }' /etc/apt/sources.list.d/debian.sources > "$ETAT/sources.list"
  grep -q " trixie " "$ETAT/sources.list" || { echo "firebird.sh : miroir de bookworm introuvable dans debian.sources" >&2; exit 1; }
  APT=(apt-get -o Dir::Etc::sourcelist="$ETAT/sources.list" -o Dir::Etc::sourceparts=-
       -o Dir::State::Lists="$ETAT/lists" -o Dir::Cache="$ETAT/cache" -o DPkg::Lock::Timeout=600)
  "${APT[@]}" update -qq
  "${APT[@]}" -t trixie install -y -qq $PAQUET firebird-dev >/dev/null
  "${APT[@]}" clean
  # Le paquet fait monter libc6 et quelques bibliothèques : les outils du projet doivent toujours tourner
  for outil in mono dotnet git python3; do
    "$outil" --version >/dev/null || { echo "firebird.sh : $outil ne démarre plus" >&2; exit 1; }
  done
fi

FBCLIENT=$(dpkg -L libfbclient2 | grep -m1 '^/usr/lib/[^/]*/libfbclient\.so\.2$')
MODULES=$(dirname "$(dpkg -L firebird$VERSION-server-core | grep -m1 '/libfbSampleDbCrypt\.so$')")
FBGUARD=$(dpkg -L $PAQUET | grep -m1 '/bin/fbguard$')
for f in "$FBCLIENT" "$MODULES/libfbSampleDbCrypt.so" "$FBGUARD"; do
  [ -e "$f" ] || { echo "firebird.sh : $f absent" >&2; exit 1; }
done

CHANGE=0
# 2. Le porte-clé TelralorCle (module jamais déchargé : gbak garde son rappel)
SOURCE=$(dirname "$0")/TelralorCle.cpp
if [ ! -e "$MODULES/libTelralorCle.so" ] || [ "$SOURCE" -nt "$MODULES/libTelralorCle.so" ]; then
  g++ -shared -fPIC -O2 -Wl,-z,nodelete -o "$MODULES/libTelralorCle.so" "$SOURCE"
  CHANGE=1
fi
#    Les modules TelralorCrypt et TelralorCle (les noms sont comparés à la casse près, et le SQL met en
#    majuscules un nom sans guillemets : chacun est enregistré sous les deux formes)
if ! grep -q "^Plugin = TELRALORCRYPT " "$CONF/plugins.conf"; then
  {
    echo
    echo "# Remplaçants des modules du produit (stubs/firebird/firebird.sh)"
    for nom in TELRALORCRYPT TelralorCrypt; do
      printf 'Plugin = %s {\n\tModule = $(dir_plugins)/fbSampleDbCrypt\n\tRegisterName = fbSampleDbCrypt\n\tConfig = TelralorCryptConfig\n}\n' $nom
    done
    printf 'Config = TelralorCryptConfig {\n\tAuto = true\n}\n'
    for nom in TELRALORCLE TelralorCle; do
      printf 'Plugin = %s {\n\tModule = $(dir_plugins)/TelralorCle\n\tRegisterName = TelralorCle\n}\n' $nom
    done
  } >> "$CONF/plugins.conf"
  CHANGE=1
fi
# (enregistrement d'avant : le porte-clé de l'exemple)
if grep -q "RegisterName = fbSampleKeyHolder" "$CONF/plugins.conf"; then
  sed -i -e 's/fbSampleKeyHolder/TelralorCle/' "$CONF/plugins.conf"
  CHANGE=1
fi

# 3. Le port du produit, sur cette machine seulement.
#    Firebird garde la première valeur lue d'un paramètre : chacun n'est écrit qu'une fois, dans le fichier
#    où Debian le met (le port dans service-port.conf, inclus par firebird.conf).
regle() {
  if ! grep -qx "$1 = $2" "$CONF/$3"; then
    sed -i "/^[[:space:]]*$1[[:space:]]*=/d" "$CONF/firebird.conf" "$CONF/service-port.conf"
    echo "$1 = $2" >> "$CONF/$3"
    CHANGE=1
  fi
}
regle RemoteServicePort $PORT service-port.conf
regle RemoteBindAddress $ADRESSE firebird.conf
# SuperClassic : le Firebird embarqué de /initsysdba peut changer SYSDBA pendant que le serveur tourne
regle ServerMode SuperClassic firebird.conf

# 4. Le serveur, lancé par root (à la place du service FirebirdServerGARRANO)
repond() { (exec 3<>/dev/tcp/$ADRESSE/$PORT) 2>/dev/null; }
PID=/run/firebird$VERSION/fbguard.pid   # fbguard y écrit le numéro du serveur et l'efface en s'arrêtant
if [ "$CHANGE" = 1 ] && [ -s "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; then
  # configuration changée : le serveur lancé par ce script repart avec elle
  kill "$(cat "$PID")"
  for _ in $(seq 100); do [ -e "$PID" ] || repond || break; sleep 0.2; done
fi
if ! repond; then
  mkdir -p /run/firebird$VERSION
  "$FBGUARD" -pidfile "$PID" -daemon -forever
  for _ in $(seq 150); do repond && break; sleep 0.2; done
  repond || { echo "firebird.sh : le serveur Firebird ne répond pas sur $ADRESSE:$PORT" >&2; exit 1; }
fi

# 5. Le dossier Firebird embarqué à côté de chaque programme donné
for dossier in "$@"; do
  mkdir -p "$dossier/Firebird"
  [ "$(readlink "$dossier/Firebird/fbclient.dll" 2>/dev/null)" = "$FBCLIENT" ] || ln -sfn "$FBCLIENT" "$dossier/Firebird/fbclient.dll"
done
