#!/usr/bin/env bash
# Host example, web part: lays out a web root like SharePoint's hive (_layouts/15/QuaviVan,
# _controltemplates/15/QuaviVan, _wpresources, bin, web.config) and serves it with Debian's
# fastcgi-mono-server4 behind nginx on 127.0.0.1, on the farm file named by SPFARM.
# Usage: SPFARM=/path/to/farm serve.sh [PORT [WEBROOT]]      (stops with Ctrl+C or SIGTERM)
set -euo pipefail
: "${SPFARM:?set SPFARM to the farm file}"
here=$(cd "$(dirname "$0")" && pwd)
src="$here/../../004_QuaviVan/src"
bin="$here/bin/Debug/net48"
port=${1:-8080}
root=${2:-$(mktemp -d)}
fcgi=$((port + 1))

mkdir -p "$root"/{_layouts/15/QuaviVan,_layouts/15/images/QuaviVan,_controltemplates/15/QuaviVan,_wpresources/QuaviVan/1.0.0.0__b53260305f33423e,bin,tmp}
cp "$src"/Layouts/QuaviVan/*.aspx "$src"/Layouts/QuaviVan/*.png "$root/_layouts/15/QuaviVan/"
cp "$src"/Images/QuaviVan/*.png "$root/_layouts/15/images/QuaviVan/"
# SharePoint's own blank image.
echo R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7 | base64 -d > "$root/_layouts/15/images/blank16.gif"
cp "$src"/ControlTemplates/QuaviVan/*.ascx "$root/_controltemplates/15/QuaviVan/"
cp "$src"/LorlevoPreviewWebPart/template.txt "$root/_wpresources/QuaviVan/1.0.0.0__b53260305f33423e/"
cp "$bin"/QuaviVan.dll "$bin"/Microsoft.SharePoint.dll "$root/bin/"
cat > "$root/web.config" <<CONFIG
<?xml version="1.0"?>
<configuration>
  <system.web>
    <compilation debug="true" targetFramework="4.5" />
    <customErrors mode="Off" />
  </system.web>
</configuration>
CONFIG
cat > "$root/nginx.conf" <<CONFIG
daemon off;
worker_processes 1;
pid $root/tmp/nginx.pid;
error_log $root/tmp/nginx-error.log;
events {}
http {
    access_log off;
    include /etc/nginx/mime.types;
    client_body_temp_path $root/tmp/body;
    fastcgi_temp_path $root/tmp/fastcgi;
    proxy_temp_path $root/tmp/proxy;
    uwsgi_temp_path $root/tmp/uwsgi;
    scgi_temp_path $root/tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location ~ \.(aspx|axd)$ {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fcgi;
        }
    }
}
CONFIG
chmod -R a+rX "$root"

fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$fcgi &
fpid=$!
nginx -c "$root/nginx.conf" &
npid=$!
trap 'kill $fpid $npid 2>/dev/null' EXIT INT TERM
echo "Serving $root on http://127.0.0.1:$port/_layouts/15/QuaviVan/ (farm $SPFARM)"
wait
