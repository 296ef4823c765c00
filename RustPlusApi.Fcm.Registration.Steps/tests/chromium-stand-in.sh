#!/bin/sh
# Test data: Debian's Chromium, headless and allowed to run as root, sent through the stand-in
# server's proxy (HTTPS_PROXY), whose own CA it is told to accept.
exec chromium --headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update \
  --disable-sync --proxy-server="$HTTPS_PROXY" --ignore-certificate-errors "$@"
