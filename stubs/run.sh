#!/bin/sh
# Sets up the stand-ins this machine lacks, then runs the command given:
# the Chrome launcher where Workspace.FindBrowser looks, and stubs/bin (taskkill...) first on PATH.
stubs=$(cd "$(dirname "$0")" && pwd)
# Mono's LocalApplicationData; Path.Combine(local, @"Google\Chrome\Application\chrome.exe") is
# one file there whose name holds the backslashes, which FindBrowser checks. Mono's Process.Start
# turns the backslashes into slashes, so the launcher stands at both.
local="${XDG_DATA_HOME:-$HOME/.local/share}"
chrome="$local/Google/Chrome/Application/chrome.exe"
mkdir -p "${chrome%/*}"
cat > "$chrome" <<'EOF'
#!/bin/sh
# Stands in for Chrome on Windows: runs Debian's chromium with the same switches.
[ "$(id -u)" = 0 ] && set -- --no-sandbox "$@"
exec /usr/bin/chromium "$@"
EOF
chmod +x "$chrome"
ln -sf "$chrome" "$local/"'Google\Chrome\Application\chrome.exe'
PATH="$stubs/bin:$PATH" exec "$@"
