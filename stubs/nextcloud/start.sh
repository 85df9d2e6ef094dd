#!/usr/bin/env bash
# Stand-in for a Nextcloud server: serves a local folder over WebDAV with rclone, on 127.0.0.1,
# under /remote.php/dav/files/<user>, the path that NextcloudBackup uses.
# Usage: start.sh <port> <user> <password> <folder>   (Nextcloud URL: http://127.0.0.1:<port>)
set -euo pipefail
port=$1 user=$2 password=$3 folder=$4
mkdir -p "$folder"
exec rclone serve webdav "$folder" --addr "127.0.0.1:$port" --user "$user" --pass "$password" \
    --baseurl "/remote.php/dav/files/$user"
