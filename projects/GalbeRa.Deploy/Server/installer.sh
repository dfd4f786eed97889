#!/usr/bin/env bash
# GalbeRa Deploy : installation ou mise à jour du serveur des logiciels (en root).
#   installer.sh --empreinte <sha256 du jeton> --detenteur '<nom>' [--sans-modsecurity-api]
#   installer.sh --redemarrer
# Compte deploy, dossiers du site, empreinte du jeton (le jeton lui-même ne quitte jamais le poste),
# ce script en /usr/local/sbin avec un sudo limité à lui pour deploy, service systemd (ou, sans systemd,
# processus suivi par un fichier pid), nginx s'il est là ; puis (re)démarrage du service.
set -euo pipefail

INSTALLED=/usr/local/sbin/deploy-package-app-installer
ACCOUNT=deploy
SERVICE=galbera-deploy
SETTINGS=/etc/default/$SERVICE
if [ -d /var/www/install.hub.example ] || [ ! -d /var/www/deploy.galbera.example ]; then
    ROOT=/var/www/install.hub.example
else
    ROOT=/var/www/deploy.galbera.example
fi

fail() { echo "ÉCHEC : $*" >&2; exit 1; }

[ "$(id -u)" -eq 0 ] || fail "à lancer en root."

hash="" holder="" modsecurity_api=on restart_only=no
while [ $# -gt 0 ]; do
    case "$1" in
        --empreinte) hash="${2:-}"; shift 2 ;;
        --detenteur) holder="${2:-}"; shift 2 ;;
        --sans-modsecurity-api) modsecurity_api=off; shift ;;
        --redemarrer) restart_only=yes; shift ;;
        *) fail "option inconnue : $1" ;;
    esac
done

[ -f "$SETTINGS" ] || echo "URLS=http://127.0.0.1:5000" > "$SETTINGS"
# shellcheck disable=SC1090
. "$SETTINGS"

restart() {
    if [ ! -x "$ROOT/app/GalbeRa.Deploy.Server" ]; then
        echo "Code du site absent ($ROOT/app) : « deploy site deployer » le met en place."
        return 0
    fi
    if [ -d /run/systemd/system ]; then
        systemctl restart "$SERVICE"
    else
        # Sans systemd (conteneur) : un processus détaché, suivi par son pid.
        local pidfile=/run/$SERVICE.pid
        if [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null; then
            # The old server must have let go of its port before the new one binds it.
            for _ in $(seq 300); do kill -0 "$(cat "$pidfile")" 2>/dev/null || break; sleep 0.1; done
            kill -9 "$(cat "$pidfile")" 2>/dev/null || true
        fi
        HOME="$(getent passwd "$ACCOUNT" | cut -d: -f6)" setsid setpriv --reuid="$ACCOUNT" --regid="$ACCOUNT" --init-groups \
            "$ROOT/app/GalbeRa.Deploy.Server" --urls "$URLS" >> "/var/log/$SERVICE.log" 2>&1 < /dev/null &
        echo $! > "$pidfile"
    fi
    # Rendre la main une fois le serveur à l'écoute sur $URLS (la première adresse), 30 s au plus.
    local address="${URLS%%;*}"
    address="${address#*://}"
    address="${address%%/*}"
    local host="${address%:*}" port="${address##*:}"
    case "$host" in '*'|+|0.0.0.0|'[::]') host=127.0.0.1 ;; esac
    host="${host#[}"
    host="${host%]}"
    for _ in $(seq 300); do
        if (exec 3<>"/dev/tcp/$host/$port") 2>/dev/null; then
            echo "Service $SERVICE (re)démarré : $URLS"
            return 0
        fi
        # Sans systemd, un processus déjà sorti ne répondra plus.
        [ -d /run/systemd/system ] || kill -0 "$(cat "/run/$SERVICE.pid")" 2>/dev/null || break
        sleep 0.1
    done
    echo "Service $SERVICE relancé, mais sans réponse sur $URLS (voir /var/log/$SERVICE.log ou journalctl -u $SERVICE)."
}

if [ "$restart_only" = yes ]; then
    restart
    exit 0
fi

[[ "$hash" =~ ^[0-9a-f]{64}$ ]] || fail "--empreinte : 64 caractères hexadécimaux attendus."
[[ "$holder" =~ ^[A-Za-z0-9\ ._@-]{1,80}$ ]] || fail "--detenteur : lettres, chiffres, espace, . _ @ - (80 au plus)."

# Compte et dossiers : le code (app) et les données (donnees) appartiennent à deploy.
id "$ACCOUNT" >/dev/null 2>&1 || useradd --create-home --shell /bin/bash "$ACCOUNT"
install -d -o "$ACCOUNT" -g "$ACCOUNT" -m 755 "$ROOT" "$ROOT/app"
install -d -o "$ACCOUNT" -g "$ACCOUNT" -m 750 "$ROOT/donnees"

# Empreinte du jeton : une ligne « <sha256> <détenteur> », remplacée pour le même détenteur.
tokens="$ROOT/donnees/jetons"
touch "$tokens"
{ awk -v h="$holder" -v x="$hash" '$1 != x && substr($0, index($0, " ") + 1) != h' "$tokens"; echo "$hash $holder"; } > "$tokens.new"
chown root:"$ACCOUNT" "$tokens.new"
chmod 640 "$tokens.new"
mv "$tokens.new" "$tokens"
echo "Jeton autorisé : $hash ($holder)"

# Ce script, au chemin fixe, et le sudo limité de deploy à ce seul programme.
self="$(readlink -f "$0")"
[ "$self" = "$INSTALLED" ] || install -o root -g root -m 755 "$self" "$INSTALLED"
sudoers=/etc/sudoers.d/deploy-package-app-installer
echo "$ACCOUNT ALL=(root) NOPASSWD: $INSTALLED" > "$sudoers.new"
chmod 440 "$sudoers.new"
if command -v visudo >/dev/null && ! visudo -cqf "$sudoers.new"; then rm -f "$sudoers.new"; fail "règle sudo refusée."; fi
mv "$sudoers.new" "$sudoers"

if [ -d /run/systemd/system ]; then
    cat > "/etc/systemd/system/$SERVICE.service" <<UNIT
[Unit]
Description=GalbeRa Deploy, site des logiciels
After=network.target

[Service]
User=$ACCOUNT
EnvironmentFile=$SETTINGS
WorkingDirectory=$ROOT/app
ExecStart=$ROOT/app/GalbeRa.Deploy.Server --urls \${URLS}
Restart=on-failure

[Install]
WantedBy=multi-user.target
UNIT
    systemctl daemon-reload
    systemctl enable "$SERVICE" >/dev/null
fi

if command -v nginx >/dev/null && [ -d /etc/nginx/sites-enabled ]; then
    site="$(basename "$ROOT")"
    modsecurity=""
    [ -f /etc/nginx/modsec/main.conf ] && modsecurity="modsecurity on; modsecurity_rules_file /etc/nginx/modsec/main.conf;"
    cat > "/etc/nginx/sites-enabled/$site.conf" <<SITE
server {
    listen 80;
    server_name $site;
    client_max_body_size 1100m;
    $modsecurity
    location / { proxy_pass $URLS; proxy_set_header Host \$host; proxy_set_header X-Forwarded-For \$remote_addr; }
    location /api/ {
        ${modsecurity:+modsecurity $modsecurity_api;}
        proxy_pass $URLS; proxy_set_header Host \$host; proxy_set_header X-Forwarded-For \$remote_addr;
        proxy_request_buffering off; proxy_read_timeout 900s;
    }
}
SITE
    nginx -t && { systemctl reload nginx 2>/dev/null || nginx -s reload; }
fi

restart
echo "Terminé."
