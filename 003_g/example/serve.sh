#!/usr/bin/env bash
# Serves the example site (or a copy of it) under Mono: nginx on 127.0.0.1:<port> hands every
# request over FastCGI to fastcgi-mono-server4 on 127.0.0.1:<fastcgi-port>.
#   serve.sh start <port> <fastcgi-port> [site-dir]
#   serve.sh stop [site-dir]
# Run files (nginx.conf, pids, logs) go to <site-dir>/../run. Build first: ./test.sh, or
# dotnet build 003_g/example/example.csproj.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
cmd="${1:-}"
if [ "$cmd" = start ]; then site="${4:-$here/site}"; else site="${2:-$here/site}"; fi
site="$(cd "$site" && pwd)"
run="$(dirname "$site")/run"
export MONO_IOMAP=all

case "$cmd" in
start)
	port="$2" fport="$3"
	mkdir -p "$run/tmp" "$site/App_Data"
	cat >"$run/nginx.conf" <<CONF
daemon on;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
	access_log off;
	client_body_temp_path $run/tmp;
	fastcgi_temp_path $run/tmp;
	proxy_temp_path $run/tmp;
	uwsgi_temp_path $run/tmp;
	scgi_temp_path $run/tmp;
	server {
		listen 127.0.0.1:$port;
		root $site;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass 127.0.0.1:$fport;
		}
	}
}
CONF
	nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fport" \
		>"$run/fastcgi.log" 2>&1 </dev/null &
	echo $! >"$run/fastcgi.pid"
	nginx -c "$run/nginx.conf" -p "$run"
	echo "serving $site on http://127.0.0.1:$port/"
	;;
stop)
	[ -f "$run/nginx.pid" ] && nginx -c "$run/nginx.conf" -p "$run" -s stop || true
	[ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
	rm -f "$run/fastcgi.pid"
	;;
*)
	echo "usage: $0 start <port> <fastcgi-port> [site-dir] | stop [site-dir]" >&2
	exit 2
	;;
esac
