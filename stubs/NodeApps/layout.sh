#!/bin/sh
# Lays out the stand-in tree the services 001 and 008 expect around their bin folder:
#   layout.sh ROOT   ->  ROOT/bin (put PrizmDemoService.exe / PrizmWindowsService.exe here), node.exe links to node,
#   the demo app, config normalizer, configuration CLI, product runner and watchdog stand-ins in their folders.
set -e
here=$(cd "$(dirname "$0")" && pwd); R=$1; M=$R/services/prizmdoc-core/node_modules
node=$(command -v node) || { echo "layout.sh: node is not on PATH" >&2; exit 1; }
mkdir -p "$R/bin" "$R/modules/node.js/bin" "$R/Samples/express" "$R/node.js/22" "$R/PCCIS/Watchdog" \
  "$M/config-normalizer" "$M/prv-product-runner" "$M/prv-configuration-service"
ln -sf "$node" "$R/modules/node.js/bin/node.exe"
ln -sf "$node" "$R/node.js/22/node.exe"
cp "$here/demo-app.js" "$R/Samples/express/app.js"
cp "$here/config-normalizer.js" "$M/config-normalizer/app.js"
cp "$here/product-runner.js" "$M/prv-product-runner/app.js"
cp "$here/configuration-cli.js" "$M/prv-configuration-service/cli.js"
cp "$here/watchdog.js" "$R/PCCIS/Watchdog/watchdog.js"
